// The host's part of a run (what Unity's player does around the game): content paths, the CDN replacement, the frame loop and the player's typed input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using Boomlagoon.JSON;
using Princess.Game.Config;
using Princess.Game.Controllers.GameStates;
using Princess.Persistence;
using Princess.Server;
using Princess.Utils;
using Princess.Utils.Startup;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Start
{
	/// <summary>
	/// Runs the game on the engine stand-in: sets EngineHost.AssetsPath, starts the CDN replacement at the config's
	/// cdnRoot unless something already serves it, builds the scene (StartScene) and runs frames; Execute takes the
	/// player's typed lines (<c>click NAME [N]</c>, <c>type NAME TEXT</c>, <c>press TEXT</c>, <c>enter TEXT</c>, <c>read</c>,
	/// <c>wait NAME</c>, <c>quit</c>).
	/// </summary>
	public sealed class StartHost : IDisposable
	{
		/// <summary>Simulated length of a frame.</summary>
		public const float FrameTime = 1f / 30f;

		/// <summary>What Execute did with a line.</summary>
		public enum CommandResult
		{
			/// <summary>Carried out.</summary>
			Done,
			/// <summary>Not possible yet (e.g. no active button of that name): try again after a frame.</summary>
			NotYet,
			/// <summary>Not a command.</summary>
			Invalid,
			/// <summary>quit: the run has ended.</summary>
			Quit
		}

		/// <summary>The Assets folder used (Resources/, Cdn/, Data/).</summary>
		public string AssetsPath { get; private set; }

		/// <summary>The cdnRoot of the config, or null when the config cannot be read.</summary>
		public string CdnRoot { get; private set; }

		/// <summary>The CDN replacement started by this host (null when another one already served the root).</summary>
		public CdnServer Server { get; private set; }

		/// <summary>The game-server stand-in started by this host (null when the config names no serverUrl, or another one serves it).</summary>
		public GameServer GameServer { get; private set; }

		/// <summary>The serverUrl of the config, or null when it names none.</summary>
		public string ServerUrl { get; private set; }

		/// <summary>The temporary content copy made by WithConfig, removed on Dispose.</summary>
		string contentCopy;

		/// <summary>The game time a <c>wait SECONDS</c> line waits for (-1 when none runs).</summary>
		float waitUntil = -1f;

		/// <summary>The frame of the last IMGUI press or entry (the next one waits for a later frame).</summary>
		int imguiFrame = -1;

		/// <summary>The object holding Core.</summary>
		public GameObject CoreObject { get; private set; }

		/// <summary>Sets the content folder (the repo's Assets folder by default).</summary>
		public StartHost(string assetsPath = null)
		{
			AssetsPath = Path.GetFullPath(assetsPath ?? FindRepoAssets());
			EngineHost.AssetsPath = AssetsPath;
		}

		/// <summary>The repo's Assets folder: the nearest Assets/ holding Resources/ above the working folder or the program.</summary>
		public static string FindRepoAssets()
		{
			foreach (string start in new string[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
			{
				for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
				{
					string candidate = Path.Combine(dir.FullName, "Assets");
					if (Directory.Exists(Path.Combine(candidate, "Resources")) && Directory.Exists(Path.Combine(candidate, "Cdn")))
					{
						return candidate;
					}
				}
			}
			return Path.Combine(Directory.GetCurrentDirectory(), "Assets");
		}

		/// <summary>
		/// The plain config JSON: Resources/config decrypted as the game reads it (AesCipher, key GameConfig.Salt()); null when
		/// missing or not decryptable.
		/// </summary>
		public static JSONObject ReadConfig(string assetsPath)
		{
			string dir = Path.Combine(assetsPath, "Resources");
			if (!Directory.Exists(dir))
			{
				return null;
			}
			foreach (string file in Directory.GetFiles(dir, "config*"))
			{
				string name = Path.GetFileName(file);
				if (name != "config" && !name.StartsWith("config.", StringComparison.Ordinal))
				{
					continue;
				}
				string plain = AesCipher.Decrypt(File.ReadAllText(file), GameConfig.Salt());
				if (!string.IsNullOrEmpty(plain))
				{
					return JSONObject.Parse(plain);
				}
			}
			return null;
		}

		/// <summary>Starts the CDN replacement at the config's cdnRoot unless something already answers there; false when there is no config.</summary>
		public bool EnsureCdn()
		{
			JSONObject config = ReadConfig(AssetsPath);
			JSONValue root = config == null ? null : config.GetValue("cdnRoot");
			if (root == null || root.Type != JSONValueType.String || string.IsNullOrEmpty(root.Str))
			{
				return false;
			}
			CdnRoot = root.Str;
			if (Server == null && !CdnServer.IsServing(CdnRoot))
			{
				Server = CdnServer.Start(AssetsPath, CdnRoot);
			}
			return true;
		}

		/// <summary>
		/// A host whose content is a copy of assetsPath (the repo's Assets by default) in a temporary folder, whose config resource
		/// is the shipped config with the keys of the plain JSON file configFile set (e.g. <c>Assets/Config/server.json</c>: its
		/// serverUrl), written the game's way as --write-config does. The copy is removed on Dispose.
		/// </summary>
		public static StartHost WithConfig(string configFile, string assetsPath = null)
		{
			string source = Path.GetFullPath(assetsPath ?? FindRepoAssets());
			JSONObject config = ReadConfig(source) ?? new JSONObject();
			foreach (KeyValuePair<string, JSONValue> pair in JSONObject.Parse(File.ReadAllText(configFile)))
			{
				config[pair.Key] = pair.Value;
			}
			string copy = Path.Combine(Path.GetTempPath(), "princess-start-" + Guid.NewGuid().ToString("N"));
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(copy, Path.GetRelativePath(source, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			string plain = Path.Combine(copy, "Config", "config.json");
			Directory.CreateDirectory(Path.GetDirectoryName(plain));
			File.WriteAllText(plain, config.ToString());
			if (Program.WriteConfig(plain, Path.Combine(copy, "Resources", "config.bytes")) != 0)
			{
				throw new InvalidDataException("Cannot write the config made from " + configFile);
			}
			StartHost host = new StartHost(copy);
			host.contentCopy = copy;
			return host;
		}

		/// <summary>
		/// Starts the game-server stand-in at the config's serverUrl (players kept in playersDir, in memory when null) unless
		/// something already listens there; false when the config names no serverUrl.
		/// </summary>
		public bool EnsureGameServer(string playersDir)
		{
			JSONObject config = ReadConfig(AssetsPath);
			JSONValue url = config == null ? null : config.GetValue("serverUrl");
			if (url == null || url.Type != JSONValueType.String || string.IsNullOrEmpty(url.Str))
			{
				return false;
			}
			ServerUrl = url.Str;
			if (GameServer == null)
			{
				try
				{
					GameServer = GameServer.StartFromConfigText(config.ToString(), playersDir);
				}
				catch (HttpListenerException)
				{
					// The port is taken: another stand-in (e.g. dotnet run --project stubs/Server) serves it.
				}
			}
			return true;
		}

		/// <summary>Sets the package name and builds the scene with Core or the named Core subclass (Core.Awake runs here and starts loading).</summary>
		public void Start(Type coreType)
		{
			// The device's package name is the build's bundle id (the config's bundleId).
			JSONObject config = ReadConfig(AssetsPath);
			Application.identifier = config == null ? null : config.GetString("bundleId");
			// The build's scenes: Utilities.ReloadGame loads scene 0 (this scene again), QuitGame loads "QuitGame" (ApplicationQuit).
			EngineHost.SceneNames.Clear();
			EngineHost.SceneNames.Add("Main");
			EngineHost.SceneNames.Add("QuitGame");
			EngineHost.SceneLoader = name =>
			{
				if (name == "QuitGame")
				{
					new GameObject("ApplicationQuit").AddComponent<ApplicationQuit>();
				}
				else
				{
					CoreObject = StartScene.Build(coreType);
				}
			};
			CoreObject = StartScene.Build(coreType);
		}

		/// <summary>Runs one frame.</summary>
		public void Frame()
		{
			EngineHost.Frame(FrameTime);
		}

		/// <summary>Runs frames until done() or maxFrames; returns done().</summary>
		public bool RunUntil(Func<bool> done, int maxFrames)
		{
			return EngineHost.RunUntil(done, maxFrames, FrameTime);
		}

		/// <summary>Name of the game state machine's current state (e.g. "HomeState"), or null.</summary>
		public static string CurrentStateName
		{
			get
			{
				GameStateMachine machine = Service.Get<GameStateMachine>();
				return machine == null || machine.CurrentState == null ? null : machine.CurrentState.GetType().Name;
			}
		}

		/// <summary>
		/// Carries out one typed line: <c>click NAME</c> presses the active, interactable button of that name, or switches
		/// the toggle of that name (the newest one when several; <c>click NAME N</c>: the Nth, counted in the order they were
		/// made); <c>type NAME TEXT</c> enters TEXT into the active input field of that name; <c>press TEXT</c> presses the
		/// IMGUI button, toggle or tab drawn with that text, <c>enter TEXT</c> types into the IMGUI text field; <c>read</c> logs
		/// the texts on screen; <c>wait NAME</c> is done once the game state is NAME or an active object is named NAME
		/// (<c>wait SECONDS</c>: once that much game time has passed); <c>quit</c> sends the quit messages. An exception thrown
		/// by a control's handler is logged through the engine's exception path and the run goes on, as in Unity.
		/// </summary>
		public CommandResult Execute(string line)
		{
			string text = (line ?? string.Empty).Trim();
			if (text.Length == 0 || text.StartsWith("#"))
			{
				return CommandResult.Done;
			}
			string[] parts = text.Split(new char[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
			string verb = parts[0].ToLowerInvariant();
			if (verb == "quit" || verb == "exit")
			{
				EngineHost.Quit();
				return CommandResult.Quit;
			}
			if (verb == "read")
			{
				UnityEngine.Debug.Log(Read());
				return CommandResult.Done;
			}
			CommandResult world = WorldInput.Execute(verb, text);
			if (world != CommandResult.Invalid)
			{
				return world;
			}
			if (parts.Length < 2)
			{
				return CommandResult.Invalid;
			}
			switch (verb)
			{
				case "click":
				{
					int number = 0;
					if (parts.Length > 2 && (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1))
					{
						return CommandResult.Invalid;
					}
					List<Selectable> controls = AllActive<Selectable>(parts[1], Clickable);
					Selectable control = controls.Count == 0 || number > controls.Count ? null : controls[number == 0 ? controls.Count - 1 : number - 1];
					Button button = control as Button;
					return control == null ? CommandResult.NotYet : Use(() => button != null ? button.Click() : ((Toggle)control).Click());
				}
				case "type":
				{
					InputField field = FindActive<InputField>(parts[1], f => f.IsInteractable() && !f.readOnly);
					return field == null ? CommandResult.NotYet : Use(() => field.EnterText(parts.Length > 2 ? parts[2] : string.Empty));
				}
				case "press":
				case "enter":
				{
					// One IMGUI press or entry a frame: the stand-in's GUI keeps one of each until a control takes it.
					string label = text.Substring(parts[0].Length).Trim();
					if (Time.frameCount <= imguiFrame || (verb == "press" ? !GUI.Drawn.Contains(label) : GUI.Drawn.Count == 0))
					{
						return CommandResult.NotYet;
					}
					imguiFrame = Time.frameCount;
					if (verb == "press")
					{
						GUI.Press(label);
					}
					else
					{
						GUI.Type(label);
					}
					return CommandResult.Done;
				}
				case "wait":
				{
					float seconds;
					if (float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
					{
						waitUntil = waitUntil < 0f ? Time.time + seconds : waitUntil;
						if (Time.time < waitUntil)
						{
							return CommandResult.NotYet;
						}
						waitUntil = -1f;
						return CommandResult.Done;
					}
					bool reached = CurrentStateName == parts[1] || FindActive<Transform>(parts[1], t => true) != null;
					return reached ? CommandResult.Done : CommandResult.NotYet;
				}
				default:
					return CommandResult.Invalid;
			}
		}

		/// <summary>The newest active, enabled component T on an object named name that passes the check, or null.</summary>
		public static T FindActive<T>(string name, Func<T, bool> check) where T : Component
		{
			List<T> all = AllActive<T>(name, check);
			return all.Count == 0 ? null : all[all.Count - 1];
		}

		/// <summary>The active, enabled components T on objects named name (every name when null) that pass the check, oldest first.</summary>
		public static List<T> AllActive<T>(string name, Func<T, bool> check) where T : Component
		{
			List<T> found = new List<T>();
			foreach (GameObject go in EngineHost.SceneObjectsSnapshot())
			{
				if ((name != null && go.name != name) || !go.activeInHierarchy)
				{
					continue;
				}
				T component = go.GetComponent<T>();
				Behaviour behaviour = component as Behaviour;
				if (component != null && (behaviour == null || behaviour.enabled) && check(component))
				{
					found.Add(component);
				}
			}
			return found;
		}

		/// <summary>Whether <c>click</c> takes the control: an interactable button or toggle.</summary>
		public static bool Clickable(Selectable control)
		{
			return (control is Button || control is Toggle) && control.IsInteractable();
		}

		/// <summary>
		/// Runs a control's handlers as Unity's event system does: an exception they throw is logged through the engine's
		/// exception path (EngineHost.ReportException) and the run goes on.
		/// </summary>
		static CommandResult Use(Func<bool> handle)
		{
			try
			{
				return handle() ? CommandResult.Done : CommandResult.NotYet;
			}
			catch (Exception e)
			{
				EngineHost.ReportException(e);
				return CommandResult.Done;
			}
		}

		/// <summary>
		/// The texts of the active Text elements in the order their objects were made (so a tile's texts follow its
		/// button), each as "name: text", with each button or toggle that shares its name with others as
		/// "(click NAME N)" where it stands.
		/// </summary>
		public static string Read()
		{
			StringBuilder lines = new StringBuilder("[screen] texts on screen:");
			Dictionary<string, int> counts = new Dictionary<string, int>();
			foreach (Selectable control in AllActive<Selectable>(null, Clickable))
			{
				counts[control.name] = counts.ContainsKey(control.name) ? counts[control.name] + 1 : 1;
			}
			Dictionary<string, int> numbers = new Dictionary<string, int>();
			foreach (GameObject go in EngineHost.SceneObjectsSnapshot())
			{
				if (!go.activeInHierarchy)
				{
					continue;
				}
				Text label = go.GetComponent<Text>();
				if (label != null && label.enabled && !string.IsNullOrEmpty(label.text))
				{
					lines.Append("\n[screen]   ").Append(go.name).Append(": ").Append(label.text.Replace("\n", "\\n"));
				}
				Selectable control = go.GetComponent<Selectable>();
				if (control != null && control.enabled && Clickable(control) && counts[go.name] > 1)
				{
					numbers[go.name] = numbers.ContainsKey(go.name) ? numbers[go.name] + 1 : 1;
					lines.Append("\n[screen]   (click ").Append(go.name).Append(' ').Append(numbers[go.name]).Append(')');
				}
			}
			return lines.ToString();
		}

		#region Startup task watch

		object watchedController;
		int watchedStarted;
		readonly List<string> startedTasks = new List<string>();

		/// <summary>The startup tasks started so far, in order, across the states' task controllers ("State: Task" entries).</summary>
		public IList<string> StartedTasks
		{
			get { return startedTasks; }
		}

		/// <summary>
		/// Observes the current state's startup task controller (its private queue, read by reflection: the game does not log
		/// task names) and returns the names of the tasks that left the queue since the last call. Call once a frame: the
		/// controller starts at most one task per poll.
		/// </summary>
		public List<string> PollStartedTasks()
		{
			List<string> result = new List<string>();
			GameStateMachine machine = Service.Get<GameStateMachine>();
			object state = machine == null ? null : machine.CurrentState;
			object controller = state == null ? null : FindField(state, typeof(StartupTaskController));
			if (controller == null)
			{
				return result;
			}
			if (!ReferenceEquals(controller, watchedController))
			{
				watchedController = controller;
				watchedStarted = 0;
			}
			LinkedList<StartupTask> queue = FindField(controller, typeof(LinkedList<StartupTask>)) as LinkedList<StartupTask>;
			if (queue == null)
			{
				return result;
			}
			List<StartupTask> all = queueSnapshots.ContainsKey(controller) ? queueSnapshots[controller] : null;
			if (all == null)
			{
				all = new List<StartupTask>(queue);
				StartupTask current = FindField(controller, typeof(StartupTask)) as StartupTask;
				if (current != null)
				{
					all.Insert(0, current);
				}
				queueSnapshots[controller] = all;
			}
			int started = all.Count - queue.Count;
			for (int i = watchedStarted; i < started && i < all.Count; i++)
			{
				string name = state.GetType().Name + ": " + all[i].GetType().Name;
				startedTasks.Add(name);
				result.Add(name);
			}
			watchedStarted = Math.Max(watchedStarted, started);
			return result;
		}

		readonly Dictionary<object, List<StartupTask>> queueSnapshots = new Dictionary<object, List<StartupTask>>();

		static object FindField(object target, Type fieldType)
		{
			for (Type t = target.GetType(); t != null; t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
				{
					if (fieldType.IsAssignableFrom(f.FieldType))
					{
						return f.GetValue(target);
					}
				}
			}
			return null;
		}

		#endregion

		/// <summary>Stops the CDN replacement and the game-server stand-in this host started; removes WithConfig's content copy.</summary>
		public void Dispose()
		{
			EngineHost.SceneLoader = null;
			if (GameServer != null)
			{
				GameServer.Dispose();
				GameServer = null;
			}
			if (Server != null)
			{
				Server.Dispose();
				Server = null;
			}
			if (contentCopy != null && Directory.Exists(contentCopy))
			{
				Directory.Delete(contentCopy, true);
			}
		}
	}
}
