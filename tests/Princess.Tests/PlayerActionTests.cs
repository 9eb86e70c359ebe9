using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.World;
using Princess.Game.World.EntityStates;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace Princess.Tests
{
	public class PlayerActionTests : IDisposable
	{
		static readonly string[] Answers = { "click acknowledge_button", "type age_text_field 30", "click confirm_button", "click story_unlock_button" };

		readonly string dataDir = Path.Combine(Path.GetTempPath(), "princess-action-tests-" + Guid.NewGuid().ToString("N"));
		readonly LogCapture log;
		readonly ITestOutputHelper output;
		StartHost host;

		public PlayerActionTests(ITestOutputHelper output)
		{
			this.output = output;
			EngineHost.Reset();
			Service.ResetAll();
			UnityEngine.Debug.Quiet = true;
			EngineHost.PersistentDataPath = dataDir;
			log = LogCapture.Start();
		}

		public void Dispose()
		{
			EngineHost.Reset();
			Service.ResetAll();
			Log.Reset();
			UnityEngine.Debug.Quiet = false;
			if (host != null)
			{
				host.Dispose();
			}
			try
			{
				Directory.Delete(dataDir, true);
			}
			catch (IOException)
			{
			}
		}

		void StartToHome()
		{
			host = new StartHost();
			host.EnsureCdn();
			host.Start(typeof(Core));
			int next = 0;
			for (int frame = 0; frame < 3000 && StartHost.CurrentStateName != "HomeState"; frame++)
			{
				while (next < Answers.Length && host.Execute(Answers[next]) == StartHost.CommandResult.Done)
				{
					next++;
				}
				host.Frame();
				host.PollStartedTasks();
			}
			Assert.True(StartHost.CurrentStateName == "HomeState", "HomeState not reached; last task " + host.StartedTasks.LastOrDefault() + "; " + string.Join(" | ", log.Messages(LogLevel.Error)));
			EngineHost.RunFrames(10);
		}

		static Entity Find(string uid)
		{
			return Service.Get<Location>().GetEntities<EntityItem>().Select(kv => kv.Value).First(e => e.UID == uid);
		}

		/// <summary>A tap on the entity as the input module hands it on after its raycast hit the entity's collider.</summary>
		static void Tap(Entity entity)
		{
			GameObject root = entity.SceneObject.RootObject;
			Collider collider = root.GetComponentInChildren<Collider>();
			GameObject target = collider != null ? collider.gameObject : root;
			Vector3 ground = entity.EntityCenterWorld;
			Princess.Game.UserInput.UserInputManager input = Service.Get<Princess.Game.UserInput.UserInputManager>();
			input.SendOnPress(0, target, Vector2.zero, ground);
			input.SendOnRelease(0, target, ground, Vector2.zero, ground);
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
			Entity cottage = Find("ent_bnb_cottage");
			Tap(cottage);
			EngineHost.RunFrames(5);
			Assert.Equal(EntityState.Action, cottage.StateMachine.CurrentState);

			Click("click task_entity_buy_button");
			EngineHost.RunFrames(5);
			// Paying to finish collects at once (payToAdvance): the step's rewards come with the speed-up.
			Assert.Equal(24, Player.GetScalar("hard"));
			Assert.Equal(315, Player.GetScalar("soft"));
			Assert.Equal(2, Player.GetScalar("xp"));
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
			Tap(cottage);
			EngineHost.RunFrames(5);
			Assert.Equal(330, Player.GetScalar("soft"));
			Assert.Equal(4, Player.GetScalar("xp"));
			EngineHost.RunFrames(90);
			Assert.Equal("330", Hud("soft_currency_text"));
			Assert.Equal("24", Hud("hard_currency_text"));
		}

		[Fact]
		public void MarketEntityIsBoughtAndPlacedThenMovedAndStored()
		{
			StartToHome();
			EntityItem woodpileItem = Service.Get<GameData>().GetItem<EntityItem>("ent_bnb_woodpile");
			GameData.ParseReward(((IMarketItem)woodpileItem).Cost[0], out int cost, out string currency, out GameData.ScalarOperation op);
			Assert.Equal("soft", currency);

			// Buy: the marketplace cell's button starts placement; the new entity is dragged off the cottage and confirmed.
			Click("click market_button");
			EngineHost.RunFrames(30);
			Assert.True(ClickIn("grid_item_template_market_item_ent_bnb_woodpile", "market_item_button"));
			EngineHost.RunFrames(30);
			Entity woodpile = Service.Get<GamePlayer>().EditTarget;
			Assert.Equal("ent_bnb_woodpile", woodpile.UID);
			Assert.Equal(0, woodpile.ServerInstanceId);
			Drag(woodpile, new Vector2(12, 10));
			Click("click confirm_button");
			EngineHost.RunFrames(30);
			Assert.Equal(300 - cost, Player.GetScalar("soft"));
			Assert.Equal(10, Player.GetScalar("xp"));
			Assert.True(woodpile.ServerInstanceId > 1000);
			Assert.Equal(new Vector2(12, 10), woodpile.Tile);
			Assert.Equal(GamePlayer.PlayerMode.Playing, Service.Get<GamePlayer>().Mode);
			EngineHost.RunFrames(60);
			Assert.Equal((300 - cost).ToString(), Hud("soft_currency_text"));

			// Move: a long press puts the fountain in edit mode, a drag and confirm place it on its new tile.
			Entity fountain = Find("ent_bnb_fountain");
			Hold(fountain, 2f);
			EngineHost.RunFrames(10);
			Assert.Same(fountain, Service.Get<GamePlayer>().EditTarget);
			Drag(fountain, new Vector2(3, 8));
			Click("click confirm_button");
			EngineHost.RunFrames(30);
			Assert.Equal(new Vector2(3, 8), fountain.Tile);
			Assert.Equal(300 - cost, Player.GetScalar("soft"));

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
		public void LockedChunkRefusesUntilTheLevelIsReachedThenUnlocksThroughItsSequence()
		{
			StartToHome();
			Entity chunk = Find("chunk_bnb_east");
			ChunkItem chunkItem = (ChunkItem)chunk.Item;

			// Level 1 < the chunk's 2*level requirement: the unlock button does nothing.
			Tap(chunk);
			EngineHost.RunFrames(10);
			Click("click unlock_chunk_button");
			EngineHost.RunFrames(10);
			Assert.Equal(EntityState.Ready, chunk.StateMachine.CurrentState);
			Assert.Equal(300, Player.GetScalar("soft"));
			Click("click close_button");
			EngineHost.RunFrames(10);

			// The cheat menu's level-up button (CheatsRewardApplyCommand) gives the level's xp span; twice reaches level 2.
			new Princess.Game.UX.Screens.CheatMenuScreen().Load();
			EngineHost.RunFrames(10);
			Click("click level_up_button");
			EngineHost.RunFrames(10);
			Click("click level_up_button");
			EngineHost.RunFrames(10);
			Assert.Equal(2, Player.GetScalar("level"));
			Click("click collect_button");
			EngineHost.RunFrames(30);
			Do("click close_button");
			EngineHost.RunFrames(30);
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

		void Dump(Transform t, string indent)
		{
			if (!t.gameObject.activeSelf) return;
			output.WriteLine(indent + t.name);
			for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), indent + "  ");
		}

		void Buttons()
		{
			foreach (Button b in EngineHost.SceneObjectsSnapshot().Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Button>()).Where(b => b != null)) output.WriteLine("button " + b.name + " under " + b.transform.parent.name + " interactable " + b.IsInteractable());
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

		[Fact]
		public void Explore()
		{
			StartToHome();
			new Princess.Game.UX.Screens.CheatMenuScreen().Load();
			EngineHost.RunFrames(10);
			Click("click reward_scalar_button");
			Click("type tb_input_field 10*res_wood 5*res_berry");
			Click("click tb_ok_button");
			EngineHost.RunFrames(10);
			Do("click close_button");
			EngineHost.RunFrames(10);
			Entity rose = Find("char_bnb_rose");
			Tap(rose);
			EngineHost.RunFrames(20);
			Do("click close_button");
			EngineHost.RunFrames(20);
			Tap(rose);
			EngineHost.RunFrames(20);
			output.WriteLine(Screens() + " wood " + Player.GetScalar("res_wood") + " berry " + Player.GetScalar("res_berry") + " rose " + Player.GetScalar("char_bnb_rose"));
			Click("click unlock_request_unlock_button");
			EngineHost.RunFrames(60);
			output.WriteLine(Screens() + " wood " + Player.GetScalar("res_wood") + " berry " + Player.GetScalar("res_berry") + " rose " + Player.GetScalar("char_bnb_rose") + " locked " + rose.IsCharacterLocked + " xp " + Player.GetScalar("xp"));
			host.RunUntil(() => false, 60);
			Tap(rose);
			EngineHost.RunFrames(30);
			output.WriteLine(Screens() + " outfit " + Player.GetScalar("outfit_bnb_rose_default"));
			foreach (string t in new[] { "task_bnb_rose_bake", "task_bnb_rose_sew" })
			{
				TaskItem ti = Service.Get<GameData>().GetItem<TaskItem>(t);
				output.WriteLine(t + " unlocked " + ti.IsUnlocked + " dest " + ti.IsDestinationUnlocked() + " disabled " + ti.IsDisabled + " outfits " + ti.HaveOutfits() + " visible " + ti.IsVisible);
			}
			Dump(StartHost.FindActive<Transform>("ui_character_task_2", t => true), "");
			foreach (string m in log.Messages(LogLevel.Error).Concat(log.Messages(LogLevel.Warning)).Where(m => !m.StartsWith("UnloadSprite"))) output.WriteLine("LOG " + m);
		}
	}
}
