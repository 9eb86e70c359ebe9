/*
 * Builds a map of UI depth layers from scene objects, parents each screen's GameObject under its
 * layer, and tracks every added screen in a list and in a lookup by type. A queueable window is
 * held in a priority queue while another queueable screen is visible. The next queued window is
 * shown whenever a WINDOW-layer screen is removed. Alert screens are deferred actions that run
 * only when four things allow it: a HUD idle wait has passed, an optional delay timer has
 * finished, no queueable screen is visible, and the player is in Playing mode. The per-frame
 * Update drives the HUD idle wait.
 */
namespace Princess.Game.UX
{
	using System.Collections.Generic;
	using System;
	using System.Diagnostics;
	using UnityEngine;
	using Princess.Utils;
	using Princess.Utils.Diagnostics;
	using Princess.Game.Config;
	using Princess.Game.Data;
	using Princess.Game.UX.Screens;
	using Princess.Game.Data.Items;
	using Princess.Game.Player;
	using Princess.Game.Events;
	using Princess.Utils.GUI;
	using Princess.Game.World;

	/// <summary>
	/// Singleton that manages all the layers of game UI
	/// </summary>
	public class ScreenManager : IDisposable, IDebugGUI
	{
		public ScreenManager()
		{
			// Layers are resolved once here. Because addLayer creates any missing layer, every
			// DepthLayer listed below always gets an entry in layerMap.
			EventSystemObject = GameObject.Find("UXSystem/EventSystem");
			addLayer(DepthLayer.GAME, "UXSystem/Layers/Game");
			addLayer(DepthLayer.HUD, "UXSystem/Layers/HUD");
			addLayer(DepthLayer.WINDOW, "UXSystem/Layers/Window");
			addLayer(DepthLayer.SHROUD, "UXSystem/Layers/TutorialShroud");
			addLayer(DepthLayer.TUTORIAL, "UXSystem/Layers/Tutorial");
			addLayer(DepthLayer.SETTINGS, "UXSystem/Layers/Settings");
			addLayer(DepthLayer.LOADING, "UXSystem/Layers/Loading");
			addLayer(DepthLayer.ERROR, "UXSystem/Layers/Error");
			loadingIcon = GameObject.Find("UXSystem/Layers/Error/loading_animation");

			ICore service = Service.Get<ICore>();
			if (service != null)
			{
				service.AppPause += this.OnAppPause;
			}

			var events = Service.Get<GameEvents>();
			// If GameEvents is missing the constructor stops here, so neither the data-ready
			// handler nor the per-frame Update is hooked up, and the alert HUD wait never elapses.
			if (events == null)
			{
				Log.Error("Missing game events");
				return;
			}
			// The id is declared before the lambda so the closure reads the value AddEventHandler
			// returns and can unregister itself after the first LOADING_GAME_DATA_READY.
			int gameLoadedCallbackId = 0;
			gameLoadedCallbackId = events.AddEventHandler(GameEventType.LOADING_GAME_DATA_READY, (args) =>
			{
				LoadingComplete();
				events.RemoveEventHandler(GameEventType.LOADING_GAME_DATA_READY, gameLoadedCallbackId);	//Unsetting so this doesn't run twice.
			});
			events.FrameUpdate += Update;
		}

		/// <summary>
		/// IDebugGUI.DisplayName implementation
		/// </summary>
		string IDebugGUI.DisplayName { get { return "Screens"; } }

		/// <summary>
		/// IDebugGUI.DrawGUI implementation
		/// </summary>
		void IDebugGUI.DrawGUI()
		{
			// IndicatorPool stays null until LoadingComplete runs.
			if (IndicatorPool != null)
			{
				DebugGUI.Field("Indicator Pool", IndicatorPool.Count);
			}
			if (!screenQueue.IsEmpty)
			{
				DebugGUI.Field("Top of Priority Queue", screenQueue.Peek().Value.ScreenTypeName);
			}

			if (DebugGUI.Section("  Screens", ref showScreens))
			{
				// Filtering is a case-sensitive substring test on the screen's GameObject name,
				// and an empty filter shows every screen.
				filter = DebugGUI.TextField("Filter", filter);

				for (int ii = 0; ii < screens.Count; ++ii)
				{
					if (!string.IsNullOrEmpty(filter))
					{
						if (screens[ii].name.Contains(filter) == false)
						{
							continue;
						}
					}
					bool debugSectionActive = screens[ii].debugSectionActive;
					if (DebugGUI.Section("  " + screens[ii].name, ref debugSectionActive))
					{
						DebugGUI.BeginBoxPanel();
						screens[ii].screen.DrawGUI();
						DebugGUI.EndPanel();
					}
					// ScreenEntry is a struct, so the list holds copies; the changed fold-out
					// state must be written back as a whole entry or it is lost on the next draw.
					if (debugSectionActive != screens[ii].debugSectionActive)
					{
						ScreenEntry entry = screens[ii];
						entry.debugSectionActive = debugSectionActive;
						screens[ii] = entry;
					}
				}
			}
		}

		#region Members

		/// <summary>
		/// The objects used to handle Ui selection
		/// </summary>
		public GameObject EventSystemObject { get; private set; }												 

		public const int UX_RENDER_LAYER = 5;
		public Pool<IndicatorScreen> IndicatorPool;

		/// <summary>
		/// Holds one GameObject per DepthLayer and is filled only by the constructor.
		/// </summary>
		private Dictionary<DepthLayer, GameObject> layerMap = new Dictionary<DepthLayer, GameObject>();
		/// <summary>
		/// Keeps screens in the order they were added; RemoveScreen deletes the first entry that
		/// refers to the same instance.
		/// </summary>
		private List<ScreenEntry> screens = new List<ScreenEntry>();
		/// <summary>
		/// Holds hidden queueable screens, ordered by their ScreenQueueOrder, until
		/// PopNextScreenInQueue reveals them.
		/// </summary>
		private PriorityQueue<ScreenQueueOrder, ScreenBase> screenQueue = new PriorityQueue<ScreenQueueOrder, ScreenBase>();
		/// <summary>
		/// Holds deferred alert openers; each action is invoked once, when it is dequeued.
		/// </summary>
		private PriorityQueue<ScreenQueueOrder, Action> alertScreenQueue = new PriorityQueue<ScreenQueueOrder, Action>();
		/// <summary>
		/// Keyed by exact runtime type, so GetScreen&lt;T&gt; finds only screens whose concrete
		/// type is T, never subclasses of T.
		/// </summary>
		private MultiValueDictionary<Type, ScreenBase> screensByType = new MultiValueDictionary<Type, ScreenBase>();

		/// <summary>
		/// When a queue already holds more than this many entries (51 or more), the next add throws
		/// outside production, or logs and clears the queue in production.
		/// </summary>
		private int screenQueueLimit = 50;
		private int alertScreenQueueLimit = 50;
		private TimedEvent alertScreenDelayTimerEvent = null;
		private float alertScreenDelay = 10f;
		private float alertScreenHUDWaitTimer = 0f;
		/// <summary>
		/// Seconds with no queueable screen visible that must pass before alerts may show.
		/// LoadingComplete can raise this value but never lower it.
		/// </summary>
		private float alertScreenHUDWait = 1f;
		/// <summary>
		/// Starts true, so no alert runs before the first HUD wait has elapsed.
		/// </summary>
		private bool alertScreenWaitingOnHUD = true;
		private bool alertScreenWaitingOnDelay = false;
		private bool showScreens = false;
		private string filter = null;
		public GameObject loadingIcon;

		protected void LoadingComplete()
		{
			GameData gameData = Service.Get<GameData>();
			if (gameData != null)
			{
				ConstantItem alertScreenDelayConst;
				if (gameData.TryGetItem<ConstantItem>("ALERT_SCREEN_DELAY", out alertScreenDelayConst))
				{
					// ALERT_SCREEN_DELAY replaces the 10-second default outright, with no bound.
					alertScreenDelay = alertScreenDelayConst.FloatValue;
				}
				ConstantItem alertScreenHUDWaitConst;
				if (gameData.TryGetItem<ConstantItem>("ALERT_SCREEN_HUD_WAIT", out alertScreenHUDWaitConst))
				{
					// Max keeps the wait at no less than its current value: a configured 0.5
					// leaves 1 second, while a configured 3 gives 3.
					alertScreenHUDWait = Mathf.Max(alertScreenHUDWait, alertScreenHUDWaitConst.FloatValue);
				}
			}
			IndicatorPool = new Pool<IndicatorScreen>(16, () => new IndicatorScreen());
		}
		private void Update(float dt)
		{
			// While any queueable screen is up, the idle timer keeps resetting, so only continuous
			// idle time counts. With a 1-second wait, a window closing at t=5 lets alerts try at
			// t=6.
			if (IsQueueableScreenVisible)
			{
				alertScreenHUDWaitTimer = 0f;
				return;
			}

			alertScreenHUDWaitTimer += dt;

			// The flag makes this fire once; it stays off until ReStartAlertHUDWaitTimer sets it
			// again.
			if (alertScreenWaitingOnHUD && alertScreenHUDWaitTimer >= alertScreenHUDWait)
			{
				alertScreenDoneWaitingForHUD();
			}
		}
		private void OnAppPause(bool paused)
		{
			// Runs on both pause and resume, since paused is not read, but only while the tutorial
			// is unfinished.
			if (PlayerData.IsTutorialComplete) return;

			// about to take our current alert
			ScreenBase activeAlert = GetTopmostVisibleScreen(DepthLayer.WINDOW);
			CharacterTaskScreen currentCharacterFlyout = activeAlert as CharacterTaskScreen;
			// Acts only if the topmost visible screen at WINDOW or below is a CharacterTaskScreen.
			// In that case it closes the screen, restarts the tutorial group and replays the HUD
			// show animation.
			if (currentCharacterFlyout != null)
			{
				currentCharacterFlyout.Close(false);

				var player = Service.Get<GamePlayer>();

				if (player != null)
				{
					var tutorialModule = player.GetModule<Game.Player.Module.TutorialModule.TutorialModule>();
					if (tutorialModule != null)
					{
						tutorialModule.RestartGroupOnAppPause();

						var HUD = GetScreen<Game.UX.Screens.HUD>();
						if (HUD != null)
						{
							HUD.PlayShowAnimation();
						}
					}
				}
			}
		}

		/// <summary>
		/// True if any registered visible screen, in any layer, has an order other than
		/// NOT_QUEUEABLE.
		/// </summary>
		private bool IsQueueableScreenVisible
		{
			get
			{
				for (int ii = 0; ii < screens.Count; ++ii)
				{
					if (screens[ii].screen.Visible)
					{
						if (screens[ii].screen.ScreenQueueOrder != ScreenQueueOrder.NOT_QUEUEABLE)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		#endregion

		/// <summary>
		/// Create a new layer and add it to the layer map
		/// </summary>
		/// <param name="layer">Depth Layer to place this at</param>
		/// <param name="gameObjectPath">Gameobject to base this Layer on</param>
		private void addLayer(DepthLayer layer, string gameObjectPath)
		{
			// GameObject.Find only returns active objects, so an inactive layer in the scene is
			// also replaced by a new one.
			GameObject newLayer = GameObject.Find(gameObjectPath);
			if (newLayer == null)
			{
				newLayer = new GameObject(gameObjectPath);
				newLayer.AddComponent<UXLayer>();
			}

			// Dictionary.Add throws if the same DepthLayer is added twice.
			layerMap.Add(layer, newLayer);
		}

		/// <summary>
		/// Add a new screen to the manager
		/// </summary>
		/// <param name="layer">the layer to add the screen to</param>
		/// <param name="screen">the screen to add</param>
		public void AddScreen<T>(DepthLayer layer, T element, GameObject elementGob, bool shouldQueueScreen) where T : ScreenBase
		{
			// A queueable screen is held back only if another queueable screen is already visible.
			// It is still parented, registered and announced below, but stays hidden with no
			// TransitionIn until PopNextScreenInQueue shows it.
			if (shouldQueueScreen && IsQueueableScreenVisible)
			{
				element.Visible = false;
				if (screenQueue.Count > screenQueueLimit)
				{
					if (GameConfig.IsProductionEnvironment == false)
					{
						throw new System.InvalidOperationException(string.Format("Adding element {0} exceeds ScreenQueue count of {1}.", element.ScreenQueueOrder, screenQueueLimit));
					}
					else
					{
						Log.Error("Adding element {0} exceeds ScreenQueue count of {1}.", element.ScreenQueueOrder, screenQueueLimit);
						screenQueue.Clear();
					}
				}
				screenQueue.Enqueue(new KeyValuePair<ScreenQueueOrder, ScreenBase>(element.ScreenQueueOrder, element));
			}
			else
			{
				element.Visible = true;
			}

			GameObject layerObject = null;
			if (!layerMap.TryGetValue(layer, out layerObject) || layerObject == null)
			{
				throw new System.InvalidOperationException(string.Format("Layer {0} not found in layer map", layer.ToString()));
			}

			// worldPositionStays is true, so the world position is kept; scale and rotation are
			// then reset relative to the layer.
			elementGob.transform.SetParent(layerObject.transform, true);
			// Making it the last sibling draws it above the layer's existing children.
			elementGob.transform.SetAsLastSibling();
			elementGob.transform.localScale = Vector3.one;
			elementGob.transform.localRotation = Quaternion.identity;
			RectTransform rt = elementGob.GetComponent<RectTransform>();
			if (element.StretchFullScreen)
			{
				UXUtils.StretchFull(rt);
			}

			UXLayer layerComponent = layerObject.GetComponent<UXLayer>();
			if (layerComponent == null)
			{
				throw new System.InvalidOperationException(string.Format("Layer {0} is missing a UXLayer script", layer.ToString()));
			}
			layerComponent.AddElement(element);

			// save for cleanup
			screens.Add(new ScreenEntry()
			{
				type = element.GetType(),
				name = elementGob.name,
				currentLayer = layer,
				screen = (ScreenBase)element
			});
			screensByType.Add(element.GetType(), (ScreenBase)element);
			// Opening a window hides the input shroud; PopNextScreenInQueue shows it again when a
			// queued window is revealed.
			if (layer == DepthLayer.WINDOW)
			{
				HideInputShroud();
			}

			Service.Get<GameEvents>().FireEvent(GameEventType.SCREEN_ADDED, element.ScreenTypeName, layer);
			// Only screens shown immediately transition in here; queued screens transition when
			// they are popped.
			if (element.Visible)
			{
				element.TransitionIn();
			}
		}

		// This removes the element from its current layer
		public void RemoveScreen<T>(DepthLayer layer, T element) where T : ScreenBase
		{
			// The indexer throws KeyNotFoundException for a layer that was never added, unlike the
			// checked lookup in AddScreen.
			GameObject layerObject = layerMap[layer];
			UXLayer layerComponent = layerObject.GetComponent<UXLayer>();
			if (layerComponent == null)
			{
				throw new System.InvalidOperationException(string.Format("Layer {0} is missing a UXLayer script", layer.ToString()));
			}

			layerComponent.RemoveElement(element);

			// remove from map
			for (int ii = 0; ii < screens.Count; ++ii)
			{
				if (screens[ii].screen == element)
				{
					screens.RemoveAt(ii);
					break;
				}
			}			
			// remove from map
			screensByType.Remove(element.GetType(), element);
			// if remove a Window, we play next in the queue
			if (layer == DepthLayer.WINDOW)
			{
				// Removing any WINDOW screen tries to reveal the next queued screen; nothing
				// happens if another queueable screen is still visible.
				PopNextScreenInQueue(false);
			}
			Service.Get<GameEvents>().FireEvent(GameEventType.SCREEN_REMOVED, element.ScreenTypeName, layer);
		}

		// this changes element to be part of the new layer - removes it from its current layer
		public void ChangeLayer(ScreenBase element, DepthLayer oldLayer, DepthLayer newLayer)
		{
			// The world position is saved because reparenting in AddScreen can move the screen.
			// The screen is re-added unqueued, so it is visible at once, and SCREEN_REMOVED fires
			// before SCREEN_ADDED.
			Vector3 curPos = element.Root.transform.position;
			RemoveScreen(oldLayer, element);
			AddScreen(newLayer, element, element.Root, false);
			element.Root.transform.position = curPos;
		}

		public void PopNextScreenInQueue(bool force = false)
		{
			// if there is a visible Queueable
			if (IsQueueableScreenVisible == false || force)
			{
				// With nothing queued, the alert HUD wait restarts, so alerts wait a full HUD wait
				// after the last queued window leaves. Passing force reveals the next screen even
				// over a visible queueable one.
				if (screenQueue.IsEmpty)
				{
					ReStartAlertHUDWaitTimer();
					return;
				}
				// Takes the entry the priority queue ranks first by ScreenQueueOrder.
				ScreenBase nextScreen = screenQueue.DequeueValue();
				nextScreen.Visible = true;
				nextScreen.TransitionIn();
				ShowInputShroud();
			}
		}

		public void AttemptPopAlertScreen()
		{
			if (alertScreenQueue.IsEmpty == false)
			{
				if (isSafeToDisplayAlertScreen)
				{
					// Runs one alert per call; the rest wait for the next call from the HUD wait,
					// the delay timer or another caller.
					Action nextScreen = alertScreenQueue.DequeueValue();
					if (nextScreen != null)
					{
						nextScreen();
					}
				}
			}
		}

		private bool isSafeToDisplayAlertScreen
		{
			get
			{
				var player = Service.Get<GamePlayer>();
				// With no GamePlayer registered, it is never safe.
				if (player == null)
				{
					return false;
				}

				return (
					!alertScreenWaitingOnHUD &&
					!alertScreenWaitingOnDelay &&
					!IsQueueableScreenVisible &&
					player.Mode == GamePlayer.PlayerMode.Playing);
			}
		}

		public void QueueAlertScreen(ScreenQueueOrder screenQueueOrder, Action alertScreenLoadAction)
		{
			// Ensure action isn't null 
			if (alertScreenLoadAction == null)
			{
				Log.Error("ScreenBase:QueueAlertScreen was called with a null action for element {0}.", screenQueueOrder);
				return;
			}

			// If it's safe, launch it
			if (isSafeToDisplayAlertScreen)
			{
				alertScreenLoadAction();
			}
			else
			{
				// If it's at the queue limit throw an error
				if (alertScreenQueue.Count > alertScreenQueueLimit)
				{
					if (GameConfig.IsProductionEnvironment == false)
					{
						throw new InvalidOperationException(string.Format("Adding element {0} exceeds AlertScreenQueue count of {1}.", screenQueueOrder, alertScreenQueueLimit));
					}
					else
					{
						Log.Error("Adding element {0} exceeds AlertScreenQueue count of {1}.", screenQueueOrder, alertScreenQueueLimit);
						alertScreenQueue.Clear();
					}
				}
				alertScreenQueue.Enqueue(new KeyValuePair<ScreenQueueOrder, Action>(screenQueueOrder, alertScreenLoadAction));
			}
		}

		public void StartAlertQueueTimer()
		{
			// Only start a new timer if we don't already have one
			if (alertScreenDelayTimerEvent == null)
			{
				alertScreenWaitingOnDelay = true;
				alertScreenDelayTimerEvent = Service.Get<GameEvents>().StartTimedEvent(alertScreenDelay, alertScreenDoneWaitingOnDelay);
			}
		}

		public void ReStartAlertHUDWaitTimer()
		{
			// Resets the idle count and re-arms the flag that Update checks.
			alertScreenHUDWaitTimer = 0f;
			alertScreenWaitingOnHUD = true;
		}

		public void alertScreenDoneWaitingForHUD()
		{
			alertScreenWaitingOnHUD = false;
			AttemptPopAlertScreen();
		}

		public void alertScreenDoneWaitingOnDelay()
		{
			this.alertScreenDelayTimerEvent = null;
			this.alertScreenWaitingOnDelay = false;
			AttemptPopAlertScreen();
		}

		private void HideInputShroud()
		{
			InputShroudScreen inputShroud = GetScreen<InputShroudScreen>();
			if (inputShroud != null)
			{
				inputShroud.ToggleVisibility(false);
			}
		}

		private void ShowInputShroud()
		{
			InputShroudScreen inputShroud = GetScreen<InputShroudScreen>();
			if (inputShroud != null)
			{
				inputShroud.ToggleVisibility(true);
			}
		}

		/// <summary>
		/// ConditionalAttribute removes calls to this method from builds where UNITY_EDITOR is not
		/// defined.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		public void SendCloseButton(bool skipAnimations = true)
		{
			// find top screen, if topScreen is closable, push the closable
			ClosableScreen topScreen = GetTopmostClosableScreen();
			if (topScreen != null)
			{
				topScreen.InvokeCloseButton();
			}
		}

		/// <summary>
		/// Editor-only like SendCloseButton. Entries are copied first so the loop stays valid if
		/// closing a screen removes its entry from screens through RemoveScreen.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		public void CloseAllWindows()
		{
			List<ScreenBase> screensToClose = new List<ScreenBase>();
			foreach (ScreenEntry entry in screens)
			{
				screensToClose.Add(entry.screen);
			}
			foreach (ScreenBase screen in screensToClose)
			{
				screen.Close(null);
			}
		}

		public void CloseAllWindowsExcept(DepthLayer except)
		{
			// Copies the entries before closing for the same reason as CloseAllWindows.
			List<ScreenBase> screensToClose = new List<ScreenBase>();
			foreach (ScreenEntry entry in screens)
			{
				if (entry.currentLayer == except)
				{
					continue;
				}
				screensToClose.Add(entry.screen);
			}
			foreach (ScreenBase screen in screensToClose)
			{
				screen.Close(null);
			}
		}

		public void CloseAllWindowsInLayer(DepthLayer layer)
		{
			List<ScreenBase> screensToClose = new List<ScreenBase>();
			foreach (ScreenEntry entry in screens)
			{
				if (entry.currentLayer != layer)
				{
					continue;
				}
				screensToClose.Add(entry.screen);
			}
			foreach (ScreenBase screen in screensToClose)
			{
				screen.Close(null);
			}
		}

		public ScreenBase GetTopmostVisibleScreen(DepthLayer startLayer = DepthLayer.WINDOW)
		{
			// Walks DepthLayer integer values down from startLayer to 0 and returns the top
			// visible screen of the first layer that has one.
			for (int iLayer = (int)startLayer; iLayer >= 0; iLayer--)
			{
				ScreenBase screen = GetLastVisibleScreenInLayer((DepthLayer)iLayer);
				if (screen != null)
				{
					return screen;
				}
			}

			return null;
		}

		public ClosableScreen GetTopmostClosableScreen(DepthLayer startLayer = DepthLayer.ERROR)
		{
			// For each incoming layer
			for (int iLayer = (int)startLayer; iLayer >= 0; iLayer--)
			{
				// Get the screen
				ClosableScreen screen = GetLastVisibleScreenInLayer((DepthLayer)iLayer) as ClosableScreen;

				// If it's a closable screen, return it
				if (screen != null)
				{
					return screen;
				}
			}

			// Return null if nothing matches
			return null;
		}

		public ScreenBase GetTopGameLayerScreen()
		{
			return GetLastVisibleScreenInLayer(DepthLayer.GAME);
		}

		public bool HasVisibleScreenInLayer(DepthLayer depthLayer)
		{
			return (GetLastVisibleScreenInLayer(depthLayer) != null);
		}

		/// <summary>
		/// Returns null for an unmapped or destroyed layer, or one without a UXLayer, rather than
		/// throwing.
		/// </summary>
		private ScreenBase GetLastVisibleScreenInLayer(DepthLayer depthLayer)
		{
			GameObject layerGameObject = null;
			if (!layerMap.TryGetValue(depthLayer, out layerGameObject) || layerGameObject == null)
			{
				return null;
			}

			UXLayer uxLayer = layerGameObject.GetComponent<UXLayer>();
			if (uxLayer == null)
			{
				return null;
			}

			return uxLayer.GetTopmostVisibleScreen();
		}

		public T GetScreen<T>() where T : ScreenBase
		{
			Type type = typeof(T);

			HashSet<ScreenBase> screensOfType = null;
			screensByType.TryGetValue(type, out screensOfType);
			if (screensOfType == null)
			{
				return null;
			}

			// Returns whichever member the HashSet enumerates first; with several instances of one
			// type, that choice does not follow the order they were added.
			foreach (ScreenBase screen in screensOfType)
			{				
				return screen as T;	// return first screen in the map
			}				
			return null;
		}

		public T GetOrCreateScreen<T>() where T : ScreenBase, new()
		{
			T screen = GetScreen<T>();
			if (screen == null)
			{
				// The new instance is only constructed, not registered, so a second call before it
				// loads creates another one.
				screen = new T();
			}
			return screen;
		}

		public void SetLayerActive(DepthLayer depthLayer, bool val)
		{
			// A layer with a Canvas is hidden by disabling rendering, which keeps its objects
			// active; otherwise the whole layer GameObject is activated or deactivated.
			Canvas c = layerMap[depthLayer].GetComponent<UXLayer>().gameObject.GetComponent<Canvas>();
			if (c != null)
			{
				c.enabled = val;
			}
			else
			{
				layerMap[depthLayer].GetComponent<UXLayer>().gameObject.SetActive(val);
			}

		}

		// check if we should skip this doober
		// doobers are used for showing rewards for stuff player did in-game: stuck, harvesting, zen garden
		// we decided to skip showing doobers for get_xp to reduce clutter.
		private bool SkipDoobers(string uid)
		{
			// A nonzero suppress_doobers skips every doober; otherwise only uids ending in "_xp"
			// are skipped.
			bool show = Service.Get<PlayerData>().GetScalar("suppress_doobers", null) == 0;
			return (show == false || uid.FastEndsWith("_xp"));
		}

		public void CreateMultipleDoobers(Vector3 pos, string name, List<string> rewards, Vector3 worldOffset = default(Vector3))
		{
			if (rewards.Count > 0)
			{
				// Integer division spreads rewards around a circle starting at 45 degrees: 3
				// rewards give a delta of 120 and angles 45, 165 and 285, while 7 rewards give a
				// delta of 51. Skipped rewards still keep their slot because ii advances.
				float delta = 360 / rewards.Count;
				for (int ii = 0; ii < rewards.Count; ++ii)
				{
					int rewardAmount;
					string rewardName;
					GameData.ScalarOperation rewardOp;
					GameData.ParseReward(rewards[ii], out rewardAmount, out rewardName, out rewardOp);
					if (SkipDoobers(rewardName)) continue;
					GameItem item = Service.Get<GameData>().GetItem(rewardName) as GameItem;
					if (item != null && !string.IsNullOrEmpty(item.Icon))
					{
						bool isResource = (item is ResourceItem);
						new DooberScreen(pos, name, item.Icon, rewardName, (ii * delta) + 45.0f, isResource, rewardAmount) { WorldOffset = worldOffset }.Load();
					}

				}
			}
		}
		/// <summary>
		/// Uses the same angle spread as the position overload, but anchors each doober to a
		/// SceneObject.
		/// </summary>
		public void CreateMultipleDoobers(SceneObject transform, List<string> rewards, Vector3 worldOffset = default(Vector3))
		{
			if (rewards.Count > 0)
			{
				float delta = 360 / rewards.Count;
				for (int ii = 0; ii < rewards.Count; ++ii)
				{
					int rewardAmount;
					string rewardName;
					GameData.ScalarOperation rewardOp;
					GameData.ParseReward(rewards[ii], out rewardAmount, out rewardName, out rewardOp);
					if (SkipDoobers(rewardName)) continue;
					GameItem item = Service.Get<GameData>().GetItem(rewardName) as GameItem;
					if (item != null && !string.IsNullOrEmpty(item.Icon))
					{
						bool isResource = (item is ResourceItem);
						new DooberScreen(transform, item.Icon, rewardName, (ii * delta) + 45.0f, isResource, rewardAmount) { WorldOffset = worldOffset }.Load();
					}

				}
			}
		}

		public void CreateDoober(UnityEngine.Transform transform, string reward)
		{
			int rewardAmount;
			string rewardName;
			GameData.ScalarOperation rewardOp;
			// Creates a single doober at a fixed 45-degree angle, with no SkipDoobers check.
			GameData.ParseReward(reward, out rewardAmount, out rewardName, out rewardOp);
			GameItem item = Service.Get<GameData>().GetItem(rewardName) as GameItem;
			if (item != null && !string.IsNullOrEmpty(item.Icon))
			{
				bool isResource = (item is ResourceItem);
				var doober = new DooberScreen(transform, item.Icon, rewardName, 45.0f, isResource, false, rewardAmount);
				doober.Load();
			}
		}

		public void CreateMultipleUiDoobers(UnityEngine.Transform transform, IEnumerable<string> rewards)
		{
			foreach (string r in rewards)
			{
				CreateUiDoober(transform, r);
			}
		}

		public void CreateUiDoober(UnityEngine.Transform transform, string reward)
		{
			int rewardAmount;
			string rewardName;
			GameData.ScalarOperation rewardOp;
			GameData.ParseReward(reward, out rewardAmount, out rewardName, out rewardOp);
			GameItem item = Service.Get<GameData>().GetItem(rewardName) as GameItem;
			// Rewards naming an unknown item, or an item without an icon, are silently ignored.
			if (item != null && !string.IsNullOrEmpty(item.Icon))
			{
				var doober = new DooberScreen(transform, item.Icon, rewardName, 45.0f, false, true, rewardAmount);
				doober.Load();
			}
		}

		public void HideLoadingScreen()
		{
			if (loadingIcon != null)
				loadingIcon.SetActive(false);

			LoadingScreen loadingScreen = GetScreen<LoadingScreen>();
			if (loadingScreen != null)
			{
				loadingScreen.Visible = false;
				loadingScreen.Close(null);
				loadingScreen = null;
			}
		}

		public void ShowLoadingScreen()
		{
			if (loadingIcon != null)
				loadingIcon.SetActive(true);

			// GetOrCreateScreen may return a new unregistered instance, so Load is called only if
			// it is not loaded yet.
			LoadingScreen loadingScreen = GetOrCreateScreen<LoadingScreen>();
			if (loadingScreen != null)
			{
				if (loadingScreen.IsLoaded == false)
				{
					loadingScreen.Load();
				}
				loadingScreen.Visible = true;
			}
		}

		public void HideSplashScreen()
		{
			var splashScreen = GameObject.Find("ui_splash_screen");
			if (splashScreen != null)
			{
				splashScreen.SetActive(false);
				GameObject.DestroyObject(splashScreen);
			}
		}		

		public void ShowSpeedUpScreen(Entity owner, Entity initialSelection = null, OnScreenModalResult onModalResult = null)
		{
			// Only one speed-up screen of either kind may exist at a time. The owner's item having
			// a weighted reward selects the mystery box variant.
			SpeedUpScreen speedUpScreen = GetScreen<SpeedUpScreen>();
			if (speedUpScreen != null)
			{
				return;
			}

			MysteryBoxSpeedupScreen mbeSpeedUpScreen = GetScreen<MysteryBoxSpeedupScreen>();
			if (mbeSpeedUpScreen != null)
			{
				return;
			}

			if (owner.Item.HasWeightedReward == true)
			{
				MysteryBoxSpeedupScreen mbeScreen = new MysteryBoxSpeedupScreen(owner);
				if (onModalResult != null)
				{
					mbeScreen.OnModalResult += onModalResult;
				}
				mbeScreen.Load();
			}
			else
			{
				SpeedUpScreen screen = new SpeedUpScreen(owner, initialSelection, "SpeedUp");
				if (onModalResult != null)
				{
					screen.OnModalResult += onModalResult;
				}
				screen.Load();
			}
		}

		public void ShowTandemMomentSpeedUpScreen(Entity owner, Entity initialSelection, string tandemMomentId, OnScreenModalResult onModalResult)
		{
			TandemMomentSpeedUpScreen speedUpScreen = GetScreen<TandemMomentSpeedUpScreen>();
			if (speedUpScreen != null)
			{
				return;
			}

			TandemMomentSpeedUpScreen screen = new TandemMomentSpeedUpScreen(owner, initialSelection, tandemMomentId);
			if (onModalResult != null)
			{
				screen.OnModalResult += onModalResult;
			}
			screen.Load();
		}

		public void ShowConfirmation<T>(Action action, Action cancelAction = null) where T : ScreenBase, new ()
		{
			// Looks up the ScreenManager through Service rather than using this instance; a second
			// confirmation of type T is ignored while one is registered.
			var screen = Service.Get<ScreenManager>().GetScreen<T>();
			if (screen != null)
			{
				return;
			}

			var confirm = new T();
			confirm.OnModalResult += delegate (object result, object cookie)
			{
				// The result must be null or a bool, since anything else fails the cast. Only true
				// runs action; null or false runs cancelAction.
				if (result != null && (bool)result)
				{
					if (action != null)
					{
						action();
					}
				}
				else
				{
					if (cancelAction != null)
					{
						cancelAction();
					}
				}
			};

			confirm.Load();
		}

		/// <summary>
		/// Determines whether this top window wants to filter out input when in a state where it can be clicked on.
		/// </summary>
		/// <returns> True if the top visible screen filters entity input, false otherwise. </returns>
		public bool FilterInputForTopScreen()
		{
			// Get's the first open window which should be the window at the biggest depth.
			ScreenBase screen = GetTopmostVisibleScreen();
			// With the default WINDOW start, only WINDOW and lower-valued layers are checked.
			if (screen == null)
			{
				return false;
			}
			return screen.FilterEntityInputWhenOpen;
		}
	
		public void Dispose()
		{
			// Removes the two subscriptions made in the constructor.
			var events = Service.Get<GameEvents>();
			if (events != null)
			{
				events.FrameUpdate -= Update;
			}
			var core = Service.Get<ICore>();
			if (core != null)
			{
				core.AppPause -= OnAppPause;
			}
		}


		/// <summary>
		/// A value type, so list elements are copies and any edit must be written back, as DrawGUI
		/// does.
		/// </summary>
		private struct ScreenEntry
		{
			public Type type;
			public string name;
			public DepthLayer currentLayer;
			public ScreenBase screen;
			public bool debugSectionActive;
		}
	}
}
