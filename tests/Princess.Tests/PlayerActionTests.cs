using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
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
			output.WriteLine(Screens());

			Assert.Equal(StartHost.CommandResult.Done, Do("click task_entity_buy_button"));
			EngineHost.RunFrames(5);
			output.WriteLine(Screens());
			// Paying to finish collects at once (payToAdvance): the step's rewards come with the speed-up.
			Assert.Equal(24, Player.GetScalar("hard"));
			Assert.Equal(315, Player.GetScalar("soft"));
			Assert.Equal(2, Player.GetScalar("xp"));
			output.WriteLine("state after speedup " + cottage.StateMachine.CurrentState);
			Do("click close_button");
			host.RunUntil(() => StartHost.FindActive<Transform>("ui_entity_status", t => true) == null, 100);
			host.RunUntil(() => cottage.StateMachine.CurrentState == EntityState.Ready, 100);
			output.WriteLine(Screens() + " " + cottage.StateMachine.CurrentState);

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
			foreach (string m in log.Messages(LogLevel.Error).Concat(log.Messages(LogLevel.Warning)))
			{
				output.WriteLine("LOG " + m);
			}
		}

		[Fact]
		public void Explore()
		{
			StartToHome();
			Entity chunk = Find("chunk_bnb_east");
			Tap(chunk);
			EngineHost.RunFrames(10);
			output.WriteLine(Screens());
			output.WriteLine("unlock: " + host.Execute("click unlock_chunk_button"));
			EngineHost.RunFrames(10);
			output.WriteLine(Screens() + " state " + chunk.StateMachine.CurrentState + " soft " + Player.GetScalar("soft"));
			output.WriteLine("close: " + Do("click close_button"));
			EngineHost.RunFrames(10);
			new Princess.Game.UX.Screens.CheatMenuScreen().Load();
			EngineHost.RunFrames(10);
			output.WriteLine(Screens());
			output.WriteLine("lvl: " + Do("click level_up_button"));
			EngineHost.RunFrames(60);
			output.WriteLine(Screens() + " level " + Player.GetScalar("level") + " xp " + Player.GetScalar("xp"));
			foreach (Button b in EngineHost.SceneObjectsSnapshot().Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Button>()).Where(b => b != null)) output.WriteLine("button " + b.name + " under " + b.transform.parent.name);
			foreach (string m in log.Messages(LogLevel.Error).Concat(log.Messages(LogLevel.Warning)).Where(m => !m.StartsWith("UnloadSprite"))) output.WriteLine("LOG " + m);
		}
	}
}
