// The start program: opens the game's scene on the engine stand-in and runs it, printing the log and taking the player's typed input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Boomlagoon.JSON;
using Princess.Game.Config;
using Princess.Game.Controllers.GameStates;
using Princess.Plugin;
using Princess.Utils;
using Princess.Utils.Startup.Tasks;
using Princess.Utils.Json;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Start
{
	/// <summary>
	/// <c>dotnet run --project examples/Start -- [CoreClass] [--fast] [--data DIR] [--fresh] [--assets DIR] [--config JSON]
	/// [--no-game-server] [--min-client-version V] [--no-request-wait]</c>, then typed lines:
	/// <c>click NAME [N]</c>, <c>type NAME TEXT</c>, <c>press TEXT</c>, <c>enter TEXT</c>, <c>read</c>, <c>wait NAME</c>, <c>quit</c>. A line that cannot be carried out yet
	/// (its button is not shown yet) waits until it can, so answers may be typed or piped ahead.
	/// <c>--write-config JSON [OUT]</c> encrypts a plain config file into Assets/Resources/config.bytes (or OUT) with the
	/// game's own JsonUtils.SaveToFileSystemEncrypted and key GameConfig.Salt().
	/// <c>--config JSON</c> runs with the shipped config plus the keys of that plain file (e.g. Assets/Config/server.json names a
	/// serverUrl); when the config names a serverUrl the game-server stand-in is started there (players in DIR/GameServer), unless
	/// <c>--no-game-server</c>; <c>--min-client-version V</c> makes it answer 1009 to the game (client 1.9.3) when V is newer.
	/// <c>--no-request-wait</c>: frames do not wait for running web requests (EngineHost.RequestWaitMilliseconds 0).
	/// </summary>
	public static class Program
	{
		/// <summary>Entry point.</summary>
		public static int Main(string[] args)
		{
			string coreName = null;
			string dataDir = null;
			string assetsDir = null;
			bool fast = false;
			bool fresh = false;
			string configFile = null;
			bool gameServer = true;
			string minClientVersion = null;
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--write-config":
						if (i + 1 >= args.Length)
						{
							return Usage();
						}
						return WriteConfig(args[i + 1], i + 2 < args.Length ? args[i + 2] : null);
					case "--fast":
						fast = true;
						break;
					case "--fresh":
						fresh = true;
						break;
					case "--assets":
						if (++i >= args.Length)
						{
							return Usage();
						}
						assetsDir = args[i];
						break;
					case "--config":
						if (++i >= args.Length)
						{
							return Usage();
						}
						configFile = args[i];
						break;
					case "--no-game-server":
						gameServer = false;
						break;
					case "--no-request-wait":
						EngineHost.RequestWaitMilliseconds = 0;
						break;
					case "--min-client-version":
						if (++i >= args.Length)
						{
							return Usage();
						}
						minClientVersion = args[i];
						break;
					case "--data":
						if (++i >= args.Length)
						{
							return Usage();
						}
						dataDir = args[i];
						break;
					default:
						if (args[i].StartsWith("-") || coreName != null)
						{
							return Usage();
						}
						coreName = args[i];
						break;
				}
			}
			Type coreType = StartScene.FindCoreType(coreName);
			if (coreType == null)
			{
				Console.Error.WriteLine("No Core class named " + coreName);
				return 2;
			}

			dataDir = Path.GetFullPath(dataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Princess", "Start"));
			if (fresh && Directory.Exists(dataDir))
			{
				Directory.Delete(dataDir, true);
			}
			EngineHost.PersistentDataPath = dataDir;

			using (StartHost host = configFile == null ? new StartHost(assetsDir) : StartHost.WithConfig(configFile, assetsDir))
			{
				Say("assets " + host.AssetsPath + ", player data " + dataDir);
				if (!host.EnsureCdn())
				{
					Say("no readable config in " + Path.Combine(host.AssetsPath, "Resources") + ": no CDN replacement started");
				}
				else
				{
					Say("CDN replacement at " + host.CdnRoot + (host.Server != null ? " (started)" : " (already running)"));
				}
				if (gameServer && host.EnsureGameServer(Path.Combine(dataDir, "GameServer")))
				{
					Say("game-server stand-in at " + host.ServerUrl + (host.GameServer != null ? " (started, players in " + Path.Combine(dataDir, "GameServer") + ")" : " (already running)"));
					if (host.GameServer != null)
					{
						host.GameServer.MinClientVersion = minClientVersion;
						host.GameServer.Logged = line => Say("game server: " + line);
					}
				}
				return Run(host, coreType, fast);
			}
		}

		static int Run(StartHost host, Type coreType, bool fast)
		{
			ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
			Thread reader = new Thread(() =>
			{
				string line;
				while ((line = Console.In.ReadLine()) != null)
				{
					typed.Enqueue(line);
				}
			});
			reader.IsBackground = true;
			reader.Start();

			// Task names are printed before the log lines the task writes (the controller dequeues a task before starting it).
			UnityEngine.Debug.Writer = new TaskLogWriter(host, Console.Out);
			Say("opening the scene with " + coreType.Name);
			host.Start(coreType);
			string state = null;
			string choices = null;
			string panel = string.Empty;
			TestState reportedTest = null;
			string waitingLine = null;
			Stopwatch clock = Stopwatch.StartNew();
			long frame = 0;
			while (true)
			{
				string line;
				while (typed.TryPeek(out line))
				{
					StartHost.CommandResult result = host.Execute(line);
					if (result == StartHost.CommandResult.NotYet)
					{
						if (waitingLine != line)
						{
							waitingLine = line;
							Say("waiting to do: " + line.Trim());
						}
						break;
					}
					typed.TryDequeue(out line);
					waitingLine = null;
					if (result == StartHost.CommandResult.Invalid)
					{
						Say("not a command: " + line.Trim() + " (click NAME [N] | type NAME TEXT | press TEXT | enter TEXT | read | wait NAME | tap X Y | drag X1 Y1 X2 Y2 | hold X Y S | zoom F | back | pause S | native MSG | look | quit)");
					}
					else if (result == StartHost.CommandResult.Quit)
					{
						Say("quit at " + StartHost.CurrentStateName);
						return 0;
					}
					else if (line.Trim().Length > 0)
					{
						Say("did: " + line.Trim());
					}
				}

				// GUI.Drawn keeps the texts of the last frame that drew any: emptied first, it tells what this frame draws.
				GUI.Drawn.Clear();
				host.Frame();
				frame++;
				SayTasks(host);
				if (EngineHost.QuitRequested)
				{
					Say("the game quit (Application.Quit) in " + StartHost.CurrentStateName);
					return 1;
				}
				string now = StartHost.CurrentStateName;
				if (now != state)
				{
					state = now;
					Say("state " + state);
				}
				string nowPanel = string.Join(" | ", GUI.Drawn);
				if (nowPanel != panel)
				{
					panel = nowPanel;
					Say(panel.Length > 0 ? "panel: " + panel : "panel closed");
				}
				GameStateMachine machine = Service.Get<GameStateMachine>();
				TestState test = machine == null ? null : machine.CurrentState as TestState;
				if (test != null && test.TestsDone && test != reportedTest)
				{
					reportedTest = test;
					Say("tests done in " + test.GetType().Name + ": " + failedChecks + " failed checks");
				}
				string nowChoices = Choices();
				if (nowChoices != choices)
				{
					choices = nowChoices;
					if (choices.Length > 0)
					{
						Say("you can: " + choices);
					}
				}
				if (!fast)
				{
					long due = (long)(frame * StartHost.FrameTime * 1000);
					long wait = due - clock.ElapsedMilliseconds;
					if (wait > 0)
					{
						Thread.Sleep((int)wait);
					}
				}
			}
		}

		/// <summary>The active buttons, toggles and input fields, as the commands that use them (<c>click NAME 1-K</c> for K of a name).</summary>
		static string Choices()
		{
			List<string> list = new List<string>();
			foreach (GameObject go in EngineHost.SceneObjectsSnapshot())
			{
				if (!go.activeInHierarchy)
				{
					continue;
				}
				if (!list.Exists(choice => choice == "click " + go.name || choice.StartsWith("click " + go.name + " 1-", StringComparison.Ordinal)))
				{
					int count = StartHost.AllActive<Selectable>(go.name, StartHost.Clickable).Count;
					if (count > 0)
					{
						list.Add("click " + go.name + (count > 1 ? " 1-" + count : string.Empty));
					}
				}
				InputField field = go.GetComponent<InputField>();
				if (field != null && field.enabled && field.IsInteractable() && !list.Contains("type " + go.name + " TEXT"))
				{
					list.Add("type " + go.name + " TEXT");
				}
			}
			return string.Join(" | ", list);
		}

		/// <summary>Encrypts a plain config JSON file the way the game reads it; returns the exit code.</summary>
		public static int WriteConfig(string jsonFile, string outFile)
		{
			string assets = StartHost.FindRepoAssets();
			string target = Path.GetFullPath(outFile ?? Path.Combine(assets, "Resources", "config.bytes"));
			JSONObject json = JSONObject.Parse(File.ReadAllText(jsonFile));
			if (json == null)
			{
				Console.Error.WriteLine(jsonFile + " is not a JSON object");
				return 1;
			}
			// The plugin sections are read by the config creators the game's start registers (BootstrapStartupTask.RegisterPlugins).
			Service.Set(new PluginManager());
			GameConfig config = Service.Set(new GameConfig());
			BootstrapStartupTask.RegisterPlugins();
			config.FromJson(json);
			// SaveToFileSystemEncrypted makes the file's folder relative to the working folder, so it is given a relative path.
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			string relative = Path.GetRelativePath(Directory.GetCurrentDirectory(), target);
			string plain = JsonUtils.SaveToFileSystemEncrypted(relative, config, GameConfig.Salt());
			Say("wrote " + target + " from " + jsonFile + ":");
			Console.WriteLine(plain);
			return 0;
		}

		/// <summary>The integration-test checks that failed so far (their "Assert.… failed" errors in the log).</summary>
		static int failedChecks;

		static int Usage()
		{
			Console.Error.WriteLine("usage: Princess.Start [CoreClass] [--fast] [--data DIR] [--fresh] [--assets DIR] [--config JSON] [--no-game-server] [--min-client-version V] [--no-request-wait]");
			Console.Error.WriteLine("       Princess.Start --write-config CONFIG.json [OUT]");
			return 2;
		}

		static void Say(string text)
		{
			Console.WriteLine("[start] " + text);
		}

		static void SayTasks(StartHost host)
		{
			foreach (string task in host.PollStartedTasks())
			{
				Say("task " + task);
			}
		}

		/// <summary>Writes the engine's log lines, first printing the startup tasks that began since the last line.</summary>
		sealed class TaskLogWriter : TextWriter
		{
			readonly StartHost host;
			readonly TextWriter inner;

			public TaskLogWriter(StartHost host, TextWriter inner)
			{
				this.host = host;
				this.inner = inner;
			}

			public override System.Text.Encoding Encoding
			{
				get { return inner.Encoding; }
			}

			public override void Write(char value)
			{
				inner.Write(value);
			}

			public override void WriteLine(string value)
			{
				SayTasks(host);
				if (value != null && value.Contains("ERROR: Assert.") && value.Contains(" failed: "))
				{
					failedChecks++;
				}
				inner.WriteLine(value);
			}
		}
	}
}
