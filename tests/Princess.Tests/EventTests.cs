using System.Collections.Generic;
using System.IO;
using System.Linq;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Start;
using Princess.Utils;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// Timed content on the running game: the world event evt_bnb_fair (level 15 and up) opened by the game's start and by
	/// its currency's sources screen from the HUD, and its phase's completion, paid when the HUD's event button reopens it.
	/// </summary>
	public class EventTests : GameRunTests
	{
		public EventTests()
			: base("events")
		{
		}

		/// <summary>Presses the screen's own close button once its intro has wired it, and waits until the screen is gone.</summary>
		void CloseAndWait<T>() where T : ScreenBase
		{
			Button close = Screen<T>().GetElement<Button>("close_button");
			Assert.True(host.RunUntil(() => close.gameObject.activeInHierarchy, 120), typeof(T).Name + "'s close button not shown");
			close.Click();
			Assert.True(host.RunUntil(() => !Shown<T>(), 120), typeof(T).Name + " still open");
		}

		[Fact]
		public void AtLevelFifteenTheStartShowsTheWorldEventItsCurrencyButtonListsItsSourcesAndItsPointsCompleteThePhase()
		{
			host = StartHost.WithConfig(Path.Combine(Path.GetDirectoryName(StartHost.FindRepoAssets()), "Assets", "Config", "server.json"));
			host.EnsureCdn();
			Assert.True(host.EnsureGameServer(Path.Combine(dataDir, "players")));
			host.Start(typeof(Core));
			ToHome(null);
			Assert.Null(Princess.Game.Player.Module.WorldEventModule.GlobalActiveEvent);
			Give((15 - Scalar("level")) + "*level");
			// A minute on, the periodic save uploads the player, tutorial done.
			host.RunUntil(() => false, 61 * 30);

			// The next start (a sleep past MAX_SLEEP_TIME reloads the game) finds the event; GAME_START shows its info once a day.
			Core first = Object.FindObjectOfType<Core>();
			Type("pause " + (Service.Get<GameData>().GetItem<ConstantItem>("MAX_SLEEP_TIME").IntValue + 1));
			ToHome(first);
			Assert.Empty(EngineHost.Exceptions);
			// Windows queued at the start (welcome package, level-up, rate prompt, the quest log of the quest the tutorial's
			// coins completed) are closed as they come, until the event's info shows.
			Assert.True(host.RunUntil(() =>
			{
				if (Shown<WorldEventInfoScreen>())
				{
					return true;
				}
				if (Shown<WelcomePackageScreen>() || Shown<LevelUpScreen>() || Shown<RateThisAppScreen>() || Shown<QuestObjectiveScreen>())
				{
					host.Execute("click close_button");
				}
				return false;
			}, 600), "WorldEventInfo not shown at the start");
			Assert.Equal("evt_bnb_fair", Princess.Game.Player.Module.WorldEventModule.GlobalActiveEvent.Uid);
			Assert.Equal("Berry Fair", Screen<WorldEventInfoScreen>().GetElement<Text>("event_banner_text").text);
			Assert.Equal(1, Scalar("evp_bnb_fair_1"));
			Type("click continue_button");
			Assert.True(host.RunUntil(() => !Shown<WorldEventInfoScreen>(), 120), "continue did not close the event info");
			Assert.True(Scalar("InfoScreenShowDate-evt_bnb_fair") > 0);
			// Continue guides to the quests (no event quest: the quest log), a queued window the player closes first.
			Assert.True(host.RunUntil(() => Shown<QuestObjectiveScreen>(), 120), "continue did not open the quests");
			CloseAndWait<QuestObjectiveScreen>();

			// The HUD shows the event currency; its button lists where to earn it.
			Give("3*evt_bnb_fair_tickets");
			Assert.Equal("3", Screen<HUD>().GetElement<Text>("tertiary_currency_text").text);
			Type("click tertiary_currency_button");
			Assert.True(host.RunUntil(() => Shown<EventCurrencySourcesScreen>(), 120), "EventCurrencySources not shown");
			Assert.Equal("Fair Tickets", Screen<EventCurrencySourcesScreen>().GetElement<Text>("event_resource_title_text").text);
			CloseAndWait<EventCurrencySourcesScreen>();

			// The phase's points complete it.
			Give("10*evt_bnb_fair_xp");
			Assert.Equal(2, Scalar("evp_bnb_fair_1"));

			// The HUD's event button opens the info again, which pays the completed phase's rewards.
			int hard = Scalar("hard");
			Type("click event_button");
			Assert.True(host.RunUntil(() => Shown<WorldEventInfoScreen>(), 120), "event_button did not show the event info");
			Assert.True(host.RunUntil(() => Scalar("evp_bnb_fair_1") == 3, 120), "the completed phase was not collected");
			Assert.Equal(hard + 5, Scalar("hard"));

			// The currency's source, Lily's task, is listed with a show-me that leaves the list for her.
			CloseAndWait<WorldEventInfoScreen>();
			Type("click tertiary_currency_button");
			Type("click event_resource_request_taptip_show_button");
			Assert.True(host.RunUntil(() => !Shown<EventCurrencySourcesScreen>(), 120), "the source's show-me did not leave the list");
			Assert.Empty(EngineHost.Exceptions);
		}
	}
}
