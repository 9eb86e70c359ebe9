/*
 * These tests drive the running game through StartHost's typed commands and frames, then read game
 * state through Service.Get. Home builds the host only when none exists yet, then answers the
 * start's screens until HomeState. The language test relies on this: it builds its own host over
 * edited assets before calling Home. Tests that reload the game (a long pause, or a language pick)
 * call Home again, which answers the fresh start on the same host. WorldInput is reset around
 * every test so input state does not carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Princess.Game.Cameras;
using Princess.Game.Controllers.GameStates;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Plugin;
using Princess.Plugin.Kochava;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// Playing in the location on the running game (StartHost, typed lines): taps and drags through the EventSystem's input
	/// module to the world, a character walking to its task, travel away and back, and the reloads after a long sleep and
	/// after a language picked in Settings.
	/// </summary>
	public class WorldTests : GameRunTests
	{
		public WorldTests()
			: base("world")
		{
			// WorldInput state is reset before each test so no earlier test's input leaks into
			// this one.
			WorldInput.Reset();
		}

		public override void Dispose()
		{
			WorldInput.Reset();
			base.Dispose();
		}

		/// <summary>Answers the start's screens until HomeState (the first time the host and scene are built).</summary>
		void Home()
		{
			if (host == null)
			{
				host = new StartHost();
				host.EnsureCdn();
				host.Start(typeof(Core));
			}
			// A reloaded game may skip screens it already asked, so each frame tries every answer not given yet.
			List<string> answers = Answers.ToList();
			for (int frame = 0; frame < 3000 && !InHome(); frame++)
			{
				// Answers that report Done are dropped. Any answer whose screen has not come up
				// yet is retried on the next frame.
				answers.RemoveAll(answer => host.Execute(answer) == StartHost.CommandResult.Done);
				host.Frame();
			}
			Assert.True(InHome(), "HomeState not reached");
			// A few frames let the HUD and world settle after HomeState is entered.
			Frames(10);
		}

		void Frames(int n)
		{
			for (int i = 0; i < n; i++)
			{
				host.Frame();
			}
		}

		static Vector2 ScreenPointOf(Entity entity)
		{
			// The point comes back in screen pixels. Callers cast it to int for the typed tap,
			// hold and drag commands.
			return Service.Get<LocationCamera>().MainCamera.WorldToScreenPoint(entity.EntityCenterWorld);
		}

		static bool Travelled(string location)
		{
			// All three conditions must hold. A location whose name has changed but is still
			// loading does not count as arrived.
			return !Service.Get<GameWorld>().IsLoading && StartHost.CurrentStateName == "HomeState" && Service.Get<Location>().Name == location;
		}

		[Fact]
		public void DragPansTheCameraWithInertiaAndATapPicksTheEntityUnderTheFingerOpeningItsSpeedUpScreen()
		{
			Home();
			LocationCamera camera = Service.Get<LocationCamera>();
			Vector3 aim = camera.AimTarget;

			Type("drag 640 360 440 360");
			// The aim is read right after the drag command, so it is the position at release,
			// before any glide.
			Vector3 released = camera.AimTarget;
			Frames(30);

			// Dragging the ground left moves the aim the other way along the screen's right axis; the view keeps gliding after release.
			Vector3 right = camera.MainCamera.transform.right;
			Assert.True(Vector3.Dot(released - aim, right) > 10f, "drag moved the aim " + (released - aim));
			// The aim still moving along the same axis after release shows inertia.
			Assert.True(Vector3.Dot(camera.AimTarget - released, right) > 1f, "no glide after release");
			Vector3 glided = camera.AimTarget;
			Frames(60);
			// The distance covered in the later 60 frames must be smaller than in the first 30, so
			// the glide decelerates.
			Assert.True((camera.AimTarget - glided).magnitude < (glided - released).magnitude, "the glide does not slow down");

			List<string> tapped = new List<string>();
			// The handler records the UID passed as the event's first argument, so it sees every
			// entity the tap picks.
			Service.Get<GameEvents>().AddEventHandler(GameEventType.TAP_ON_ENTITY, args => tapped.Add((string)args[0]));
			Location location = Service.Get<Location>();
			Entity cottage = location.GetFirstEntity("ent_bnb_cottage");
			Vector2 point = ScreenPointOf(cottage);
			Type("tap " + (int)point.x + " " + (int)point.y);
			// The RunUntil result is ignored here. The asserts below check both the tap event and
			// the screen.
			host.RunUntil(() => Service.Get<ScreenManager>().GetScreen<SpeedUpScreen>() != null, 60);

			// Exactly one tap event, for the cottage, shows that the tap picked only the entity
			// under the finger.
			Assert.Equal(new[] { "ent_bnb_cottage" }, tapped);
			Assert.NotNull(Service.Get<ScreenManager>().GetScreen<SpeedUpScreen>());
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void AHeldEntityIsDraggedToAnotherTileAndConfirmedThere()
		{
			Home();
			Entity cottage = Service.Get<Location>().GetFirstEntity("ent_bnb_cottage");
			Vector2 tile = cottage.Tile;
			Vector2 point = ScreenPointOf(cottage);
			int x = (int)point.x, y = (int)point.y;

			// The hold command enters edit mode with the cottage as the player's EditTarget.
			Type("hold " + x + " " + y + " 2");
			Assert.Same(cottage, Service.Get<GamePlayer>().EditTarget);
			// The drag starts on the held cottage and ends 120 pixels across and 60 pixels down
			// the screen's y axis.
			Type("drag " + x + " " + y + " " + (x + 120) + " " + (y - 60));
			Type("click confirm_button");

			// The confirm button commits the new tile and returns the player to Playing mode.
			Assert.NotEqual(tile, cottage.Tile);
			Assert.Equal(GamePlayer.PlayerMode.Playing, Service.Get<GamePlayer>().Mode);
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void ALockedRewardCharacterKeepsItsSideOfTheBuildingWhenTheBuildingIsMoved()
		{
			Home();
			Location location = Service.Get<Location>();
			Entity cottage = location.GetFirstEntity("ent_bnb_cottage");
			Entity rose = location.GetFirstEntity("char_bnb_rose");
			Assert.True(rose.IsCharacterLocked);
			// The link a building bought with a character reward gets from the server.
			cottage.RewardCharacterServerId = rose.ServerInstanceId;
			Vector3 offset = rose.Position - cottage.Position;
			Vector2 point = ScreenPointOf(cottage);
			int x = (int)point.x, y = (int)point.y;

			// Holding enters edit mode (the building is picked up and dropped in place), then it is dragged and confirmed.
			Type("hold " + x + " " + y + " 2");
			// The offset is checked right after the pick-up, and again after the move below,
			// within 0.01 units.
			Assert.True(((rose.Position - cottage.Position) - offset).magnitude < 0.01f, "offset " + (rose.Position - cottage.Position) + " was " + offset);
			Type("drag " + x + " " + y + " " + (x + 120) + " " + (y - 60));
			Type("click confirm_button");

			Assert.True(((rose.Position - cottage.Position) - offset).magnitude < 0.01f, "offset " + (rose.Position - cottage.Position) + " was " + offset);
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void CharacterStartingATaskWalksAPathToItsDestination()
		{
			Home();
			Location location = Service.Get<Location>();
			Entity rose = location.GetFirstEntity("char_bnb_rose");
			Entity cottage = location.GetFirstEntity("ent_bnb_cottage");
			EntityCharacterModule character = rose.GetModule<EntityCharacterModule>();
			// Rose starts locked; her unlock is the one the unlock screen pays for.
			character.ItemInstance.UnlockCharacter(character.ItemInstance.ActiveCharacterUnlockItem);
			// The wait covers both the unlock itself and any busy state the unlock leaves behind.
			Assert.True(host.RunUntil(() => rose.Unlocked && !character.IsBusy, 120));

			rose.GetModule<EntityTaskModule>().OpenTaskFromHUD();
			CharacterTaskScreen screen = null;
			Assert.True(host.RunUntil(() => (screen = Service.Get<ScreenManager>().GetScreen<CharacterTaskScreen>()) != null && screen.IsLoaded, 120));
			// What dropping the task on the character does.
			screen.StartTask(Service.Get<GameData>().GetItem<TaskItem>("task_bnb_rose_bake"), "char_bnb_rose");

			EntityPathingModule pathing = rose.GetModule<EntityPathingModule>();
			List<Vector2> tiles = new List<Vector2> { rose.Tile };
			bool walked = false;
			// The loop stops after 300 frames, or once pathing has started and then ended; the
			// walked flag stays true once set.
			for (int i = 0; i < 300 && !(walked && !pathing.IsPathing); i++)
			{
				host.Frame();
				walked |= pathing.IsPathing;
				// A tile is appended only when it changes, so the list holds the distinct tiles
				// along her walk.
				if (tiles.Last() != rose.Tile)
				{
					tiles.Add(rose.Tile);
				}
			}

			Assert.True(walked);
			Assert.Equal(new Vector2(12, 3), tiles.First());
			// At least 3 tiles means the start, one tile or more in between, and the end.
			Assert.True(tiles.Count >= 3, "tiles " + string.Join(" ", tiles));
			// She ends at the cottage's character spot, inside its 4x4 footprint at (6,6).
			Vector2 end = tiles.Last();
			// With the cottage at (6,6), the end tile must have x and y each in the range 6 to 9.
			Assert.True(end.x >= cottage.Tile.x && end.x < cottage.Tile.x + 4 && end.y >= cottage.Tile.y && end.y < cottage.Tile.y + 4, "ended at " + end);
		}

		[Fact]
		public void TravelToAnotherLocationAndBackRestoresThePlacedEntities()
		{
			Home();
			GamePlayer player = Service.Get<GamePlayer>();
			// Each entry is "UID tile rotation", and the list is sorted, so comparing two
			// snapshots ignores the order of the entities.
			Func<List<string>> placed = () => Service.Get<Location>().GetEntities<EntityItem>()
				.Select(pair => pair.Value.UID + " " + pair.Value.Tile + " " + pair.Value.RotationY).OrderBy(s => s).ToList();
			List<string> before = placed();
			// The cottage was placed by the story pick, not by the location's file.
			Assert.Contains(before, s => s.StartsWith("ent_bnb_cottage (6.0, 6.0)"));

			player.Travel("loc_travel_test", new HomeState());
			Assert.True(host.RunUntil(() => Travelled("loc_travel_test"), 600));
			// The cottage is absent from the other location, so the entities are per location.
			Assert.DoesNotContain(placed(), s => s.StartsWith("ent_bnb_cottage"));

			player.Travel("loc_bnb", new HomeState());
			Assert.True(host.RunUntil(() => Travelled("loc_bnb"), 600));
			// After coming back, every entity has the same tile and rotation as before.
			Assert.Equal(before, placed());
			Assert.DoesNotContain(log.Messages(LogLevel.Error), m => m.Contains("LoadChunks") || m.Contains("LoadEntities"));
		}

		[Fact]
		public void SleepLongerThanMaxSleepTimeReloadsTheGameAndShorterDoesNot()
		{
			Home();
			int maxSleep = Service.Get<GameData>().GetItem<ConstantItem>("MAX_SLEEP_TIME").IntValue;
			Core first = UnityEngine.Object.FindObjectOfType<Core>();

			// A pause 60 below MAX_SLEEP_TIME must keep the same Core and state.
			Type("pause " + (maxSleep - 60));
			Frames(5);
			Assert.Same(first, UnityEngine.Object.FindObjectOfType<Core>());
			Assert.Equal("HomeState", StartHost.CurrentStateName);

			// A pause of one more than MAX_SLEEP_TIME replaces the Core object, which is how a
			// reload shows here.
			Type("pause " + (maxSleep + 1));
			Frames(5);
			Core second = UnityEngine.Object.FindObjectOfType<Core>();
			Assert.NotNull(second);
			Assert.NotSame(first, second);
			// The reloaded scene starts the game again from the first startup task.
			Home();
		}

		[Fact]
		public void WithLanguageSelectionOnAPickedLanguageLocalizesTheStringsIsKeptAndReloadsTheGame()
		{
			// The copy turns the flag on in config.json, then re-encodes it into config.bytes.
			// WriteConfig must return 0 for the copy to be usable.
			string assets = CopyOfAssets(copy =>
			{
				string plain = Path.Combine(copy, "Config", "config.json");
				System.Text.Json.Nodes.JsonNode config = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(plain));
				config["enableLanguageSelection"] = true;
				File.WriteAllText(plain, config.ToJsonString());
				Assert.Equal(0, Program.WriteConfig(plain, Path.Combine(copy, "Resources", "config.bytes")));
			});
			host = new StartHost(assets);
			host.EnsureCdn();
			host.Start(typeof(Core));
			// The host already exists, so Home only answers the screens.
			Home();
			Core first = UnityEngine.Object.FindObjectOfType<Core>();

			Type("click settings_button");
			Type("click language_button");
			LanguageSelectScreen languages = null;
			UnityEngine.UI.Button french = null;
			// The French button's element name comes from UXUtils.FormatAppendedName.
			Assert.True(host.RunUntil(() => (languages = Service.Get<ScreenManager>().GetScreen<LanguageSelectScreen>()) != null && languages.IsLoaded
				&& languages.TryGetElement(UXUtils.FormatAppendedName("language_button", "language_item_fr_fr"), out french), 60), "LanguageSelect has no French");
			StringData strings = Service.Get<StringData>();
			Assert.True(french.Click());
			Frames(3);
			// The selection and localized strings take effect within a few frames, before the
			// reload.
			Assert.Equal("fr_fr", strings.SelectedLanguage);
			Assert.Equal("Pièces", strings.GetString("str_scalar_soft"));

			// The settings command answered, the game reloads; its startup strings come in the kept language.
			Assert.True(host.RunUntil(() => UnityEngine.Object.FindObjectOfType<Core>() != first, 300), "the game did not reload");
			Home();
			// The language read from PrincessPrefs after the reload shows that the choice was
			// kept.
			Assert.Equal("fr_fr", Service.Get<PrincessPrefs>().SelectedLanguage);
			Assert.Equal("Choisis une histoire", Service.Get<StringData>().GetString("su_str_pick_story"));
		}

		[Fact]
		public void TheHudSitsOnTheScreenEdgesSoTheMiddleAndTheEntitiesReachTheWorldAndATapOnItsButtonOpensItsScreen()
		{
			Home();
			Vector2 fountain = ScreenPointOf(Service.Get<Location>().GetFirstEntity("ent_bnb_fountain"));
			// No UI raycast hits at the screen centre or at the fountain, so both points reach the
			// world.
			foreach (Vector2 p in new[] { new Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f), fountain })
			{
				List<UnityEngine.EventSystems.RaycastResult> hits = new List<UnityEngine.EventSystems.RaycastResult>();
				UnityEngine.EventSystems.EventSystem.current.RaycastAll(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = p }, hits);
				Assert.Empty(hits);
			}

			// The quest button is in the bottom right corner (once the HUD has finished showing).
			Frames(30);
			// The tap lands 60 pixels from the right edge and 60 pixels up from the bottom, since
			// screen y starts at the bottom.
			Type("tap " + (UnityEngine.Screen.width - 60) + " 60");
			Assert.True(host.RunUntil(() => Service.Get<ScreenManager>().GetScreen<QuestObjectiveScreen>() != null, 60), "the quest screen did not open");
		}

		[Fact]
		public void NativeMuteMusicSwitchesTheMusicAndQuitStopsThePluginsAndSaves()
		{
			Home();
			AudioManager audio = Service.Get<AudioManager>();
			Type("native muteMusic:true");
			Assert.False(audio.MusicEnabled);
			Type("native muteMusic:false");
			Assert.True(audio.MusicEnabled);

			PluginManager plugins = Service.Get<PluginManager>();
			Assert.NotNull(plugins.GetPlugin<KochavaPlugin>());
			string save = Path.Combine(dataDir, "LocalSave.json");
			// Deleting the save first means its existence after quit proves that the quit wrote
			// it.
			File.Delete(save);

			Assert.Equal(StartHost.CommandResult.Quit, host.Execute("quit"));
			// After quit, the Kochava plugin is no longer registered.
			Assert.Null(plugins.GetPlugin<KochavaPlugin>());
			Assert.True(File.Exists(save), "no save on quit");
		}
	}
}
