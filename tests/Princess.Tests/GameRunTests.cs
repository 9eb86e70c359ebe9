using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// What the tests of the running game share: each test starts on a fresh engine stand-in and services, with its own
	/// persistent data folder and a log capture, and Dispose undoes that, disposes the host and removes the temporary folders.
	/// RunAnswering types the player's answers to the start's screens as they come up; CopyOfAssets gives content to change.
	/// </summary>
	public abstract class GameRunTests : IDisposable
	{
		/// <summary>
		/// The player's answers to the start's screens (sunset, COPPA age, story), in the order they come up, then to a new
		/// player's tutorial: the hand over the cottage, the speed-up's buy that finishes its baking for a gem (the 2 xp that
		/// end the tutorial), the tutorial's end popup.
		/// </summary>
		protected static readonly string[] Answers = { "click acknowledge_button", "type age_text_field 30", "click confirm_button", "click story_unlock_button", "click hand_button", "click task_entity_buy_button", "click continue_button" };

		/// <summary>The answers to the start's screens alone.</summary>
		protected static readonly string[] StartAnswers = Answers.Take(4).ToArray();

		protected readonly string dataDir;
		protected readonly List<string> tempDirs = new List<string>();
		protected readonly LogCapture log;
		protected StartHost host;

		/// <summary>How many of the answers the last RunAnswering typed.</summary>
		protected int answered;

		protected GameRunTests(string name)
		{
			dataDir = Path.Combine(Path.GetTempPath(), "princess-" + name + "-tests-" + Guid.NewGuid().ToString("N"));
			EngineHost.Reset();
			Service.ResetAll();
			UnityEngine.Debug.Quiet = true;
			EngineHost.PersistentDataPath = dataDir;
			log = LogCapture.Start();
		}

		public virtual void Dispose()
		{
			EngineHost.Reset();
			Service.ResetAll();
			Log.Reset();
			UnityEngine.Debug.Quiet = false;
			if (host != null)
			{
				host.Dispose();
			}
			tempDirs.Add(dataDir);
			foreach (string dir in tempDirs)
			{
				try
				{
					Directory.Delete(dir, true);
				}
				catch (IOException)
				{
				}
			}
		}

		/// <summary>Runs the host's frames, typing the answers (all by default) as their screens come up, until done() or maxFrames.</summary>
		protected bool RunAnswering(Func<bool> done, int maxFrames = 3000, string[] answers = null)
		{
			answers = answers ?? Answers;
			answered = 0;
			for (int frame = 0; frame < maxFrames; frame++)
			{
				if (done())
				{
					return true;
				}
				while (answered < answers.Length && host.Execute(answers[answered]) == StartHost.CommandResult.Done)
				{
					answered++;
				}
				host.Frame();
				host.PollStartedTasks();
			}
			return done();
		}

		protected static T Screen<T>() where T : ScreenBase
		{
			return Service.Get<ScreenManager>().GetScreen<T>();
		}

		/// <summary>Whether a screen of that type is up (a closed screen is destroyed, or only hidden when it is kept).</summary>
		protected static bool Shown<T>() where T : ScreenBase
		{
			T screen = Screen<T>();
			return screen != null && screen.IsLoaded && screen.Visible;
		}

		protected static int Scalar(string uid)
		{
			return Service.Get<PlayerData>().GetScalar(uid);
		}

		/// <summary>
		/// Types a line, running frames until it can be carried out (a button shows up, a close button is wired) and its
		/// gesture has ended, then a few more.
		/// </summary>
		protected void Type(string line)
		{
			bool done = false;
			host.RunUntil(() => done = done || host.Execute(line) == StartHost.CommandResult.Done, 300);
			Assert.True(done, "could not do: " + line);
			host.RunUntil(() => !WorldInput.Busy, 600);
			EngineHost.RunFrames(3);
		}

		/// <summary>The amount of uid that the graduation rewards of the levels from fromLevel up to toLevel give.</summary>
		protected static int LevelRewards(int fromLevel, int toLevel, string uid)
		{
			int amount = 0;
			for (int level = fromLevel; level < toLevel; level++)
			{
				LevelGraduationItem graduation;
				Assert.True(Service.Get<GameData>().TryGetLevelGraduationData(level, out graduation));
				amount += graduation.Rewards.Where(r => r.EndsWith("*" + uid)).Sum(r => int.Parse(r.Split('*')[0]));
			}
			return amount;
		}

		/// <summary>Gives the player "amount*uid" the way the cheat menu does (the server applies it too), then waits for it.</summary>
		protected void Give(string reward)
		{
			int amount;
			string uid;
			GameData.ScalarOperation operation;
			GameData.ParseReward(reward, out amount, out uid, out operation);
			int before = Scalar(uid);
			Service.Get<IServerAPI>().Sync(new CheatsRewardApplyCommand(reward, Service.Get<GamePlayer>().PlayerId, response => { }));
			Assert.True(host.RunUntil(() => Scalar(uid) == before + amount, 120), "not given: " + reward);
		}

		/// <summary>Runs frames, giving the start's answers it asks for, until HomeState (of a Core other than first) is reached.</summary>
		protected void ToHome(Core first)
		{
			List<string> answers = Answers.ToList();
			// Home is checked first: a player who did the tutorial is home before the windows of the game's start come up.
			Assert.True(host.RunUntil(() =>
			{
				if (UnityEngine.Object.FindObjectOfType<Core>() != first && InHome())
				{
					return true;
				}
				answers.RemoveAll(answer => host.Execute(answer) == StartHost.CommandResult.Done);
				return false;
			}, 3000), "HomeState not reached");
			EngineHost.RunFrames(10);
		}

		/// <summary>Whether the game is home with its tutorial done and the tutorial's end popup closed.</summary>
		protected static bool InHome()
		{
			return StartHost.CurrentStateName == "HomeState" && PlayerData.IsTutorialComplete && Screen<TutorialScreen>() == null;
		}

		/// <summary>A copy of the repo's Assets in a temporary folder that Dispose removes.</summary>
		protected string CopyOfRepoAssets()
		{
			string source = StartHost.FindRepoAssets();
			string copy = Path.Combine(Path.GetTempPath(), "princess-assets-" + Guid.NewGuid().ToString("N"));
			tempDirs.Add(copy);
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(copy, Path.GetRelativePath(source, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			return copy;
		}

		/// <summary>A copy of the repo's Assets whose config names a free loopback port, changed by edit.</summary>
		protected string CopyOfAssets(Action<string> edit)
		{
			string copy = CopyOfRepoAssets();
			JsonNode config = JsonNode.Parse(File.ReadAllText(Path.Combine(copy, "Config", "config.json")));
			config["cdnRoot"] = "http://127.0.0.1:" + Princess.Server.GameServer.FreePort() + "/cdn";
			File.WriteAllText(Path.Combine(copy, "Config", "config.json"), config.ToJsonString());
			Assert.Equal(0, Program.WriteConfig(Path.Combine(copy, "Config", "config.json"), Path.Combine(copy, "Resources", "config.bytes")));
			edit(copy);
			return copy;
		}
	}
}
