using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Princess.Game.Cameras;
using Princess.Game.Player;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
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
	public class ScreenTests : IDisposable
	{
		static readonly string[] StartAnswers = { "click acknowledge_button", "type age_text_field 30", "click confirm_button", "click story_unlock_button" };

		readonly string dataDir = Path.Combine(Path.GetTempPath(), "princess-screen-tests-" + Guid.NewGuid().ToString("N"));
		readonly LogCapture log;
		StartHost host;

		public ScreenTests()
		{
			EngineHost.Reset();
			Service.ResetAll();
			UnityEngine.Debug.Quiet = true;
			EngineHost.PersistentDataPath = dataDir;
			Application.OpenedUrls.Clear();
			log = LogCapture.Start();
			host = new StartHost();
			host.EnsureCdn();
			host.Start(typeof(Core));
			int next = 0;
			Assert.True(host.RunUntil(() =>
			{
				while (next < StartAnswers.Length && host.Execute(StartAnswers[next]) == StartHost.CommandResult.Done)
				{
					next++;
				}
				return StartHost.CurrentStateName == "HomeState";
			}, 3000), "HomeState not reached");
			EngineHost.RunFrames(10);
		}

		public void Dispose()
		{
			EngineHost.Reset();
			Service.ResetAll();
			Log.Reset();
			UnityEngine.Debug.Quiet = false;
			host.Dispose();
			try
			{
				Directory.Delete(dataDir, true);
			}
			catch (IOException)
			{
			}
		}

		/// <summary>Types a line, running frames until it can be carried out (a button shows up, a close button is wired).</summary>
		void Type(string line)
		{
			bool done = false;
			host.RunUntil(() => done = done || host.Execute(line) == StartHost.CommandResult.Done, 300);
			Assert.True(done, "could not do: " + line);
			EngineHost.RunFrames(3);
		}

		static T Screen<T>() where T : ScreenBase
		{
			return Service.Get<ScreenManager>().GetScreen<T>();
		}

		/// <summary>Whether a screen of that type is up (a closed screen is destroyed, or only hidden when it is kept).</summary>
		static bool Shown<T>() where T : ScreenBase
		{
			T screen = Screen<T>();
			return screen != null && screen.IsLoaded && screen.Visible;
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

		[Fact]
		public void SettingsFromTheHudKeepsTheSoundSettingAndOpensLinksThroughTheLeavingTheAppScreen()
		{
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
		public void MarketplaceBuyPlacesTheEntityThroughTheEditBarAndChargesTheShownPrice()
		{
			// The player pans to free ground first: the camera's start target lies on the cottage.
			Service.Get<LocationCamera>().MoveTo(new Vector3(125f, 0f, 125f));
			EngineHost.RunFrames(90);
			int soft = Soft;
			int before = Service.Get<Location>().GetNumberOfEntities("ent_bnb_woodpile");

			Type("click market_button");
			MarketplaceScreen market = Screen<MarketplaceScreen>();
			Assert.NotNull(market);
			Button woodpile = market.GetElement<Button>(UXUtils.FormatAppendedName("market_item_button", "market_item_ent_bnb_woodpile"));
			Assert.True(host.RunUntil(() => woodpile.gameObject.activeInHierarchy, 60));
			int price = int.Parse(market.GetElement<Text>(UXUtils.FormatAppendedName("market_item_cost", "market_item_ent_bnb_woodpile")).text, System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture);
			Assert.True(price > 0);
			woodpile.Click();
			EngineHost.RunFrames(5);

			Assert.False(Shown<MarketplaceScreen>());
			Assert.True(Shown<EntityEditScreen>());
			Type("click confirm_button");

			Assert.Equal(before + 1, Service.Get<Location>().GetNumberOfEntities("ent_bnb_woodpile"));
			Assert.Equal(soft - price, Soft);
			AssertBackHome<EntityEditScreen>();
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

			Type("click yes_button");
			Assert.True(host.RunUntil(() => Shown<IAPScreen>(), 120), "the store not shown");
			Assert.False(Shown<NotEnoughScreen>());
			Button close = Screen<IAPScreen>().GetElement<Button>("close_button");
			Assert.True(host.RunUntil(() => close.gameObject.activeInHierarchy, 60));
			close.Click();
			AssertBackHome<IAPScreen>();
		}

		[Fact]
		public void SpeedUpFromATappedBuildingPaysHardCurrencyToFinishAndCollectsOrOpensNotEnough()
		{
			Entity cottage = Service.Get<Location>().GetFirstEntity("ent_bnb_cottage");
			PlayerData player = Service.Get<PlayerData>();
			int hard = player.GetScalar("hard");
			int soft = Soft;

			// Tapping the producing cottage opens its speed-up menu; closing it returns (after its exit animation).
			cottage.UserClicked(Vector3.zero);
			Assert.True(host.RunUntil(() => Shown<SpeedUpScreen>(), 60), "SpeedUp not shown");
			Type("click close_button");
			AssertBackHome<SpeedUpScreen>();

			// Without hard currency the buy opens NotEnough instead of paying.
			player.SetScalar("hard", 0);
			cottage.UserClicked(Vector3.zero);
			Type("click task_entity_buy_button");
			Assert.True(host.RunUntil(() => Shown<NotEnoughScreen>(), 120), "NotEnough not shown");
			Assert.Equal(0, player.GetScalar("hard"));
			Type("click no_button");
			AssertBackHome<NotEnoughScreen>();
			Assert.False(Shown<SpeedUpScreen>());

			// With it, the buy pays and the building's step finishes and is collected.
			player.SetScalar("hard", hard);
			cottage.UserClicked(Vector3.zero);
			Type("click task_entity_buy_button");
			AssertBackHome<SpeedUpScreen>();
			Assert.True(player.GetScalar("hard") < hard);
			Assert.True(host.RunUntil(() => Soft > soft, 120), "nothing collected");
		}

		[Fact]
		public void QuestLogFromTheHudOpensAQuestsObjectivesAndGoesBack()
		{
			// The quest giver's tap starts the quest (it becomes In progress and shows in the log).
			Service.Get<Location>().GetFirstEntity("char_bnb_rose").UserClicked(Vector3.zero);
			Assert.True(host.RunUntil(() => Screen<QuestObjectiveScreen>() != null, 120));
			Type("click close_button");
			AssertBackHome<QuestObjectiveScreen>();

			Type("click quest_button");
			QuestObjectiveScreen quests = Screen<QuestObjectiveScreen>();
			Assert.NotNull(quests);
			Type("click select_button");
			Assert.Equal("quest_bnb_welcome", quests.SelectedQuest.Item.Uid);
			Assert.True(StartHost.FindActive<Text>("quest_text", t => true) != null);
			Type("click back_button");
			Type("click close_button");
			AssertBackHome<QuestObjectiveScreen>();
		}
	}
}
