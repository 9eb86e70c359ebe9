using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Boomlagoon.JSON;
using Princess.Game.Cameras;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Game.UX;
using Princess.Game.UX.Elements;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Game.World.EntityStates;
using Princess.Game.World.Module;
using Princess.Plugin.Social;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// The screens the jobs rest on, opened from the running game (StartHost, to HomeState) by their real openers and
	/// driven by the player's typed input; each checked by its effect, and by closing back to the HUD.
	/// </summary>
	public class ScreenTests : GameRunTests
	{
		public ScreenTests()
			: base("screen")
		{
			Application.OpenedUrls.Clear();
			host = new StartHost();
			host.EnsureCdn();
			host.Start(typeof(Core));
			ToHome(null);
		}

		void AssertBackHome<T>() where T : ScreenBase
		{
			Assert.True(host.RunUntil(() => !Shown<T>(), 300), typeof(T).Name + " still open");
			Assert.Equal("HomeState", StartHost.CurrentStateName);
			Assert.True(host.RunUntil(() => Screen<HUD>() != null && Screen<HUD>().Visible, 300), "the HUD is not shown again");
			Assert.Empty(EngineHost.Exceptions);
		}

		static int Soft
		{
			get { return Service.Get<PlayerData>().GetScalar("soft"); }
		}

		static Entity Find(string uid)
		{
			return Service.Get<Location>().GetFirstEntity(uid);
		}

		/// <summary>The player taps the entity, then frames run until the screen it opens is loaded.</summary>
		void Tap<T>(string uid) where T : ScreenBase
		{
			// A level finished by the xp given so far (the tutorial's too) shows its level-up screen: the player closes it first.
			if (Shown<LevelUpScreen>())
			{
				Type("click close_button");
				AssertBackHome<LevelUpScreen>();
			}
			Find(uid).UserClicked(Vector3.zero);
			Assert.True(host.RunUntil(() => Shown<T>(), 120), typeof(T).Name + " not shown after tapping " + uid + ": " + string.Join(",", EngineHost.SceneObjectsSnapshot().Where(g => g.activeInHierarchy && g.name.StartsWith("ui_")).Select(g => g.name)) + " xp " + Scalar("xp") + " level " + Scalar("level"));
		}

		/// <summary>The player drags the active drag item named item (a screen element name) and lets go over the object named target.</summary>
		void Drop(string item, string target)
		{
			UXDragDropItem drag = null;
			Assert.True(host.RunUntil(() => (drag = StartHost.FindActive<UXDragDropItem>(item, d => true)) != null
				|| (Service.Get<ScreenManager>().GetTopmostVisibleScreen().TryGetElement(item, out drag) && drag.gameObject.activeInHierarchy), 60), item + " not shown");
			EngineHost.RunFrames(10);
			Vector2 from = ScreenPoint(drag.transform), to = ScreenPoint(StartHost.FindActive<Transform>(target, t => true));
			Type(string.Format(System.Globalization.CultureInfo.InvariantCulture, "drag {0:0} {1:0} {2:0} {3:0}", from.x, from.y, to.x, to.y));
			EngineHost.RunFrames(10);
		}

		/// <summary>The screen point at the middle of a UI element (where a finger touches it).</summary>
		static Vector2 ScreenPoint(Transform element)
		{
			RectTransform rect = (RectTransform)element;
			Canvas canvas = element.GetComponentInParent<Canvas>().rootCanvas;
			return RectTransformUtility.WorldToScreenPoint(canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera, rect.TransformPoint(rect.rect.center));
		}

		/// <summary>Presses a button of the topmost screen by its element name (grid cells carry their item's appended name).</summary>
		void ClickElement(string element)
		{
			Button button = null;
			Assert.True(host.RunUntil(() => Service.Get<ScreenManager>().GetTopmostVisibleScreen().TryGetElement(element, out button) && button.gameObject.activeInHierarchy, 60), element + " not shown");
			Assert.True(button.Click());
			EngineHost.RunFrames(10);
		}

		/// <summary>Rose's first tap starts her quest; then, with the resources given, each locked character is unlocked from its unlock screen.</summary>
		void UnlockCharacters(params string[] characters)
		{
			Tap<QuestObjectiveScreen>("char_bnb_rose");
			Type("click close_button");
			AssertBackHome<QuestObjectiveScreen>();
			foreach (string resource in new[] { "res_wood", "res_berry", "res_flour", "res_ribbon" })
			{
				Give("30*" + resource);
			}
			int level = Scalar("level");
			foreach (string character in characters)
			{
				Tap<CharacterUnlockScreen>(character);
				Type("click unlock_request_unlock_button");
				Assert.True(host.RunUntil(() => !Find(character).IsCharacterLocked, 120), character + " not unlocked");
				EngineHost.RunFrames(60);
			}
			// Their xp may finish the level (the tutorial gave some): its level-up screen comes up, and the player closes it.
			if (Scalar("level") > level)
			{
				Assert.True(host.RunUntil(() => Shown<LevelUpScreen>(), 300), "no level-up screen");
				Type("click close_button");
				AssertBackHome<LevelUpScreen>();
			}
		}

		[Fact]
		public void SettingsFromTheHudKeepsTheSoundSettingAndOpensLinksThroughTheLeavingTheAppScreen()
		{
			var engineLog = new List<string>();
			Application.logMessageReceived += (text, stack, type) => engineLog.Add(text);
			Type("click settings_button");
			Assert.True(Shown<SettingsScreen>());

			Type("click sound_effects_container");
			Type("click privacy_policy_button");
			Assert.True(Shown<ExitAppScreen>());
			Type("click ok_button");
			Assert.False(Shown<ExitAppScreen>());
			Assert.Single(Application.OpenedUrls);

			Type("click help_button");
			Assert.True(StartHost.FindActive<Transform>("help_container", t => true) != null);
			Type("click more_cytera_button");
			Assert.Contains("Activity.startActivity: com.mobilenetwork.referralstore.DMNReferralStoreActivity, extras {null=local.princess}", engineLog);
			Type("click settings_button");
			Type("click close_button");
			AssertBackHome<SettingsScreen>();

			// Reopened, the toggle shows the sound effects still off.
			Type("click settings_button");
			Animator sound = StartHost.FindActive<Animator>("sound_effects_animation", a => true);
			Assert.True(sound.GetCurrentAnimatorStateInfo(0).IsName("soundOff"));
			Type("click close_button");
			AssertBackHome<SettingsScreen>();
		}

		[Fact]
		public void FacebookFromTheSettingsSignsInSendsItsAccessTokenToTheServerAndASecondPressSignsOut()
		{
			// The game's simulated server logs each command it answers through the engine's log.
			var engineLog = new List<string>();
			Application.logMessageReceived += (text, stack, type) => engineLog.Add(text);
			FacebookController facebook = Service.Get<FacebookController>();
			StringData strings = Service.Get<StringData>();
			Type("click settings_button");
			Text buttonText = StartHost.FindActive<Text>("facebook_button_text", t => true);
			Assert.Equal(strings.GetString(facebook.loginStringName), buttonText.text);

			Type("click facebook_button");
			Assert.True(facebook.IsLoggedIn);
			string associate = Assert.Single(engineLog, m => m.StartsWith("PlayerSocialNetworkAssociateCommand Simulating"));
			JSONObject request = JSONObject.Parse(associate.Substring(associate.IndexOf('{')));
			Assert.Equal("facebook", (string)request["networkKey"]);
			Assert.NotEmpty((string)request.GetObject("networkCredentials")["accessToken"]);
			Assert.Equal(strings.GetString(facebook.logoutStringName), buttonText.text);

			Type("click facebook_button");
			Assert.False(facebook.IsLoggedIn);
			Assert.Equal(strings.GetString(facebook.loginStringName), buttonText.text);
		}

		[Fact]
		public void BuyingWithoutEnoughCurrencyOpensNotEnoughWhoseYesOpensTheStore()
		{
			Service.Get<PlayerData>().SetScalar("soft", 10);
			Type("click market_button");
			MarketplaceScreen market = Screen<MarketplaceScreen>();
			Button woodpile = market.GetElement<Button>(UXUtils.FormatAppendedName("market_item_button", "market_item_ent_bnb_woodpile"));
			Assert.True(host.RunUntil(() => woodpile.gameObject.activeInHierarchy, 60));
			woodpile.Click();
			Assert.True(host.RunUntil(() => Shown<NotEnoughScreen>(), 120), "NotEnough not shown");
			Assert.False(Shown<MarketplaceScreen>());
			Assert.Null(Screen<EntityEditScreen>());
			Assert.Equal(10, Soft);
			Assert.Equal("You need 110 more coins.", Screen<NotEnoughScreen>().GetElement<Text>("body_text_1").text);

			Type("click yes_button");
			Assert.True(host.RunUntil(() => Shown<IAPScreen>(), 120), "the store not shown");
			Assert.False(Shown<NotEnoughScreen>());
			Button close = Screen<IAPScreen>().GetElement<Button>("close_button");
			Assert.True(host.RunUntil(() => close.gameObject.activeInHierarchy, 60));
			close.Click();
			AssertBackHome<IAPScreen>();
		}

		[Fact]
		public void ALockedCharacterIsUnlockedWithResourcesThenCraftsAnOutfitWhoseTaskIsPaidToFinish()
		{
			PlayerData player = Service.Get<PlayerData>();
			// Her first tap starts her quest (quest log); after that the locked character opens the unlock screen.
			Tap<QuestObjectiveScreen>("char_bnb_rose");
			Type("click close_button");
			AssertBackHome<QuestObjectiveScreen>();

			// Without the resources the unlock button stays disabled and nothing is spent.
			Tap<CharacterUnlockScreen>("char_bnb_rose");
			Assert.False(Screen<CharacterUnlockScreen>().GetElement<Button>("unlock_request_unlock_button").interactable);
			Type("click close_button");
			AssertBackHome<CharacterUnlockScreen>();
			Assert.True(Find("char_bnb_rose").IsCharacterLocked);

			foreach (string resource in new[] { "res_wood", "res_berry", "res_flour", "res_ribbon" })
			{
				Give("30*" + resource);
			}
			int xp = Scalar("xp");
			Tap<CharacterUnlockScreen>("char_bnb_rose");
			Type("click unlock_request_unlock_button");
			Assert.False(Shown<CharacterUnlockScreen>());
			Assert.False(Find("char_bnb_rose").IsCharacterLocked);
			Assert.Equal(1, Scalar("char_bnb_rose"));
			Assert.True(Scalar("res_wood") < 30 && Scalar("res_berry") < 30, "the unlock cost was not spent");
			Assert.Equal(xp + 10, Scalar("xp"));
			Assert.NotNull(Screen<DooberScreen>());

			// Unlocked, she opens her task screen; crafting the apron outfit starts its sewing task (its speed-up menu shows).
			Tap<CharacterTaskScreen>("char_bnb_rose");
			ClickElement("outfit_item_button_outfit_item_outfit_bnb_rose_apron");
			Type("click outfit_request_unlock_button");
			Assert.True(host.RunUntil(() => Shown<SpeedUpScreen>(), 60), "the started task's speed-up menu not shown");
			Assert.False(Shown<CharacterTaskScreen>());
			Assert.Equal("task_bnb_rose_sew", Service.Get<GamePlayer>().GetModule<TaskModule>().ActiveTasks.Values.Single().Item.Uid);

			Type("click close_button");
			AssertBackHome<SpeedUpScreen>();

			// Tapping her again opens the task's speed-up; paying finishes the task and gives her the outfit.
			int hard = Scalar("hard");
			Tap<SpeedUpScreen>("char_bnb_rose");
			Type("click task_entity_buy_button");
			Assert.True(host.RunUntil(() => Scalar("outfit_bnb_rose_apron") >= 2, 120), "the crafted outfit is not owned");
			Assert.True(Scalar("hard") < hard);
			Assert.Empty(Service.Get<GamePlayer>().GetModule<TaskModule>().ActiveTasks);

			// In her default outfit again, a task dragged onto her, paid to finish, gives its rewards and her xp bar shows over her head.
			EngineHost.RunFrames(60);
			int soft = Soft;
			int level = Scalar("level");
			Tap<CharacterTaskScreen>("char_bnb_rose");
			ClickElement("outfit_item_button_outfit_item_outfit_bnb_rose_default");
			Drop("visual_circle_task_item_task_bnb_rose_bake", "drop_target");
			Assert.True(host.RunUntil(() => Shown<SpeedUpScreen>(), 60), "the started task's speed-up menu not shown");
			TaskModule tasks = Service.Get<GamePlayer>().GetModule<TaskModule>();
			Assert.True(tasks.ActiveTasks.ContainsKey("task_bnb_rose_bake"));
			Assert.True(host.RunUntil(() => Scalar("task_bnb_rose_bake") == (int)TaskItem.TaskState.Running, 60), "the task is not running");
			// A running task is not started twice.
			Assert.False(tasks.StartTask("task_bnb_rose_bake"));
			hard = Scalar("hard");
			xp = Scalar("xp");
			Type("click task_entity_buy_button");
			Assert.True(host.RunUntil(() => Screen<CharacterXPBarScreen>() != null, 120), "CharacterXPBar not shown");
			Assert.True(host.RunUntil(() => Soft == soft + 20 + LevelRewards(level, Scalar("level"), "soft"), 120), "task rewards not collected");
			Assert.Equal(hard - 1 + LevelRewards(level, Scalar("level"), "hard"), Scalar("hard"));
			Assert.Equal(xp + 10, Scalar("xp"));
			Assert.Equal((int)TaskItem.TaskState.Close, Scalar("task_bnb_rose_bake"));
			Assert.False(tasks.ActiveTasks.ContainsKey("task_bnb_rose_bake"));
			Assert.True(host.RunUntil(() => StartHost.FindActive<Text>("soft_currency_text", t => true).text == Soft.ToString(), 120), "the HUD does not show the rewards");
			Assert.Empty(EngineHost.Exceptions);

			// Speeding up a task that is not running is refused (1001): a failed command is a desync, shown as the error screen.
			uint status = 0;
			Service.Get<Princess.Game.Server.Veltanor.IServerAPI>().Sync(new Princess.Game.Server.Commands.PlayerTaskSpeedUpCommand("task_bnb_rose_bake", Service.Get<GamePlayer>().PlayerId, r => status = r.Status));
			host.RunUntil(() => status != 0, 10);
			Assert.Equal(1001u, status);
			Assert.Equal(hard - 1 + LevelRewards(level, Scalar("level"), "hard"), Scalar("hard"));
			Assert.True(host.RunUntil(() => StartHost.FindActive<Transform>("ui_error_window", t => true) != null || StartHost.FindActive<Transform>("ui_error_window(Clone)", t => true) != null, 60));
		}

		[Fact]
		public void ATandemTaskWhilePartnerIsBusyOpensTheTandemSpeedUpWhoseBuyFinishesThePartnersTaskForHardCurrency()
		{
			UnlockCharacters("char_bnb_rose", "char_bnb_lily");
			Tap<CharacterTaskScreen>("char_bnb_lily");
			Drop("visual_circle_task_item_task_bnb_lily_pick", "drop_target");
			Assert.True(host.RunUntil(() => Shown<SpeedUpScreen>(), 60), "the partner's task did not start");
			Type("click close_button");
			AssertBackHome<SpeedUpScreen>();

			// The soft earned so far (the tutorial's and the level's) completed Rose's quest: her tap plays its end first.
			Tap<CharacterDialogScreen>("char_bnb_rose");
			Type("click close_button");
			Assert.True(host.RunUntil(() => Shown<QuestCompleteScreen>(), 60), "QuestComplete not shown");
			Type("click close_button");
			AssertBackHome<QuestCompleteScreen>();

			// Rose's tandem task needs Lily, who is busy: the tandem speed-up names her and prices her task;
			// buying finishes and collects Lily's task, then the tandem task starts.
			Tap<CharacterTaskScreen>("char_bnb_rose");
			Drop("visual_circle_task_item_task_bnb_rose_lily_tea", "drop_target");
			Assert.True(host.RunUntil(() => Shown<TandemMomentSpeedUpScreen>(), 60), "TandemMomentSpeedUp not shown");
			Assert.Equal("Lily is busy", Screen<TandemMomentSpeedUpScreen>().GetElement<Text>("busy_title_text").text);
			int hard = Scalar("hard");
			Type("click busy_entity_buy_button");
			Assert.True(host.RunUntil(() => !Shown<TandemMomentSpeedUpScreen>(), 120), "TandemMomentSpeedUp still open");
			Assert.True(host.RunUntil(() => Scalar("task_bnb_rose_lily_tea") == (int)TaskItem.TaskState.Running, 300), "the tandem task did not start");
			Assert.True(Scalar("task_bnb_lily_pick") >= (int)TaskItem.TaskState.Collect, "the partner's task not collected");
			Assert.True(Scalar("hard") < hard);
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void ACompletedQuestPlaysItsEndDialogThenItsRewardsWhichRaiseTheLevel()
		{
			Tap<QuestObjectiveScreen>("char_bnb_rose");
			Type("click close_button");
			AssertBackHome<QuestObjectiveScreen>();
			PlayerData player = Service.Get<PlayerData>();
			EngineHost.RunFrames(20);
			Give("25*soft");
			Give("15*xp");
			EngineHost.RunFrames(20);
			int soft = Soft;
			int hard = Scalar("hard");

			// The quest giver's tap plays the end conversation: next and back move through its lines.
			Tap<CharacterDialogScreen>("char_bnb_rose");
			Text line = Screen<CharacterDialogScreen>().GetElement<Text>("maintext");
			Assert.Equal("Hello! Welcome to our little village.", line.text);
			Type("click next_button");
			Assert.Equal("Thank you for all your help!", line.text);
			Type("click back_button");
			Assert.Equal("Hello! Welcome to our little village.", line.text);
			Type("click next_button");
			Assert.Null(StartHost.FindActive<Button>("next_button", b => true));

			// Closing it shows the quest rewards; closing those gives them, and the xp reaches level 2.
			Type("click close_button");
			Assert.True(host.RunUntil(() => Shown<QuestCompleteScreen>(), 60), "QuestComplete not shown");
			Assert.Equal(soft, Soft);
			Type("click close_button");
			Assert.True(host.RunUntil(() => Shown<LevelUpScreen>(), 60), "LevelUp not shown");
			Assert.Equal(2, Scalar("level"));
			Type("click collect_button");
			AssertBackHome<LevelUpScreen>();
			// The quest's 50 soft and level 1's graduation 50 soft, plus hard from the chain and the graduation.
			Assert.True(host.RunUntil(() => Soft == soft + 100 && Scalar("hard") > hard, 120), "rewards: soft " + Soft + " hard " + Scalar("hard"));
		}

		[Fact]
		public void APaidStepTakesItsResourceByDragAndTheMysteryBoxPaysToFinishOrOpensNotEnough()
		{
			PlayerData player = Service.Get<PlayerData>();
			Entity well = Find("ent_bnb_well");

			// The step's cost is dragged onto the building; without the resource the menu stays and nothing starts.
			Tap<PayResourceContextMenu>("ent_bnb_well");
			Drop("drag_item", "target");
			Assert.True(Shown<PayResourceContextMenu>());
			Assert.Equal(EntityState.Ready, well.StateMachine.CurrentState);
			Give("5*res_wood");
			Drop("drag_item", "target");
			Assert.True(host.RunUntil(() => well.StateMachine.CurrentState == EntityState.Action, 60), "the step did not start");
			AssertBackHome<PayResourceContextMenu>();
			Assert.Equal(3, Scalar("res_wood"));

			// Its timer opens the mystery box; with no hard currency its buy opens NotEnough instead.
			int hard = Scalar("hard");
			player.SetScalar("hard", 0);
			Tap<MysteryBoxSpeedupScreen>("ent_bnb_well");
			Type("click mystery_box_buy_button");
			Assert.True(host.RunUntil(() => Shown<NotEnoughScreen>(), 60), "NotEnough not shown");
			Type("click no_button");
			AssertBackHome<NotEnoughScreen>();
			Assert.Equal(EntityState.Action, well.StateMachine.CurrentState);

			// With it, the buy pays to finish and the box shows again to collect one of its weighted rewards.
			player.SetScalar("hard", hard);
			Tap<MysteryBoxSpeedupScreen>("ent_bnb_well");
			Type("click mystery_box_buy_button");
			Assert.True(Scalar("hard") < hard);
			Assert.True(host.RunUntil(() => Shown<MysteryBoxSpeedupScreen>(), 60));
			Type("click mystery_box_buy_button");
			Assert.True(host.RunUntil(() => Scalar("res_berry") + Scalar("res_flour") == 1, 120), "no weighted reward collected");
			AssertBackHome<MysteryBoxSpeedupScreen>();
		}

		[Fact]
		public void TheSpeedUpMenuOpensTheFacadeChoiceWhereAFacadeIsCraftedAndChanged()
		{
			PlayerData player = Service.Get<PlayerData>();
			EntityItem.Instance cottage = Find("ent_bnb_cottage").GetModule<EntityStateMachineModule>().ItemInstance;
			foreach (string resource in new[] { "res_wood", "res_berry", "res_flour", "res_ribbon" })
			{
				Give("30*" + resource);
			}

			Tap<SpeedUpScreen>("ent_bnb_cottage");
			Type("click barnRaisingButton");
			Assert.True(host.RunUntil(() => Shown<FacadeSelectionScreen>(), 60), "FacadeSelection not shown");
			Assert.False(Shown<SpeedUpScreen>());

			// A facade not owned yet shows its cost; with the parts held, unlock crafts it (parts spent) and puts it on.
			ClickElement("barn_raising_item_button_facade_item_fac_bnb_cottage_rose");
			ClickElement("barn_raising_item_button_facade_item_fac_bnb_cottage_thatch");
			ClickElement("barn_raising_item_button_facade_item_fac_bnb_cottage_rose");
			Type("click barn_request_unlock_button");
			AssertBackHome<FacadeSelectionScreen>();
			Assert.Equal(2, Scalar("fac_bnb_cottage_rose"));
			Assert.True(Scalar("res_wood") < 30);
			Assert.Equal("fac_bnb_cottage_rose", cottage.ActiveFacade);

			// An owned facade is changed back with the change button.
			Tap<SpeedUpScreen>("ent_bnb_cottage");
			Type("click barnRaisingButton");
			ClickElement("barn_raising_item_button_facade_item_fac_bnb_cottage_thatch");
			Type("click barn_request_change_button");
			AssertBackHome<FacadeSelectionScreen>();
			Assert.Equal("fac_bnb_cottage_thatch", cottage.ActiveFacade);
		}

		[Fact]
		public void TheChallengeBoardShowsTheDailyObjectivesWhoseShowMeOpensTheMarketOrSaysNoneFoundAndPaysOnClose()
		{
			Tap<DailyChallengesScreen>("ent_bnb_board");
			ClickElement("show_button_daily_item_qo_bnb_daily_wood");
			Assert.True(host.RunUntil(() => Shown<MarketplaceScreen>(), 60), "show-me did not open the market");
			Assert.False(Shown<DailyChallengesScreen>());
			Type("click close_button");
			AssertBackHome<MarketplaceScreen>();

			// Show-me on a spawnable that is not in the world says none is found.
			Tap<DailyChallengesScreen>("ent_bnb_board");
			// The rows share their button's name: the berries row is the first (the bare name takes the newest).
			Type("click show_button 1");
			Assert.True(host.RunUntil(() => Shown<NotEnoughEntitiesFoundScreen>(), 60), "NotEnoughEntitiesFound not shown");
			Assert.Equal("Not yet", Screen<NotEnoughEntitiesFoundScreen>().GetElement<Text>("title_text").text);
			Assert.Equal("\"Wild berries, ripe for picking.\" Clear more of the area first.", Screen<NotEnoughEntitiesFoundScreen>().GetElement<Text>("body_text_1").text);
			Type("click yes_button");
			AssertBackHome<NotEnoughEntitiesFoundScreen>();

			// The objective done (3 wood earned), closing the board gives its reward.
			int hard = Scalar("hard");
			Tap<DailyChallengesScreen>("ent_bnb_board");
			Give("3*res_wood");
			Type("click close_button");
			AssertBackHome<DailyChallengesScreen>();
			Assert.Equal(hard + 3, Scalar("hard"));
		}

		[Fact]
		public void TheNoneFoundScreenOfTheChallengeBoardClosesFromItsNoButtonToo()
		{
			Tap<DailyChallengesScreen>("ent_bnb_board");
			Type("click show_button 1");
			Assert.True(host.RunUntil(() => Shown<NotEnoughEntitiesFoundScreen>(), 60), "NotEnoughEntitiesFound not shown");
			Type("click no_button");
			AssertBackHome<NotEnoughEntitiesFoundScreen>();
		}

		[Fact]
		public void ClosingTheSpeedUpOfALongTaskAsksForNotificationsAndYesKeepsTheAnswer()
		{
			UnlockCharacters("char_bnb_rose");

			// A task at least PUSH_MIN_MOMENT_TIME_MINUTES long: closing its speed-up menu asks once.
			Tap<CharacterTaskScreen>("char_bnb_rose");
			Drop("visual_circle_task_item_task_bnb_rose_jam", "drop_target");
			Assert.True(host.RunUntil(() => Shown<SpeedUpScreen>(), 60), "the started task's speed-up menu not shown");
			Type("click close_button");
			Assert.True(host.RunUntil(() => Shown<NotificationPermissionScreen>(), 120), "NotificationPermission not shown");
			Assert.Equal("Make Berry Jam", Screen<NotificationPermissionScreen>().GetElement<Text>("push_title_text").text);
			Type("click push_yes_button");
			AssertBackHome<NotificationPermissionScreen>();
			Assert.Equal((int)PlayerData.NotificationPermissionState.ACCEPTED, Scalar("player_notification_state"));

			// Asked once: the menu closed again does not ask again.
			Tap<SpeedUpScreen>("char_bnb_rose");
			Type("click close_button");
			AssertBackHome<SpeedUpScreen>();
			EngineHost.RunFrames(30);
			Assert.Null(Screen<NotificationPermissionScreen>());

			// The answer is in the save that quitting writes, the blob the game server keeps for the next start.
			Assert.Equal(StartHost.CommandResult.Quit, host.Execute("quit"));
			Boomlagoon.JSON.JSONObject saved = Boomlagoon.JSON.JSONObject.Parse(File.ReadAllText(Path.Combine(dataDir, "LocalSave.json")));
			Assert.Equal((int)PlayerData.NotificationPermissionState.ACCEPTED, (int)((Boomlagoon.JSON.JSONObject)saved["scalars"])["player_notification_state"]);
		}

		/// <summary>
		/// Starts again to HomeState, logged in to the game-server stand-in (Assets/Config/server.json), which keeps the
		/// player between starts (the offline simulation starts a new player each time, not yet asked about notifications).
		/// </summary>
		void StartOnServer()
		{
			host.Dispose();
			EngineHost.Reset();
			Service.ResetAll();
			EngineHost.PersistentDataPath = dataDir;
			host = StartHost.WithConfig(Path.Combine(Path.GetDirectoryName(StartHost.FindRepoAssets()), "Assets", "Config", "server.json"));
			host.EnsureCdn();
			Assert.True(host.EnsureGameServer(Path.Combine(dataDir, "players")));
			host.Start(typeof(Core));
			ToHome(null);
		}

		/// <summary>The device sleeps longer than MAX_SLEEP_TIME: the game reloads and starts again to HomeState.</summary>
		void Restart()
		{
			Core first = UnityEngine.Object.FindObjectOfType<Core>();
			Type("pause " + (Service.Get<GameData>().GetItem<ConstantItem>("MAX_SLEEP_TIME").IntValue + 1));
			ToHome(first);
			// The new scene replaces the old one before the next frame's updates, as in Unity: nothing throws.
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void AtLevelFiveTheNextStartOffersTheSaleWhoseGoOpensTheStoreTheDueRatePromptAndTheWelcomePackage()
		{
			StartOnServer();
			// The cheat menu's reward raises the player's level (kept by the server) to 5 or more.
			Give((5 - Scalar("level")) + "*level");
			// The rate-the-app prompt the first start put RATE_THIS_APP_DAYS_AFTER_INSTALL days ahead is due (the same cheat moves it back).
			Assert.True(Scalar("rateAppTimeStamp") > 0);
			Give("-" + (Scalar("rateAppTimeStamp") - 1) + "*rateAppTimeStamp");
			Restart();
			Assert.Empty(EngineHost.Exceptions);

			Assert.True(host.RunUntil(() => Shown<WelcomePackageScreen>() || Shown<SaleScreen>(), 300), "neither the welcome package nor the sale shown");
			if (Shown<SaleScreen>())
			{
				Assert.Equal("Harvest Sale", Screen<SaleScreen>().GetElement<Text>("sale_title_text").text);
				Type("click sale_container_go_button");
				Assert.True(host.RunUntil(() => Shown<IAPScreen>(), 120), "the sale's go did not open the store");
				Assert.False(Shown<SaleScreen>());
				Type("click close_button");
			}
			// The due rate prompt: love shows the rate view, whose rate opens the store page and marks the version asked.
			Assert.True(host.RunUntil(() => Shown<RateThisAppScreen>(), 120), "RateThisApp not shown");
			Type("click like_us_yes_button");
			Assert.True(StartHost.FindActive<Transform>("rate_us_container", t => true) != null);
			Type("click rate_us_yes_button");
			Assert.True(host.RunUntil(() => !Shown<RateThisAppScreen>(), 120), "RateThisApp still open");
			Assert.Empty(EngineHost.Exceptions);
			Assert.Single(Application.OpenedUrls);
			Assert.Equal(0, Scalar("rateAppTimeStamp"));
			Assert.Equal(1, Scalar("rateAppShownMajorVersion"));

			// Then the welcome package: cancel shows the last chance; closing that marks the package seen.
			Assert.True(host.RunUntil(() => Shown<WelcomePackageScreen>(), 300), "the welcome package not shown");
			Type("click cancel_button");
			Assert.True(StartHost.FindActive<Transform>("last_chance_container", t => true) != null);
			Type("click close_button");
			AssertBackHome<WelcomePackageScreen>();
			Assert.Equal(1, Scalar("welcome_package_seen"));

			// The HUD's sale banner opens the store too.
			Type("click sale_banner_button");
			Assert.True(host.RunUntil(() => Shown<IAPScreen>(), 120), "the sale banner did not open the store");
		}

		[Fact]
		public void AtLevelThreeTheNextStartOffersAVideoOnTheSpeedUpOfAShortStepWhichFinishesItWithoutPaying()
		{
			// The video's level minimum reached, the next start (a returning player of the server) makes the player eligible.
			StartOnServer();
			Give((3 - Scalar("level")) + "*level");
			Restart();
			int hard = Scalar("hard");
			int views = Scalar("video_ad_limit");
			Entity cottage = Find("ent_bnb_cottage");
			Tap<SpeedUpScreen>("ent_bnb_cottage");
			Type("click task_entity_mopub_button");
			Assert.True(host.RunUntil(() => cottage.StateMachine.CurrentState == EntityState.Collect, 300), "the step did not finish");
			Assert.Equal(hard, Scalar("hard"));
			Assert.Equal(views - 1, Scalar("video_ad_limit"));
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void StoringABuildingWithARunningTaskFromEditModeSaysItIsBusyAndContinueOpensTheTasksSpeedUp()
		{
			UnlockCharacters("char_bnb_rose");
			Tap<CharacterTaskScreen>("char_bnb_rose");
			Drop("visual_circle_task_item_task_bnb_rose_bake", "drop_target");
			Assert.True(host.RunUntil(() => Shown<SpeedUpScreen>(), 60), "the started task's speed-up menu not shown");
			Type("click close_button");
			AssertBackHome<SpeedUpScreen>();

			// A long press on the task's cottage puts it in edit mode; its store button finds it busy and keeps it.
			Entity cottage = Find("ent_bnb_cottage");
			GameObject root = cottage.SceneObject.RootObject;
			GameObject target = root.GetComponentInChildren<Collider>() != null ? root.GetComponentInChildren<Collider>().gameObject : root;
			var input = Service.Get<Princess.Game.UserInput.UserInputManager>();
			input.SendOnPress(0, target, Vector2.zero, cottage.Position);
			input.SendOnHold(0, 2f, Vector2.zero, cottage.Position);
			input.SendOnRelease(0, target, cottage.Position, Vector2.zero, cottage.Position);
			Assert.True(host.RunUntil(() => Shown<EntityEditScreen>(), 60), "edit mode not begun");
			Type("click storage_button");
			Assert.True(host.RunUntil(() => Shown<EntityBusyStorageScreen>(), 120), "EntityBusyStorage not shown");
			Assert.False(Service.Get<GamePlayer>().IsEditMode);
			Assert.Same(cottage, Find("ent_bnb_cottage"));
			Assert.Equal(0, Scalar("storage_count"));

			Type("click continue_button");
			Assert.True(host.RunUntil(() => Shown<SpeedUpScreen>(), 60), "continue did not open the task's speed-up");
			Assert.False(Shown<EntityBusyStorageScreen>());
			Type("click close_button");
			AssertBackHome<SpeedUpScreen>();
		}

		[Fact]
		public void AShowMeOnAnIdleCharacterWithNoObjectiveOrWithAnotherCharactersTaskOpensItsTaskScreen()
		{
			UnlockCharacters("char_bnb_rose");

			// The objective cleared, and no task given.
			GuidanceUtil.SetQuestObjective(null);
			GuidanceUtil.ShowMe("char_bnb_rose");
			Assert.True(host.RunUntil(() => Shown<CharacterTaskScreen>(), 60), "no task screen with no objective and no task");
			Type("click close_button");
			AssertBackHome<CharacterTaskScreen>();

			// A task that is Lily's alone.
			GuidanceUtil.ResourceShowMe("char_bnb_rose", "task_bnb_lily_pick");
			Assert.True(host.RunUntil(() => Shown<CharacterTaskScreen>(), 60), "no task screen for another character's task");
		}
	}
}
