// The engine stand-in's own frame loop and object registry (not a Unity API): messages, coroutines, deferred destroys, scene loads, reset between tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Drives the stand-in engine: the host (start program or test) calls Frame to run one frame.
	/// </summary>
	public static class EngineHost
	{
		static readonly List<GameObject> sceneObjects = new List<GameObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<PendingDestroy> pendingDestroys = new List<PendingDestroy>();
		static readonly Dictionary<string, MethodInfo> methodCache = new Dictionary<string, MethodInfo>();
		static readonly object NextFrame = new object();
		static int assetScopeDepth;
		static string assetsPath;
		static string persistentDataPath;
		static string pendingScene;
		static bool inFrame;

		/// <summary>Exceptions thrown by game code inside messages and coroutines (they are logged and the frame goes on, as in Unity).</summary>
		public static readonly List<Exception> Exceptions = new List<Exception>();

		/// <summary>When true, exceptions from messages and coroutines are rethrown to the host instead of only being logged.</summary>
		public static bool RethrowExceptions { get; set; }

		/// <summary>Set by Application.Quit.</summary>
		public static bool QuitRequested { get; private set; }

		/// <summary>Called by SceneManager.LoadScene with the scene name, after the old scene's objects are destroyed, so the host can create the new scene's objects.</summary>
		public static Action<string> SceneLoader { get; set; }

		/// <summary>Scene names in build order, for SceneManager.LoadScene(int).</summary>
		public static readonly List<string> SceneNames = new List<string>();

		/// <summary>Name of the scene loaded last.</summary>
		public static string ActiveSceneName { get; set; } = "Main";

		/// <summary>Raised by Reset so other stand-in parts (caches, loaders) can clear their state.</summary>
		public static event Action Resetting;

		/// <summary>
		/// Before each frame, the frame loop waits (real time, at most this many milliseconds) for the web requests
		/// (WWW over http) started earlier to finish, so a request completes by the next frame as on a fast network and
		/// runs do not depend on the machine's speed. 0 turns the wait off. Default 5000.
		/// </summary>
		public static int RequestWaitMilliseconds { get; set; } = 5000;

		/// <summary>Raised at the end of each frame, after deferred destroys (stand-in parts that finish work per frame may hook it).</summary>
		public static event Action FrameEnded;

		#region Paths

		/// <summary>The folder that holds Resources/ (an "Assets" folder). Default: found by walking up from the working and base directories.</summary>
		public static string AssetsPath
		{
			get
			{
				if (assetsPath == null)
				{
					assetsPath = FindAssetsFolder(Directory.GetCurrentDirectory()) ?? FindAssetsFolder(AppContext.BaseDirectory) ?? Path.Combine(Directory.GetCurrentDirectory(), "Assets");
				}
				return assetsPath;
			}
			set { assetsPath = value; }
		}

		static string FindAssetsFolder(string start)
		{
			if (string.IsNullOrEmpty(start))
			{
				return null;
			}
			DirectoryInfo dir = new DirectoryInfo(start);
			while (dir != null)
			{
				string candidate = Path.Combine(dir.FullName, "Assets");
				if (Directory.Exists(Path.Combine(candidate, "Resources")))
				{
					return candidate;
				}
				dir = dir.Parent;
			}
			return null;
		}

		/// <summary>Folder for Application.persistentDataPath. Default: a new folder under the temp path for this process.</summary>
		public static string PersistentDataPath
		{
			get
			{
				if (persistentDataPath == null)
				{
					persistentDataPath = Path.Combine(Path.GetTempPath(), "unity-standin-" + System.Diagnostics.Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
					Directory.CreateDirectory(persistentDataPath);
				}
				return persistentDataPath;
			}
			set
			{
				persistentDataPath = value;
				if (value != null)
				{
					Directory.CreateDirectory(value);
				}
				PlayerPrefs.ResetCache();
			}
		}

		#endregion

		#region Frame loop

		/// <summary>Runs one frame: loads a scene asked for between frames, advances Time, delivers Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, end-of-frame coroutines, then deferred destroys and scene loads.</summary>
		public static void Frame(float deltaTime = 1f / 30f)
		{
			if (inFrame)
			{
				throw new InvalidOperationException("EngineHost.Frame called from inside a frame");
			}
			if (RequestWaitMilliseconds > 0)
			{
				WWW.WaitForPending(RequestWaitMilliseconds);
			}
			inFrame = true;
			try
			{
				// A scene load asked for between frames (e.g. from OnApplicationPause) replaces the scene before this frame's updates, as in Unity.
				LoadPendingScene();
				Time.Advance(deltaTime);
				Input.BeginFrame();
				RunStarts();
				foreach (MonoBehaviour mb in behaviours.ToArray())
				{
					if (mb.started && mb.isActiveAndEnabled)
					{
						Send(mb, "FixedUpdate");
					}
				}
				foreach (MonoBehaviour mb in behaviours.ToArray())
				{
					if (mb.started && mb.isActiveAndEnabled)
					{
						Send(mb, "Update");
					}
				}
				StepCoroutines(false);
				RunStarts();
				foreach (MonoBehaviour mb in behaviours.ToArray())
				{
					if (mb.started && mb.isActiveAndEnabled)
					{
						Send(mb, "LateUpdate");
					}
				}
				foreach (MonoBehaviour mb in behaviours.ToArray())
				{
					if (mb.isActiveAndEnabled)
					{
						Send(mb, "OnGUI");
					}
				}
				StepCoroutines(true);
				ProcessDestroys();
				LoadPendingScene();
				Input.EndFrame();
				Action ended = FrameEnded;
				if (ended != null)
				{
					ended();
				}
			}
			finally
			{
				inFrame = false;
			}
		}

		/// <summary>Runs n frames.</summary>
		public static void RunFrames(int n, float deltaTime = 1f / 30f)
		{
			for (int i = 0; i < n; i++)
			{
				Frame(deltaTime);
			}
		}

		/// <summary>Runs frames until done() is true (checked before each frame) or maxFrames have run; returns done().</summary>
		public static bool RunUntil(Func<bool> done, int maxFrames, float deltaTime = 1f / 30f)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (done())
				{
					return true;
				}
				Frame(deltaTime);
			}
			return done();
		}

		static void RunStarts()
		{
			bool any = true;
			while (any)
			{
				any = false;
				foreach (MonoBehaviour mb in behaviours.ToArray())
				{
					if (!mb.started && mb.awoken && mb.isActiveAndEnabled)
					{
						mb.started = true;
						any = true;
						Send(mb, "Start");
					}
				}
			}
		}

		/// <summary>Sends OnApplicationPause(paused) to every active behaviour.</summary>
		public static void Pause(bool paused)
		{
			Broadcast("OnApplicationPause", paused);
		}

		/// <summary>Sends OnApplicationQuit to every active behaviour, saves PlayerPrefs and sets QuitRequested.</summary>
		public static void Quit()
		{
			if (QuitRequested)
			{
				return;
			}
			QuitRequested = true;
			Broadcast("OnApplicationQuit", NoArgument);
			PlayerPrefs.Save();
		}

		static void Broadcast(string message, object arg)
		{
			foreach (MonoBehaviour mb in behaviours.ToArray())
			{
				if (mb.isActiveAndEnabled)
				{
					InvokeWithArgument(mb, message, arg);
				}
			}
		}

		/// <summary>Destroys every object and clears coroutines, Time, PlayerPrefs cache and Input (between tests).</summary>
		public static void Reset()
		{
			foreach (GameObject go in sceneObjects.ToArray())
			{
				if (!go.destroyed && go.transform.parent == null)
				{
					try
					{
						DestroyNow(go);
					}
					catch (Exception e)
					{
						Exceptions.Add(e);
					}
				}
			}
			sceneObjects.Clear();
			behaviours.Clear();
			foreach (Coroutine c in coroutines)
			{
				c.finished = true;
			}
			coroutines.Clear();
			pendingDestroys.Clear();
			pendingScene = null;
			QuitRequested = false;
			Exceptions.Clear();
			Time.ResetTime();
			PlayerPrefs.ResetCache();
			Input.ResetInput();
			Screen.ResetScreen();
			Application.ResetApplication();
			Action r = Resetting;
			if (r != null)
			{
				r();
			}
		}

		#endregion

		#region Registry

		/// <summary>True while inside AssetScope: new GameObjects are assets (prefabs), out of the scene, getting no messages.</summary>
		public static bool CreatingAssets
		{
			get { return assetScopeDepth > 0; }
			set { assetScopeDepth = value ? Math.Max(assetScopeDepth, 1) : 0; }
		}

		sealed class ScopeEnd : IDisposable
		{
			bool disposed;

			public void Dispose()
			{
				// CreatingAssets = false inside a scope sets the depth to 0; the end of the scope must not take it below 0,
				// or the next scope would not make assets.
				if (!disposed)
				{
					disposed = true;
					assetScopeDepth = Math.Max(0, assetScopeDepth - 1);
				}
			}
		}

		/// <summary>Live scene GameObjects, in creation order.</summary>
		public static GameObject[] SceneObjectsSnapshot()
		{
			sceneObjects.RemoveAll(g => g.destroyed);
			return sceneObjects.ToArray();
		}

		internal static void RegisterGameObject(GameObject go)
		{
			if (!go.isAsset)
			{
				sceneObjects.Add(go);
			}
		}

		internal static void OnComponentAdded(Component c)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb == null || c.owner.isAsset)
			{
				return;
			}
			behaviours.Add(mb);
			if (c.owner.activeInHierarchy)
			{
				Activate(mb);
			}
		}

		/// <summary>Registers a component created by cloning and sends nothing (messages follow for the whole tree).</summary>
		internal static void RegisterClonedBehaviour(MonoBehaviour mb)
		{
			if (!mb.owner.isAsset)
			{
				behaviours.Add(mb);
			}
		}

		/// <summary>Sends Awake (first time) and OnEnable (when enabled) to a behaviour on an active object.</summary>
		internal static void Activate(MonoBehaviour mb)
		{
			if (mb.destroyed || mb.owner.isAsset)
			{
				return;
			}
			if (!mb.awoken)
			{
				mb.awoken = true;
				Send(mb, "Awake");
			}
			if (mb.enabled && !mb.enabledMessageSent && !mb.destroyed && mb.owner.activeInHierarchy)
			{
				mb.enabledMessageSent = true;
				Send(mb, "OnEnable");
			}
		}

		static void Deactivate(MonoBehaviour mb)
		{
			if (mb.enabledMessageSent)
			{
				mb.enabledMessageSent = false;
				Send(mb, "OnDisable");
			}
		}

		internal static void OnHierarchyActiveChanged(GameObject go, bool active)
		{
			if (go.isAsset)
			{
				return;
			}
			List<GameObject> affected = new List<GameObject>();
			CollectAffected(go, affected);
			foreach (GameObject g in affected)
			{
				foreach (Component c in g.components.ToArray())
				{
					MonoBehaviour mb = c as MonoBehaviour;
					if (mb == null || mb.destroyed)
					{
						continue;
					}
					if (active)
					{
						if (g.activeInHierarchy)
						{
							Activate(mb);
						}
					}
					else
					{
						Deactivate(mb);
						StopCoroutinesOf(mb);
					}
				}
			}
		}

		static void CollectAffected(GameObject go, List<GameObject> list)
		{
			list.Add(go);
			foreach (Transform child in go.transform.children.ToArray())
			{
				if (child.owner.activeSelfFlag)
				{
					CollectAffected(child.owner, list);
				}
			}
		}

		internal static void OnBehaviourEnabledChanged(Behaviour b, bool enabled)
		{
			MonoBehaviour mb = b as MonoBehaviour;
			if (mb == null || mb.owner.isAsset || !mb.owner.activeInHierarchy)
			{
				return;
			}
			if (enabled)
			{
				Activate(mb);
			}
			else
			{
				Deactivate(mb);
			}
		}

		#endregion

		#region Destroy

		struct PendingDestroy
		{
			public Object target;
			public float due;
		}

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			pendingDestroys.Add(new PendingDestroy { target = obj, due = Time.time + Math.Max(0f, delay) });
		}

		static void ProcessDestroys()
		{
			float now = Time.time;
			List<PendingDestroy> due = new List<PendingDestroy>();
			for (int i = pendingDestroys.Count - 1; i >= 0; i--)
			{
				if (pendingDestroys[i].due <= now)
				{
					due.Insert(0, pendingDestroys[i]);
					pendingDestroys.RemoveAt(i);
				}
			}
			foreach (PendingDestroy d in due)
			{
				if (!d.target.destroyed)
				{
					DestroyNow(d.target);
				}
			}
		}

		internal static void DestroyNow(Object obj)
		{
			GameObject go = obj as GameObject;
			if (go != null)
			{
				DestroyGameObject(go);
				return;
			}
			Component c = obj as Component;
			if (c != null)
			{
				if (c is Transform)
				{
					if (c.owner != null && c.owner.transform == c)
					{
						Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
						return;
					}
					c.MarkDestroyed();
					return;
				}
				DestroyComponent(c);
				if (c.owner != null)
				{
					c.owner.components.Remove(c);
				}
				return;
			}
			obj.MarkDestroyed();
		}

		static void DestroyGameObject(GameObject go)
		{
			if (go.destroyed)
			{
				return;
			}
			List<GameObject> tree = new List<GameObject>();
			CollectTree(go, tree);
			foreach (GameObject g in tree)
			{
				foreach (Component c in g.components.ToArray())
				{
					MonoBehaviour mb = c as MonoBehaviour;
					if (mb != null && !mb.destroyed)
					{
						Deactivate(mb);
					}
				}
			}
			// As in Unity, every OnDestroy of the tree runs while all its objects and components are still there;
			// only then is everything marked destroyed.
			foreach (GameObject g in tree)
			{
				foreach (Component c in g.components.ToArray())
				{
					MonoBehaviour mb = c as MonoBehaviour;
					if (mb != null)
					{
						ReleaseBehaviour(mb);
					}
				}
			}
			foreach (GameObject g in tree)
			{
				foreach (Component c in g.components.ToArray())
				{
					DestroyComponent(c);
				}
				g.MarkDestroyed();
			}
			Transform parent = go.transform.parentTransform;
			if (parent != null)
			{
				parent.children.Remove(go.transform);
			}
			sceneObjects.RemoveAll(g => g.destroyed);
		}

		static void CollectTree(GameObject go, List<GameObject> list)
		{
			list.Add(go);
			foreach (Transform child in go.transform.children.ToArray())
			{
				CollectTree(child.owner, list);
			}
		}

		static void DestroyComponent(Component c)
		{
			if (c.destroyed)
			{
				return;
			}
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb != null)
			{
				ReleaseBehaviour(mb);
			}
			c.MarkDestroyed();
		}

		/// <summary>Disables a behaviour, stops its coroutines and sends OnDestroy, once.</summary>
		static void ReleaseBehaviour(MonoBehaviour mb)
		{
			if (mb.destroyed)
			{
				return;
			}
			Deactivate(mb);
			StopCoroutinesOf(mb);
			if (behaviours.Remove(mb) && mb.awoken)
			{
				Send(mb, "OnDestroy");
			}
		}

		#endregion

		#region Scenes

		/// <summary>Asks for a scene load; it happens at the end of the current frame (or at the start of the next one when called outside a frame).</summary>
		internal static void RequestSceneLoad(string name)
		{
			pendingScene = name;
		}

		static void LoadPendingScene()
		{
			if (pendingScene != null)
			{
				string scene = pendingScene;
				pendingScene = null;
				DoLoadScene(scene);
			}
		}

		static void DoLoadScene(string name)
		{
			foreach (GameObject go in SceneObjectsSnapshot())
			{
				if (!go.destroyed && go.transform.parent == null && !go.dontDestroyOnLoad)
				{
					DestroyNow(go);
				}
			}
			ActiveSceneName = name;
			Action<string> loader = SceneLoader;
			if (loader != null)
			{
				loader(name);
			}
			Broadcast("OnLevelWasLoaded", Math.Max(0, SceneNames.IndexOf(name)));
		}

		#endregion

		#region Messages

		/// <summary>Calls a message method (any access level, no arguments) if the behaviour has it; returns true when found.</summary>
		internal static bool Send(MonoBehaviour mb, string message)
		{
			return InvokeWithArgument(mb, message, NoArgument);
		}

		/// <summary>Marks a call without an argument (zero-parameter methods are preferred).</summary>
		internal static readonly object NoArgument = new object();

		/// <summary>Calls a method by name with zero or one argument; exceptions are logged. Returns true when a method was found.</summary>
		internal static bool InvokeWithArgument(MonoBehaviour mb, string methodName, object arg)
		{
			MethodInfo m = FindMethod(mb.GetType(), methodName, arg);
			if (m == null)
			{
				return false;
			}
			object[] args = m.GetParameters().Length == 0 ? null : new object[] { arg == NoArgument ? null : arg };
			try
			{
				object result = m.Invoke(mb, args);
				IEnumerator routine = result as IEnumerator;
				if (routine != null && !mb.destroyed && mb.owner != null && mb.owner.activeInHierarchy)
				{
					StartCoroutine(mb, routine, null);
				}
			}
			catch (TargetInvocationException e)
			{
				ReportException(e.InnerException ?? e);
			}
			return true;
		}

		static MethodInfo FindMethod(Type type, string name, object arg)
		{
			bool noArg = arg == NoArgument;
			string key = type.AssemblyQualifiedName + "|" + name + "|" + (noArg ? "-" : arg == null ? "" : arg.GetType().AssemblyQualifiedName);
			MethodInfo found;
			if (methodCache.TryGetValue(key, out found))
			{
				return found;
			}
			found = null;
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
			{
				MethodInfo zero = null;
				MethodInfo one = null;
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name != name || m.IsGenericMethodDefinition)
					{
						continue;
					}
					ParameterInfo[] ps = m.GetParameters();
					if (ps.Length == 0)
					{
						zero = m;
					}
					else if (ps.Length == 1 && one == null)
					{
						Type pt = ps[0].ParameterType;
						bool nullable = !pt.IsValueType || Nullable.GetUnderlyingType(pt) != null;
						if (noArg || arg == null ? nullable : pt.IsInstanceOfType(arg))
						{
							one = m;
						}
					}
				}
				found = noArg ? (zero ?? one) : (one ?? zero);
			}
			methodCache[key] = found;
			return found;
		}

		/// <summary>Logs an exception from game code (and rethrows it when RethrowExceptions is set).</summary>
		public static void ReportException(Exception e)
		{
			Exceptions.Add(e);
			Debug.LogException(e);
			if (RethrowExceptions)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
			}
		}

		#endregion

		#region Coroutines

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			Coroutine c = new Coroutine();
			c.owner = owner;
			c.routine = routine;
			c.methodName = methodName;
			c.stack.Push(routine);
			owner.coroutines.Add(c);
			coroutines.Add(c);
			Step(c);
			return c;
		}

		internal static void StopCoroutine(Coroutine c)
		{
			c.finished = true;
			c.stack.Clear();
			c.waiters = null;
			c.owner.coroutines.Remove(c);
			coroutines.Remove(c);
		}

		static void StopCoroutinesOf(MonoBehaviour mb)
		{
			foreach (Coroutine c in mb.coroutines.ToArray())
			{
				StopCoroutine(c);
			}
		}

		static void Step(Coroutine c)
		{
			c.waitingOn = null;
			c.atEndOfFrame = false;
			c.lastStepFrame = Time.frameCount;
			while (!c.finished)
			{
				if (c.stack.Count == 0)
				{
					Finish(c);
					return;
				}
				IEnumerator top = c.stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (Exception e)
				{
					Finish(c);
					ReportException(e);
					return;
				}
				if (c.finished)
				{
					return;
				}
				if (!moved)
				{
					c.stack.Pop();
					continue;
				}
				object y = top.Current;
				if (y == null || y is WaitForFixedUpdate)
				{
					c.waitingOn = NextFrame;
					return;
				}
				if (y is WaitForSeconds)
				{
					c.waitingOn = y;
					c.waitUntil = Time.time + ((WaitForSeconds)y).seconds;
					return;
				}
				if (y is WaitForEndOfFrame)
				{
					c.atEndOfFrame = true;
					return;
				}
				Coroutine inner = y as Coroutine;
				if (inner != null)
				{
					if (inner.finished)
					{
						continue;
					}
					c.waitingOn = inner;
					if (inner.waiters == null)
					{
						inner.waiters = new List<Coroutine>();
					}
					inner.waiters.Add(c);
					return;
				}
				IEnumerator nested = y as IEnumerator;
				if (nested != null)
				{
					c.stack.Push(nested);
					continue;
				}
				c.waitingOn = y;
				return;
			}
		}

		static void Finish(Coroutine c)
		{
			c.finished = true;
			c.stack.Clear();
			c.owner.coroutines.Remove(c);
			coroutines.Remove(c);
			List<Coroutine> waiters = c.waiters;
			c.waiters = null;
			if (waiters != null)
			{
				foreach (Coroutine w in waiters)
				{
					if (!w.finished && ReferenceEquals(w.waitingOn, c) && !w.owner.destroyed && w.owner.owner != null && w.owner.owner.activeInHierarchy)
					{
						Step(w);
					}
				}
			}
		}

		static bool IsReady(Coroutine c)
		{
			object w = c.waitingOn;
			if (w == NextFrame)
			{
				return Time.frameCount > c.lastStepFrame;
			}
			if (w is WaitForSeconds)
			{
				return Time.frameCount > c.lastStepFrame && Time.time >= c.waitUntil;
			}
			Coroutine inner = w as Coroutine;
			if (inner != null)
			{
				return inner.finished;
			}
			AsyncOperation op = w as AsyncOperation;
			if (op != null)
			{
				return op.isDone;
			}
			if (w == null)
			{
				return true;
			}
			PropertyInfo isDone = w.GetType().GetProperty("isDone", BindingFlags.Instance | BindingFlags.Public);
			if (isDone != null && isDone.PropertyType == typeof(bool))
			{
				return (bool)isDone.GetValue(w, null);
			}
			return Time.frameCount > c.lastStepFrame;
		}

		static void StepCoroutines(bool endOfFrame)
		{
			foreach (Coroutine c in coroutines.ToArray())
			{
				if (c.finished)
				{
					continue;
				}
				if (c.owner.destroyed || c.owner.owner == null || !c.owner.owner.activeInHierarchy)
				{
					StopCoroutine(c);
					continue;
				}
				if (endOfFrame)
				{
					if (c.atEndOfFrame && c.lastStepFrame <= Time.frameCount)
					{
						Step(c);
					}
				}
				else if (!c.atEndOfFrame && IsReady(c))
				{
					Step(c);
				}
			}
		}

		#endregion
	}
}
