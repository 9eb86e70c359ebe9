using System;
using System.Collections.Generic;
using System.Linq;
using Princess.Game;
using Princess.Game.Cameras;
using Princess.Game.Player;
using Princess.Game.World;
using Princess.Game.World.EntityStates;
using Princess.Start;
using Princess.Utils;
using UnityEngine;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// The spawner spn_bnb_berries on the running game: inside its time window (reached through the game's date-offset cheat)
	/// the start of a player past the tutorial scatters its wild berry bush on the home plot, and the player's tap collects it for its reward.
	/// </summary>
	public class SpawnerTests : GameRunTests
	{
		public SpawnerTests()
			: base("spawner")
		{
			WorldInput.Reset();
		}

		public override void Dispose()
		{
			WorldInput.Reset();
			base.Dispose();
		}

		[Fact]
		public void InItsWindowTheSpawnerScattersABushThatATapCollectsForItsReward()
		{
			// The spawner's window opens on 2037-03-01 (OA date 50100): the cheat's day offset moves the game's date into it.
			PlayerPrefs.SetInt(Constants.Data.CHEAT_DATE_OFFSET, 50100 + 1 - (int)DateTime.UtcNow.ToOADate());
			// Spawners are set up at a start whose player has done the tutorial: a player kept by the game-server stand-in,
			// who does it, is saved and comes back (a sleep past MAX_SLEEP_TIME reloads the game).
			host = StartHost.WithConfig(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(StartHost.FindRepoAssets()), "Assets", "Config", "server.json"));
			host.EnsureCdn();
			Assert.True(host.EnsureGameServer(System.IO.Path.Combine(dataDir, "players")));
			host.Start(typeof(Core));
			ToHome(null);
			// A minute on, the periodic save uploads the player, tutorial done.
			host.RunUntil(() => false, 61 * 30);
			Core first = UnityEngine.Object.FindObjectOfType<Core>();
			Type("pause " + (Service.Get<Princess.Game.Data.GameData>().GetItem<Princess.Game.Data.Items.ConstantItem>("MAX_SLEEP_TIME").IntValue + 1));
			ToHome(first);

			Location location = Service.Get<Location>();
			Entity bush = null;
			Assert.True(host.RunUntil(() => (bush = location.GetFirstEntity("spw_bnb_berries")) != null, 300), "nothing spawned");
			Assert.True(bush.IsSpawnable);
			PlayerData player = Service.Get<PlayerData>();
			int soft = player.GetScalar("soft");
			int xp = player.GetScalar("xp");

			// The bush is brought to the middle of the view, and the player taps it (through its collect indicator).
			LocationCamera camera = Service.Get<LocationCamera>();
			camera.MoveTo(bush.EntityCenterWorld);
			host.RunUntil(() => (camera.AimTarget - bush.EntityCenterWorld).magnitude < 1f, 300);
			EngineHost.RunFrames(60);
			Assert.Equal(EntityState.Collect, bush.StateMachine.CurrentState);
			Vector2 point = camera.MainCamera.WorldToScreenPoint(bush.EntityCenterWorld);
			Type("tap " + (int)point.x + " " + (int)point.y);

			Assert.True(host.RunUntil(() => player.GetScalar("soft") == soft + 5, 300), "the bush's reward not given");
			Assert.Equal(xp + 1, player.GetScalar("xp"));
			Assert.True(host.RunUntil(() => location.GetFirstEntity("spw_bnb_berries") == null, 300), "the bush stayed");
			Assert.Empty(EngineHost.Exceptions);
		}
	}
}
