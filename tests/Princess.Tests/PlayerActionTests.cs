using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.UX;
using Princess.Game.World;
using Princess.Game.UX.Screens;
using Princess.Game.World.EntityStates;
using Princess.Game.World.Module;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// The player's actions on the running game (START's host, Core, the simulated server or the game-server stand-in):
	/// each from its screen or world input through its module and command, the simulation's answer and back into the
	/// player's data and the HUD; the rules' refusals; saving and loading.
	/// </summary>
	public class PlayerActionTests : GameRunTests
	{
		public PlayerActionTests()
			: base("action")
		{
		}

		void StartToHome(Func<StartHost> make = null, string playersDir = null)
		{
			if (host != null)
			{
				host.Dispose();
				EngineHost.Reset();
				Service.ResetAll();
				EngineHost.PersistentDataPath = dataDir;
			}
			host = make != null ? make() : new StartHost();
			host.EnsureCdn();
			if (playersDir != null)
			{
				Assert.True(host.EnsureGameServer(playersDir));
			}
			host.Start(typeof(Core));
			Assert.True(RunAnswering(InHome, 3000), "HomeState not reached; last task " + host.StartedTasks.LastOrDefault() + "; " + string.Join(" | ", log.Messages(LogLevel.Error)));
			EngineHost.RunFrames(10);
		}

		static Entity Find(string uid)
		{
			return Service.Get<Location>().GetEntities<EntityItem>().Select(kv => kv.Value).First(e => e.UID == uid);
		}

		/// <summary>A tap on the entity as the input module hands it on after its raycast hit the entity's collider.</summary>
		static void Tap(Entity entity)
		{
			GameObject target = InputTarget(entity);
			Vector3 ground = entity.EntityCenterWorld;
			Input.SendOnPress(0, target, Vector2.zero, ground);
			Input.SendOnRelease(0, target, ground, Vector2.zero, ground);
		}

		static Princess.Game.UserInput.UserInputManager Input
		{
			get { return Service.Get<Princess.Game.UserInput.UserInputManager>(); }
		}

		static GameObject InputTarget(Entity entity)
		{
			GameObject root = entity.SceneObject.RootObject;
			Collider collider = root.GetComponentInChildren<Collider>();
			return collider != null ? collider.gameObject : root;
		}

		/// <summary>A finger pressed on the entity, held for seconds, then lifted (a long press toggles edit mode).</summary>
		static void Hold(Entity entity, float seconds)
		{
			GameObject target = InputTarget(entity);
			Vector3 ground = entity.Position;
			Input.SendOnPress(0, target, Vector2.zero, ground);
			Input.SendOnHold(0, seconds, Vector2.zero, ground);
			Input.SendOnRelease(0, target, ground, Vector2.zero, ground);
		}

		/// <summary>The entity being edited dragged by the finger until it stands on tile, then released.</summary>
		static void Drag(Entity entity, Vector2 tile)
		{
			GameObject target = InputTarget(entity);
			Vector3 from = entity.Position;
			Vector3 to = from + (GameWorld.GetWorldPosition(tile) - GameWorld.GetWorldPosition(entity.Tile));
			Input.SendOnPress(0, target, Vector2.zero, from);
			Input.SendOnDrag(0, Vector2.zero, Vector3.Lerp(from, to, 0.5f));
			Input.SendOnDrag(0, Vector2.zero, to);
			Input.SendOnRelease(0, target, to, Vector2.zero, to);
		}

		/// <summary>Clicks the active button named button under the object named parent (a cloned grid cell).</summary>
		static bool ClickIn(string parent, string button)
		{
			Button found = EngineHost.SceneObjectsSnapshot()
				.Where(g => g.activeInHierarchy && g.name == button && g.transform.parent != null && g.transform.parent.name == parent)
				.Select(g => g.GetComponent<Button>()).LastOrDefault(b => b != null && b.IsInteractable());
			return found != null && found.Click();
		}

		/// <summary>Carries out the typed line (waiting frames until it can be done) and fails the test when it never can.</summary>
		void Click(string line)
		{
			Assert.True(Do(line) == StartHost.CommandResult.Done, "could not: " + line + " (screens: " + Screens() + ")");
		}

		StartHost.CommandResult Do(string line)
		{
			for (int i = 0; i < 300; i++)
			{
				StartHost.CommandResult r = host.Execute(line);
				if (r != StartHost.CommandResult.NotYet)
				{
					return r;
				}
				host.Frame();
			}
			return StartHost.CommandResult.NotYet;
		}

		static PlayerData Player
		{
			get { return Service.Get<PlayerData>(); }
		}

		static string Hud(string name)
		{
			Text text = StartHost.FindActive<Text>(name, t => true);
			return text == null ? null : text.text;
		}

		static string Screens()
		{
			return string.Join(",", EngineHost.SceneObjectsSnapshot().Where(g => g.activeInHierarchy && g.name.StartsWith("ui_")).Select(g => g.name));
		}

		[Fact]
		public void BuildingStartsIsSpedUpWithHardCurrencyAndIsCollectedForItsStepRewards()
		{
			StartToHome();
			// What the player has after the tutorial.
			int startHard = Player.GetScalar("hard"), startSoft = Player.GetScalar("soft"), startXp = Player.GetScalar("xp");
			Entity cottage = Find("ent_bnb_cottage");
			Tap(cottage);
			EngineHost.RunFrames(5);
			Assert.Equal(EntityState.Action, cottage.StateMachine.CurrentState);

			// Closing its speed-up menu returns home (after the menu's exit animation).
			Do("click close_button");
			Assert.True(host.RunUntil(() => !Shown<SpeedUpScreen>() && Screen<HUD>().Visible, 300), "SpeedUp still open");
			// Without hard currency the buy opens NotEnough instead of paying; its no goes back home.
			int hard = Player.GetScalar("hard");
			Player.SetScalar("hard", 0);
			Tap(cottage);
			Click("click task_entity_buy_button");
			Assert.True(host.RunUntil(() => Shown<NotEnoughScreen>(), 120), "NotEnough not shown");
			Assert.Equal(0, Player.GetScalar("hard"));
			Click("click no_button");
			Assert.True(host.RunUntil(() => !Shown<NotEnoughScreen>() && !Shown<SpeedUpScreen>() && Screen<HUD>().Visible, 300), "NotEnough still open");

			// With it, the buy pays.
			Player.SetScalar("hard", hard);
			Tap(cottage);
			EngineHost.RunFrames(5);
			Click("click task_entity_buy_button");
			EngineHost.RunFrames(5);
			// Paying to finish collects at once (payToAdvance): the step's rewards come with the speed-up.
			Assert.Equal(startHard - 1, Player.GetScalar("hard"));
			Assert.Equal(startSoft + 15, Player.GetScalar("soft"));
			Assert.Equal(startXp + 2, Player.GetScalar("xp"));
			Do("click close_button");
			host.RunUntil(() => StartHost.FindActive<Transform>("ui_entity_status", t => true) == null, 100);
			host.RunUntil(() => cottage.StateMachine.CurrentState == EntityState.Ready, 100);

			// Started again, the step runs its 30 s and is collected by a tap.
			Tap(cottage);
			EngineHost.RunFrames(5);
			Assert.Equal(EntityState.Action, cottage.StateMachine.CurrentState);
			Do("click close_button");
			Assert.True(host.RunUntil(() => cottage.StateMachine.CurrentState == EntityState.Collect, 31 * 30));
			host.RunUntil(() => StartHost.FindActive<Transform>("ui_entity_status", t => true) == null, 100);
			// Collected by a press on the indicator over it.
			IndicatorScreen indicator = null;
			Assert.True(host.RunUntil(() => (indicator = cottage.GetModule<EntityIndicatorModule>().IndicatorScreen) != null && indicator.IsLoaded, 100), "no indicator over the ready cottage");
			Assert.True(indicator.GetElement<Button>("bg").Click());
			EngineHost.RunFrames(5);
			Assert.Equal(startSoft + 30, Player.GetScalar("soft"));
			Assert.Equal(startXp + 4, Player.GetScalar("xp"));
			EngineHost.RunFrames(90);
			Assert.Equal((startSoft + 30).ToString(), Hud("soft_currency_text"));
			Assert.Equal((startHard - 1).ToString(), Hud("hard_currency_text"));

			// Quitting saves LocalSave.json; with the simulated server the next start does not read it back (LoadPlayerData
			// applies the defaults).
			Assert.Equal(StartHost.CommandResult.Quit, host.Execute("quit"));
			Boomlagoon.JSON.JSONObject saved = Boomlagoon.JSON.JSONObject.Parse(File.ReadAllText(Path.Combine(dataDir, "LocalSave.json")));
			Assert.Equal(startSoft + 30, (int)((Boomlagoon.JSON.JSONObject)saved["scalars"])["soft"]);
			StartToHome();
			Assert.Equal(startSoft, Player.GetScalar("soft"));
			Assert.Equal(EntityState.Ready, Find("ent_bnb_cottage").StateMachine.CurrentState);
		}

		[Fact]
		public void MarketEntityIsBoughtAndPlacedThenMovedAndStored()
		{
			StartToHome();
			// What the player has after the tutorial.
			int startSoft = Player.GetScalar("soft"), startXp = Player.GetScalar("xp");
			EntityItem woodpileItem = Service.Get<GameData>().GetItem<EntityItem>("ent_bnb_woodpile");
			GameData.ParseReward(((IMarketItem)woodpileItem).Cost[0], out int cost, out string currency, out GameData.ScalarOperation op);
			Assert.Equal("soft", currency);

			// Buy: the marketplace cell's button starts placement; the new entity is dragged off the cottage and confirmed.
			Click("click market_button");
			EngineHost.RunFrames(30);
			MarketplaceScreen market = Screen<MarketplaceScreen>();
			Assert.NotNull(market);
			// The filters switch the grid through the tab panel's hide clip, then back to the buildings.
			Click("click deco_button");
			EngineHost.RunFrames(30);
			Click("click building_button");
			EngineHost.RunFrames(30);
			Assert.Empty(EngineHost.Exceptions);
			// The cell shows the price that the buy charges.
			Assert.Equal(cost.ToString(), market.GetElement<Text>(UXUtils.FormatAppendedName("market_item_cost", "market_item_ent_bnb_woodpile")).text);
			int before = Service.Get<Location>().GetNumberOfEntities("ent_bnb_woodpile");
			Assert.True(ClickIn("grid_item_template_market_item_ent_bnb_woodpile", "market_item_button"));
			EngineHost.RunFrames(30);
			Assert.False(Shown<MarketplaceScreen>());
			Assert.True(Shown<EntityEditScreen>());
			Entity woodpile = Service.Get<GamePlayer>().EditTarget;
			Assert.Equal("ent_bnb_woodpile", woodpile.UID);
			Assert.Equal(0, woodpile.ServerInstanceId);
			Drag(woodpile, new Vector2(12, 10));
			Click("click confirm_button");
			EngineHost.RunFrames(30);
			Assert.Equal(startSoft - cost, Player.GetScalar("soft"));
			Assert.Equal(before + 1, Service.Get<Location>().GetNumberOfEntities("ent_bnb_woodpile"));
			Assert.Equal(startXp + 10, Player.GetScalar("xp"));
			Assert.True(woodpile.ServerInstanceId > 1000);
			Assert.Equal(new Vector2(12, 10), woodpile.Tile);
			Assert.Equal(GamePlayer.PlayerMode.Playing, Service.Get<GamePlayer>().Mode);
			EngineHost.RunFrames(60);
			Assert.Equal((startSoft - cost).ToString(), Hud("soft_currency_text"));
			Assert.False(Shown<EntityEditScreen>());
			Assert.Equal("HomeState", StartHost.CurrentStateName);
			Assert.True(Screen<HUD>().Visible);

			// Move: a long press puts the fountain in edit mode, a drag and confirm place it on its new tile.
			Entity fountain = Find("ent_bnb_fountain");
			Hold(fountain, 2f);
			EngineHost.RunFrames(10);
			Assert.Same(fountain, Service.Get<GamePlayer>().EditTarget);
			Drag(fountain, new Vector2(3, 8));
			Click("click confirm_button");
			EngineHost.RunFrames(30);
			Assert.Equal(new Vector2(3, 8), fountain.Tile);
			Assert.Equal(startSoft - cost, Player.GetScalar("soft"));

			// Store: edit mode again, then the bar's storage button takes it out of the world into storage.
			Hold(fountain, 2f);
			EngineHost.RunFrames(10);
			Click("click storage_button");
			EngineHost.RunFrames(30);
			Assert.Equal(1, Player.GetScalar("storage_count"));
			Assert.Equal(1, Player.GetScalar("ent_bnb_fountain"));
			Assert.DoesNotContain(Service.Get<Location>().GetEntities<EntityItem>(), kv => kv.Value.UID == "ent_bnb_fountain");
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void ASequenceEndingInSpawnReplacesTheCollectedEntityWithItsSpawnOnTheSameTile()
		{
			StartToHome();
			Click("click market_button");
			EngineHost.RunFrames(30);
			Assert.True(ClickIn("grid_item_template_market_item_ent_bnb_sapling", "market_item_button"));
			EngineHost.RunFrames(30);
			Entity sapling = Service.Get<GamePlayer>().EditTarget;
			Drag(sapling, new Vector2(12, 10));
			Click("click confirm_button");
			EngineHost.RunFrames(30);

			// Started, grown for its 10 s and collected: the sapling's SPAWN=ent_bnb_tree puts a tree where it stood.
			Tap(sapling);
			EngineHost.RunFrames(5);
			Assert.Equal(EntityState.Action, sapling.StateMachine.CurrentState);
			Do("click close_button");
			Assert.True(host.RunUntil(() => sapling.StateMachine.CurrentState == EntityState.Collect, 11 * 30));
			Tap(sapling);
			EngineHost.RunFrames(30);
			Assert.Null(Service.Get<Location>().GetFirstEntity("ent_bnb_sapling"));
			Entity tree = Find("ent_bnb_tree");
			Assert.Equal(new Vector2(12, 10), tree.Tile);
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void LockedChunkRefusesUntilTheLevelIsReachedThenUnlocksThroughItsSequence()
		{
			StartToHome();
			int startSoft = Player.GetScalar("soft");
			Entity chunk = Find("chunk_bnb_east");
			ChunkItem chunkItem = (ChunkItem)chunk.Item;

			// Level 1 < the chunk's 2*level requirement: the unlock button does nothing.
			Tap(chunk);
			EngineHost.RunFrames(10);
			Click("click unlock_chunk_button");
			EngineHost.RunFrames(10);
			Assert.Equal(EntityState.Ready, chunk.StateMachine.CurrentState);
			Assert.Equal(startSoft, Player.GetScalar("soft"));
			Click("click close_button");
			EngineHost.RunFrames(10);

			// The cheat menu's level-up button (CheatsRewardApplyCommand) gives the level's xp span, which with the tutorial's
			// 2 xp reaches level 2.
			new Princess.Game.UX.Screens.CheatMenuScreen().Load();
			EngineHost.RunFrames(10);
			Click("click level_up_button");
			EngineHost.RunFrames(10);
			Assert.Equal(2, Player.GetScalar("level"));
			Click("click collect_button");
			EngineHost.RunFrames(30);
			Do("click close_button");
			EngineHost.RunFrames(30);
			// The level-up's graduation rewards reach the server (PlayerLevelUpCommand), so its next answer keeps them.
			int soft = Player.GetScalar("soft");
			int xp = Player.GetScalar("xp");

			Tap(chunk);
			Click("click unlock_chunk_button");
			EngineHost.RunFrames(10);
			Assert.Equal(EntityState.Action, chunk.StateMachine.CurrentState);
			Assert.Equal(soft - 100, Player.GetScalar("soft"));
			Assert.True(host.RunUntil(() => chunk.StateMachine.CurrentState == EntityState.Collect, 31 * 30));
			Tap(chunk);
			EngineHost.RunFrames(10);
			Assert.Equal(0, Player.GetScalar(chunkItem.LockedStateScalar));
			Assert.Equal(xp + 10, Player.GetScalar("xp"));
			Assert.False(Service.Get<Location>().IsChunkLocked(chunk.UID));
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void QuestIsViewedFromItsGiverAdvancedByItsObjectiveAndCollectedForItsRewards()
		{
			StartToHome();
			QuestModule quests = Service.Get<GamePlayer>().GetModule<QuestModule>();
			Assert.Equal(QuestItem.QuestState.Available, quests.CurrentState("quest_bnb_welcome"));

			// Tapping the quest giver shows the quest: Viewed, then InProgress, each through PlayerQuestStateSetCommand.
			Entity rose = Find("char_bnb_rose");
			Tap(rose);
			EngineHost.RunFrames(20);
			Assert.NotNull(StartHost.FindActive<Transform>("ui_quest", t => true));
			Assert.Equal((int)QuestItem.QuestState.InProgress, Player.GetScalar("quest_bnb_welcome"));
			Do("click close_button");
			EngineHost.RunFrames(20);

			// The HUD's quest button opens the log, where the quest's objectives are shown; back and close return home.
			Click("click quest_button");
			QuestObjectiveScreen questLog = Screen<QuestObjectiveScreen>();
			Assert.NotNull(questLog);
			Click("click select_button");
			EngineHost.RunFrames(20);
			Assert.Equal("quest_bnb_welcome", questLog.SelectedQuest.Item.Uid);
			Assert.NotNull(StartHost.FindActive<Text>("quest_text", t => true));
			Click("click back_button");
			Click("click close_button");
			Assert.True(host.RunUntil(() => !Shown<QuestObjectiveScreen>() && Screen<HUD>().Visible, 300), "the quest log still open");

			// The objective (earn 20 soft) is met by collecting the cottage twice.
			Entity cottage = Find("ent_bnb_cottage");
			for (int n = 0; n < 2; n++)
			{
				Tap(cottage);
				EngineHost.RunFrames(5);
				Click("click task_entity_buy_button");
				EngineHost.RunFrames(5);
				Do("click close_button");
				host.RunUntil(() => StartHost.FindActive<Transform>("ui_entity_status", t => true) == null && cottage.StateMachine.CurrentState == EntityState.Ready, 100);
			}
			EngineHost.RunFrames(30);
			Assert.Equal(QuestItem.QuestState.Completed, quests.CurrentState("quest_bnb_welcome"));
			Assert.Equal((int)QuestItem.QuestState.Completed, Player.GetScalar("quest_bnb_welcome"));
			int soft = Player.GetScalar("soft");
			int xp = Player.GetScalar("xp");

			// The giver's end dialog, then the quest-complete screen: closing it collects the rewards (50 soft, 20 xp), and
			// the xp reaches level 2, whose graduation rewards come too.
			Tap(rose);
			EngineHost.RunFrames(30);
			Click("click next_button");
			EngineHost.RunFrames(30);
			Click("click close_button");
			EngineHost.RunFrames(30);
			Assert.NotNull(StartHost.FindActive<Transform>("ui_quest_complete", t => true));
			Click("click close_button");
			EngineHost.RunFrames(30);
			Assert.Equal((int)QuestItem.QuestState.Collected, Player.GetScalar("quest_bnb_welcome"));
			Assert.Equal(xp + 20, Player.GetScalar("xp"));
			Assert.Equal(2, Player.GetScalar("level"));
			Assert.Equal(soft + 50 + 50, Player.GetScalar("soft"));
			Assert.Empty(EngineHost.Exceptions);
		}

		/// <summary>Sends the command the way the game does (Sync) and runs frames until the simulated server has answered.</summary>
		uint Send<TRequest, TResponse>(Princess.Game.Server.Commands.GameCommand<TRequest, TResponse> command)
			where TRequest : Princess.Game.Server.Veltanor.TransferObjects.Request.AbstractRequest
			where TResponse : Princess.Game.Server.Veltanor.TransferObjects.Response.CommandResponse
		{
			bool answered = false;
			uint status = 0;
			command.AddCompleteCallback(r =>
			{
				answered = true;
				status = r.Status;
			});
			Service.Get<Princess.Game.Server.Veltanor.IServerAPI>().Sync(command);
			Assert.True(host.RunUntil(() => answered, 10), command.Action + " not answered");
			return status;
		}

		[Fact]
		public void CommandsNothingSendsAnswerFromTheirSimulationAndAPurchaseBeyondTheBalanceIsRefused()
		{
			StartToHome();
			int startHard = Player.GetScalar("hard");
			string id = Service.Get<GamePlayer>().PlayerId;
			// The age typed on the COPPA screen went through PlayerAgeSetCommand.
			Assert.Equal(30, Service.Get<GamePlayer>().Age);

			Assert.Equal(0u, Send(new Princess.Game.Server.Commands.CheatsPlayerModifyScalarCommand(5, "hard", id, null)));
			Assert.Equal(startHard + 5, Player.GetScalar("hard"));
			Assert.Equal(0u, Send(new Princess.Game.Server.Commands.CheatsPlayerSetScalarCommand(7, "res_wood", id, null)));
			Assert.Equal(7, Player.GetScalar("res_wood"));

			// Item purchase: a cart priced in one currency (res_berry costs 2 hard each).
			Assert.Equal(0u, Send(new Princess.Game.Server.Commands.Player.PlayerItemPurchaseCommand(id, new List<string> { "res_berry" }, new List<int> { 2 }, null)));
			Assert.Equal(2, Player.GetScalar("res_berry"));
			Assert.Equal(startHard + 1, Player.GetScalar("hard"));

			// Character level-up writes the character's xp into its level scalar.
			Assert.Equal(0u, Send(new Princess.Game.Server.Commands.PlayerCharacterLevelUpCommand("char_bnb_rose", id, null)));

			// OK-only answers: nothing in the player's data changes.
			int hard = Player.GetScalar("hard");
			Assert.Equal(0u, Send(new Princess.Game.Server.Commands.PlayerRoadsUpdateCommand(new SortedDictionary<int, int>(), id, null)));
			Assert.Equal(0u, Send(new Princess.Game.Server.Commands.PlayerTimeResyncCommand(id, null)));
			Assert.Equal(0u, Send(new Princess.Game.Server.Commands.PlayerKeepAliveCommand(id, null)));
			Assert.Equal(0u, Send(new Princess.Game.Server.Commands.PlayerClientLogCommand(id, new Boomlagoon.JSON.JSONObject(), null)));
			Assert.Equal(0u, Send(new Princess.Game.Server.Commands.PlayerUpdateAsyncBlobCommand(id, new Boomlagoon.JSON.JSONObject(), false, null)));
			Assert.Equal(0u, Send(new Princess.Game.Server.Commands.PlayerTutorialCompleteCommand(id, null)));
			Assert.Equal(0, Player.GetScalar("tutorial_complete"));
			Assert.Equal(hard, Player.GetScalar("hard"));

			// More than the balance: refused with 1008, nothing bought, and the failure is a desync (the error screen).
			Assert.Equal(1008u, Send(new Princess.Game.Server.Commands.Player.PlayerItemPurchaseCommand(id, new List<string> { "res_wood" }, new List<int> { 100 }, null)));
			Assert.Equal(7, Player.GetScalar("res_wood"));
			Assert.Equal(hard, Player.GetScalar("hard"));
			Assert.True(host.RunUntil(() => StartHost.FindActive<Transform>("ui_error_window", t => true) != null || StartHost.FindActive<Transform>("ui_error_window(Clone)", t => true) != null, 60));
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void SavedPlayerComesBackTheSameOnTheNextStartAgainstTheServer()
		{
			// The config names a game server (ServerAPIGame, commands simulated locally): SaveDataManager writes
			// LocalSave.json and uploads the blob; the next login takes the local file back when its player id matches.
			Directory.CreateDirectory(dataDir);
			string config = Path.Combine(dataDir, "server.json");
			File.WriteAllText(config, "{\"serverUrl\": \"http://127.0.0.1:" + Princess.Server.GameServer.FreePort() + "\", \"cdnRoot\": \"http://127.0.0.1:" + Princess.Server.GameServer.FreePort() + "/cdn\"}");
			string players = Path.Combine(dataDir, "players");
			StartToHome(() => StartHost.WithConfig(config), players);
			Assert.IsType<Princess.Game.Server.Veltanor.ServerAPIGame>(Service.Get<Princess.Game.Server.Veltanor.IServerAPI>());
			string playerId = Service.Get<GamePlayer>().PlayerId;

			// The cottage's 30 s step is started and collected; the fountain is moved.
			Entity cottage = Find("ent_bnb_cottage");
			Tap(cottage);
			EngineHost.RunFrames(5);
			Assert.Equal(EntityState.Action, cottage.StateMachine.CurrentState);
			Do("click close_button");
			Assert.True(host.RunUntil(() => cottage.StateMachine.CurrentState == EntityState.Collect, 31 * 30));
			host.RunUntil(() => StartHost.FindActive<Transform>("ui_entity_status", t => true) == null, 100);
			int soft = Player.GetScalar("soft");
			Tap(cottage);
			EngineHost.RunFrames(10);
			Assert.True(Player.GetScalar("soft") >= soft + 15);
			EngineHost.RunFrames(30);
			Do("click collect_button");
			EngineHost.RunFrames(30);
			Entity fountain = Find("ent_bnb_fountain");
			Hold(fountain, 2f);
			EngineHost.RunFrames(10);
			Drag(fountain, new Vector2(3, 8));
			Click("click confirm_button");
			EngineHost.RunFrames(60);
			// The save keeps the values the server has confirmed (PlayerData writes the last known server value of a scalar
			// changed only locally).
			soft = Player.GetLastKnownServerScalar("soft");
			int hard = Player.GetLastKnownServerScalar("hard");
			int xp = Player.GetLastKnownServerScalar("xp");
			long fountainKey = fountain.ServerInstanceId;
			Assert.Equal(new Vector2(3, 8), fountain.Tile);

			// Quitting saves (SaveDataManager on AppQuit).
			Assert.Equal(StartHost.CommandResult.Quit, host.Execute("quit"));
			Boomlagoon.JSON.JSONObject saved = Boomlagoon.JSON.JSONObject.Parse(File.ReadAllText(Path.Combine(dataDir, "LocalSave.json")));
			Assert.Equal(playerId, (string)saved["playerId"]);

			StartToHome(() => StartHost.WithConfig(config), players);
			Assert.Equal(playerId, Service.Get<GamePlayer>().PlayerId);
			Assert.Equal(soft, Player.GetScalar("soft"));
			Assert.Equal(hard, Player.GetScalar("hard"));
			Assert.Equal(xp, Player.GetScalar("xp"));
			Assert.Equal(30, Service.Get<GamePlayer>().Age);
			Entity loaded = Find("ent_bnb_fountain");
			Assert.Equal(fountainKey, loaded.ServerInstanceId);
			Assert.Equal(new Vector2(3, 8), loaded.Tile);
			EngineHost.RunFrames(30);
			Assert.Equal(soft.ToString(), Hud("soft_currency_text"));
			Assert.Empty(EngineHost.Exceptions);
		}
	}
}
