/*
 * Provides the base for UI screens: it loads a screen prefab, registers it with the ScreenManager,
 * times show and hide transitions by the animator's clip lengths, reports a modal result when the
 * screen closes, and counts references to the icon sprites it loads so they can be released.
 * Control runs from the constructor (which can close the marketplace screen and context menus) to
 * Load, where alert screens are first queued and loaded later by the manager. It continues through
 * OnScreenLoadSuccess and OnScreenLoaded, then Close, TransitionOut and TransitionOutComplete,
 * which hides or destroys the screen and fires the result callbacks. The loadedIcons counter is
 * shared between LoadIcon's asynchronous callbacks and the unload methods, so a sprite whose load
 * finishes after it was unloaded gets released instead of shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

using Princess.Utils;
using Princess.Game.UX.Elements;
using Princess.Utils.GUI;
using Princess.Utils.Diagnostics;
using Princess.Game.Asset;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// Subclasses supply ScreenTypeName and the prefab asset name. The virtual properties below
    /// choose queuing, alert behaviour and the load path.
    /// </summary>
    public abstract class ScreenBase : UXFactory
    {
        public delegate void ScreenLoadedEventHandler();

        /// <summary>
        /// Static, so it applies to every screen at once: when true, TransitionOut skips the hide
        /// animation and completes immediately.
        /// </summary>
        public static bool skipIntroAndOutroAnimations = false;
        public const float SCREEN_THICKNESS = 10f;
        private const string TRANSITION_IN = "guiAnim_dialogIn";
        private const string TRANSITION_OUT = "guiAnim_dialogOut";

        /// <summary>
        /// Name of the child object searched under a UI element to anchor the tutorial arrow.
        /// </summary>
        private const string TUTORIAL_ATTACH = "tutorial_attach";

        protected const string CAMERA_TARGET = "cameraTarget";
        /// <summary>
        /// Element name toggled by ShowWaitingOnServerIndicator and HideWaitingOnServerIndicator;
        /// screens without it are left unchanged.
        /// </summary>
        protected const string WAITING_ON_SERVER_INDICATOR = "ui_server_load";

        public abstract string ScreenTypeName { get; }
        /// <summary>
        /// Maps a transition name to an index into the animator controller's animationClips, used
        /// only to read that clip's length. "show" reads clip 0 and "hide" reads clip 1, so the
        /// controller's clip order must match.
        /// </summary>
        private Dictionary<string, int> transitionIndex = new Dictionary<string, int>();

        /// <summary>
        /// Called from TransitionOutComplete with the modal result and cookie. It is kept after a
        /// hide-only close, so a reused screen reports again on its next close.
        /// </summary>
        public OnScreenModalResult OnModalResult { get; set; }
        public object ModalResultCookie { get; set; }
        protected object modalResult;
        /// <summary>
        /// Animator on the screen root, cached in SetupRootCollider; when null, transitions
        /// complete at once without waiting.
        /// </summary>
        protected Animator si;

        private string assetName;
        protected GameObject cameraTarget;
        /// <summary>
        /// Set by EnsureRemoved on close or destroy; shown in the debug GUI.
        /// </summary>
        protected bool removed;
        /// <summary>
        /// Created lazily by the first LoadIcon call; holds one count per sprite request for each
        /// asset path.
        /// </summary>
        private ReferenceCounter<string> loadedIcons;
        private bool debugShowLoadedIconsSection;
        private string debugLoadedIconsfilter;

        protected bool shouldShowHudOnClose = true;

        /// <summary>
        /// True from TransitionIn or TransitionOut until the matching completion callback runs.
        /// </summary>
        public bool Transitioning { get; protected set; }

        public event OnScreenModalResult OnModalResultEvent;

        public event ScreenLoadedEventHandler ScreenLoadedEvent;

        /// <summary>
        /// When true, the contents of any Entity Screen context menus (when open) will not receive any input (mouse up, mouse down, drag).
        /// For example: When true, when a career game screen is open, and you happen to have a mining screen open, when you click on items
        /// in the mining screen, the mining entity screen will NOT lose focus.  By default, context menus have a basically infinite button depth, which
        /// by default makes them receive input over all screens.
        /// </summary>
        public virtual bool FilterEntityInputWhenOpen
        {
            get
            {
                return true;
            }
        }

        #region Icons
        /// <summary>
        /// Returns false when no icon was ever loaded. LoadIcon's callback uses it to detect that
        /// the path was unloaded while the sprite was still loading.
        /// </summary>
        protected bool ScreenHasLoadedIcon(string assetPath)
        {
            return loadedIcons == null ? false : loadedIcons.NumReferences(assetPath) > 0;
        }
        #endregion Icons

        /// <summary>
        /// Subclasses MUST override this value to be something besides NOT_QUEUEABLE, to determine where (and if) the alert screen
        /// will go in the queue with other screens.
        /// </summary>
        public virtual ScreenQueueOrder ScreenQueueOrder
        {
            // SetupRootCollider also uses this value to decide whether the screen is registered
            // with the manager as queued.
            get
            {
                // Unqueued by default.
                return ScreenQueueOrder.NOT_QUEUEABLE;
            }
        }

        /// <summary>
        /// When true, the first Load call queues the screen with the manager instead of loading it,
        /// and Close restarts the alert queue timer.
        /// </summary>
        public virtual bool IsAlertScreen
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Selects LoadResource instead of the factory's base Load in Load.
        /// </summary>
        protected virtual bool LoadAsResource
        {
            get
            {
                return false;
            }
        }

        public virtual bool StretchFullScreen
        {
            get
            {
                return true;
            }
        }

        protected virtual bool RenderWorld
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Transition indexes are registered before anything else. With closeOthers, the
        /// marketplace screen and all location context menus are closed first. The constructor does
        /// not load the prefab; Load must be called separately.
        /// </summary>
        protected ScreenBase(string assetName, bool closeOthers = true)
        {
            transitionIndex.Add("show", 0);
            transitionIndex.Add("hide", 1);

            if(closeOthers)
            {
                CloseAllOpenedScreens();
            }

            this.assetName = assetName;
            this.removed = false;
        }

        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                // Keeps the local visible field in step with the base property before the base
                // setter runs.
                visible = value;
                base.Visible = visible;
            }
        }

        /// <summary>
        /// When false, closing only hides the screen and keeps OnModalResult, so the instance can
        /// be shown again.
        /// </summary>
        private bool destroyScreen = true;
        public bool DoDestroyScreen
        {
            get
            {
                return destroyScreen;
            }
            protected set
            {
                destroyScreen = value;
            }
        }

        /// <summary>
        /// Returns early while a load is pending or finished, so repeated calls start a single
        /// load. For an alert screen, the first call sets AlertScreenHasQueued and hands a callback
        /// to the manager. When the manager runs it, Load is entered again with the flag set and
        /// goes on to load. Both load paths report success to OnScreenLoadSuccess.
        /// </summary>
        public virtual void Load()
        {
            if (IsLoaded || IsLoading)
                return;

            if (string.IsNullOrEmpty(assetName))
            {
                throw new InvalidOperationException(string.Format("Cannot load screen {0} with null assetName", ScreenTypeName));
            }

            if (IsAlertScreen && AlertScreenHasQueued == false)
            {
                AlertScreenHasQueued = true;
                QueueAlertScreen();
                return;
            }

            if (LoadAsResource)
            {
                LoadResource(assetName, OnScreenLoadSuccess, null, null);
            }
            else
            {
                base.Load(assetName, OnScreenLoadSuccess, null, null);
            }
        }

        /// <summary>
        /// Ensures an alert screen is queued at most once per instance.
        /// </summary>
        protected bool AlertScreenHasQueued = false;

        /// <summary>
        /// Override this to specify new queuing action for the class instance.
        /// </summary>
        public virtual void QueueAlertScreen()
        {
            // With no ScreenManager registered, nothing is queued. Because the flag is already
            // set, a later Load call then loads directly.
            var screenManager = Service.Get<ScreenManager>();
            if (screenManager != null)
            {
                screenManager.QueueAlertScreen(ScreenQueueOrder, () => Load());
            }
        }

        /// <summary>
        /// Among manager screens, only the MarketplaceScreen is closed here; open entity context
        /// menus on the current location are closed as well.
        /// </summary>
        private void CloseAllOpenedScreens()
        {
            // only have one open at a time
            var sm =  Service.Get<ScreenManager>();
            if (sm != null)
            {
                var mps = sm.GetScreen<MarketplaceScreen>();
                if (mps != null)
                {
					mps.Close(false);
                }
            }
            EndEntityScreens();
        }

        private static void EndEntityScreens()
        {
            var location = Service.Get<Game.World.Location>();
            if (location != null)
            {
                location.CloseAllContextMenus();
            }
        }

        /// <summary>
        /// Registers the screen on its Layer. It is queued only if it has a queue order and is not
        /// an alert screen. The root's Animator is then cached for the transitions.
        /// </summary>
        public override void SetupRootCollider()
        {
            // Don't queue the alert screens on the manager because they never add themselves to the queue.
            // So if they aren't currently open, they shouldn't take up room in the screen mangager.
            var queued = (ScreenQueueOrder != ScreenQueueOrder.NOT_QUEUEABLE && !IsAlertScreen);
            Service.Get<ScreenManager>().AddScreen(Layer, this, root, queued);

            si = root.GetComponent<Animator>();
        }

        public override void DestroyElement(UXElement element)
        {
            // Unregisters from the manager before the base destroys the element, so the manager no
            // longer lists a destroyed screen.
            Service.Get<ScreenManager>().RemoveScreen(Layer, this);
            base.DestroyElement(element);
        }

        /// <summary>
        /// Asks the manager to show the next queued screen; this screen is not closed here.
        /// </summary>
        public void DismissScreen()
        {
            var manager = Service.Get<ScreenManager>();
            if (manager != null)
            {
                manager.PopNextScreenInQueue(true);
            }
        }

        /// <summary>
        /// Only starts the timer for the "show" clip's length; the show animation itself is not
        /// played here.
        /// </summary>
        public virtual void TransitionIn()
        {
            Transitioning = true;
            SetupAnimationCompleteCallBack("show", TransitionInComplete);
        }

        /// <summary>
        /// The hide animation is skipped for the two named screen types, when there is no animator,
        /// or when the global skip flag is set. In those cases TransitionOutComplete runs
        /// synchronously inside Close.
        /// </summary>
        protected void TransitionOut()
        {
            Transitioning = true;
            if (si != null
                && this.ScreenTypeName != "ClickAndHoldScreen"
                && this.ScreenTypeName != "StoryBoardIntroScreen"
                && !skipIntroAndOutroAnimations)
            {
                this.PlayBaseAnimatorAnimation("hide");
                SetupAnimationCompleteCallBack("hide", TransitionOutComplete);
            }
            else
            {
                TransitionOutComplete();
            }
        }

        /// <summary>
        /// With no animator or controller, the callback runs immediately. Otherwise a timed event
        /// fires it after the clip's length; for example, a 0.25 s clip at index 1 makes "hide"
        /// complete 0.25 s later. A name missing from transitionIndex throws KeyNotFoundException.
        /// </summary>
        protected void SetupAnimationCompleteCallBack(string animationName, Action callBack)
        {
            if (si == null
                || si.runtimeAnimatorController == null)
            {
                if (callBack != null)
                {
                    callBack();
                }
                return;
            }

            Transitioning = true;

            int i = transitionIndex[animationName];

            Service.Get<Events.GameEvents>().StartTimedEvent(si.runtimeAnimatorController.animationClips[i].length, callBack);
        }

        /// <summary>
        /// Static icons are gathered before OnScreenLoaded, so overrides can already use
        /// LoadStaticIcon. ScreenLoadedEvent fires last.
        /// </summary>
        void OnScreenLoadSuccess(object cookie)
        {
            GatherStaticIcons();

            OnScreenLoaded();

            if (ScreenLoadedEvent != null)
            {
                ScreenLoadedEvent();
            }
        }

        /// <summary>
        /// Overrides should call the base to keep the tutorial setup and the visibility broadcast;
        /// Close removes the same handler.
        /// </summary>
        protected virtual void OnScreenLoaded()
        {
            GetTutorialObjective();
            VisibleEvent += FireVisibleEvent;
        }

		/// <summary>
		/// The IsClosed guard makes repeated calls do nothing. An alert screen restarts the queue
		/// timer even when it never loaded. An unloaded screen is only marked closed: no
		/// transition, no modal callbacks. Otherwise the tutorial advances, any camera move ends,
		/// and the hide transition starts.
		/// </summary>
		public virtual void Close(object modalResult = null)
		{
            if (IsClosed)
            {
                return;
            }

			IsClosed = true;

			if (this.IsAlertScreen)
			{
				var screenManager = Service.Get<ScreenManager>();
				if (screenManager != null)
				{
					screenManager.StartAlertQueueTimer();
				}
			}

            if (!IsLoaded)
                return;

            VisibleEvent -= FireVisibleEvent;

            UpdateTutorial();

            if (cameraTarget != null)
            {
                EndMovingCameraToInWorldCharacter();
            }

            EnsureRemoved();

            this.modalResult = modalResult;
            TransitionOut();
		}

        /// <summary>
        /// Broadcasts the screen, its layer and the new visibility to game event listeners.
        /// </summary>
        private void FireVisibleEvent(bool visible)
        {
            Service.Get<Events.GameEvents>().FireEvent(Game.Events.GameEventType.SCREEN_VISIBILITY_CHANGED, this, Layer, visible);
        }

        void TransitionInComplete()
        {
            Transitioning = false;
        }

        /// <summary>
        /// Hides or destroys the screen first, then reports the result and cookie and clears both.
        /// OnModalResult is cleared only when the screen is destroyed, but OnModalResultEvent is
        /// always cleared, so its subscribers must subscribe again for each close.
        /// </summary>
        void TransitionOutComplete()
        {
            Transitioning = false;
            if (!DoDestroyScreen)
            {
                Visible = false;
            }
            else
            {
                DestroyScreen();
            }

            if (OnModalResult != null)
                OnModalResult(modalResult, ModalResultCookie);

            if (OnModalResultEvent != null)
                OnModalResultEvent(modalResult, ModalResultCookie);

            modalResult = null;
            ModalResultCookie = null;

            if (DoDestroyScreen)
            {
                OnModalResult = null;
            }
            OnModalResultEvent = null;
        }

        /// <summary>
        /// Releases the prefab loaded under assetName before the base teardown.
        /// </summary>
        public override void OnDestroyElement()
        {
            Unload(assetName);
            EnsureRemoved();

            base.OnDestroyElement();
        }

        private void EnsureRemoved()
        {
            if (!removed)
            {
                removed = true;
            }
        }

        /// <summary>
        /// Destroys the factory's elements, then releases every counted icon sprite and clears the
        /// static icons.
        /// </summary>
        public virtual void DestroyScreen()
        {
            DestroyFactory();

            UnloadAllIcons();
        }

        /// <summary>
        /// Moving the root to the last sibling draws it above its siblings; SendToBottom below does
        /// the opposite.
        /// </summary>
        protected void BringToTop()
        {
            if (root != null)
            {
                root.transform.SetAsLastSibling();
            }
        }

        protected void SendToBottom()
        {
            if (root != null)
            {
                root.transform.SetAsFirstSibling();
            }
        }

        protected void PlayBaseAnimatorAnimation(string animationName)
        {
            if (si != null)
            {
                si.Play(animationName);
            }
        }

        /// <summary>
        /// Stores the target element so Close knows to end the camera move later. If the element is
        /// missing, cameraTarget stays null and the camera does not move.
        /// </summary>
        protected void MoveCameraToInWorldCharacter(Vector3 characterPosition, string targetObjectName = CAMERA_TARGET, float distance = Constants.Camera.UI_CHARACTER_ZOOM_VALUE)
        {
            cameraTarget = GetElement(targetObjectName);

            var locationCamera = Service.Get<Cameras.LocationCamera>();
            if (locationCamera != null && cameraTarget != null)
            {
                locationCamera.SetupUICharacterMoveAndZoom(cameraTarget.transform.position, Vector3.zero, characterPosition, distance);
            }
        }

        protected void EndMovingCameraToInWorldCharacter()
        {
            cameraTarget = null;

            var locationCamera = Service.Get<Cameras.LocationCamera>();
            if (locationCamera != null)
            {
                locationCamera.EndCharacterMoveAndZoom();
            }
        }

        /// <summary>
        /// The arrow attaches to the element's "tutorial_attach" child, if it has one, through the
        /// player's tutorial module.
        /// </summary>
        protected void ShowTutorialArrow(string elementName)
        {
            GameObject uiElement = GetElement(elementName);
            GameObject attachObject = UnityUtils.FindGameObject(uiElement, TUTORIAL_ATTACH);

            var player = Service.Get<Game.Player.GamePlayer>();
            if (player != null)
            {
                var tm = player.GetModule<Game.Player.Module.TutorialModule.TutorialModule>();
                if (tm != null)
                {
                    tm.EnableTutorialArrow(this, attachObject, uiElement);
                }
            }
        }

        public string ScrollViewTutorialTarget { get; protected set; }
        public string ScrollViewTutorialUid { get; protected set; }

        /// <summary>
        /// The base only records the scroll view and item uid. Scroll-view screens check them with
        /// the two query methods below to place the arrow.
        /// </summary>
        protected virtual void ShowTutorialArrowOnScrollView(string scrollView, string itemUid)
        {
            ScrollViewTutorialTarget = scrollView;
            ScrollViewTutorialUid = itemUid;
        }

        public bool IsScrollViewTutorialUid(string uid)
        {
            return ScrollViewTutorialUid == uid;
        }

        public bool IsScrollViewTutorialTarget(string name)
        {
            return ScrollViewTutorialTarget == name;
        }

        /// <summary>
        /// An empty objective clears both scroll-view targets. Otherwise the arrow goes on the
        /// element directly, or on a scroll view item when the tutorial gives a uid. updateTutorial
        /// is then set so that Close advances the tutorial.
        /// </summary>
        public void GetTutorialObjective()
        {
            var player = Service.Get<Game.Player.GamePlayer>();
            if (player != null)
            {
                var tm = player.GetModule<Game.Player.Module.TutorialModule.TutorialModule>();
                if (tm != null)
                {
                    string arrowTarget = tm.GetScreenTutorialObjective(ScreenTypeName);
                    if (String.IsNullOrEmpty(arrowTarget))
                    {
                        ScrollViewTutorialTarget = string.Empty;
                        ScrollViewTutorialUid = string.Empty;
                        return;
                    }

                    string scrollViewUid = tm.GetScreenTutorialScrollViewUid();
                    if (string.IsNullOrEmpty(scrollViewUid))
                    {
                        ShowTutorialArrow(arrowTarget);
                    }
                    else
                    {
                        ShowTutorialArrowOnScrollView(arrowTarget, scrollViewUid);
                    }
                    updateTutorial = true;
                }
            }
        }

        public bool updateTutorial = false;
        public bool tutorialSegmentCompleted = false;
        /// <summary>
        /// The flag is cleared before GotoNextSegment, so each objective advances the tutorial
        /// once, passing tutorialSegmentCompleted through. If the player or module is missing, the
        /// flag stays set.
        /// </summary>
        public virtual void UpdateTutorial()
        {
            if (updateTutorial)
            {
                var player = Service.Get<Game.Player.GamePlayer>();
                if (player != null)
                {
                    var tm = player.GetModule<Game.Player.Module.TutorialModule.TutorialModule>();
                    if (tm != null)
                    {
                        updateTutorial = false;
                        tm.GotoNextSegment(tutorialSegmentCompleted);
                    }
                }
            }
        }

        /// <summary>
        /// Sprites taken from the Image children of "static_icons", keyed by child name; a later
        /// child with the same name overwrites an earlier one.
        /// </summary>
        Dictionary<string, Sprite> staticIcons = null;
        
        /// <summary>
        /// Children without an Image are skipped, and the dictionary is created only when the first
        /// Image is found.
        /// </summary>
        private void GatherStaticIcons()
        {
            GameObject statics = null;
            if (!TryGetElement("static_icons", out statics) || statics == null)
            {
                return;
            }
            
            int childCount = statics.transform.childCount;

            for(int i = 0; i < childCount; i++)
            {
                var trans = statics.transform.GetChild(i);
                var im = trans.GetComponent<Image>();
                if (im == null)
                {
                    continue;
                }
                
                if (staticIcons == null)
                {
                    staticIcons = new Dictionary<string, Sprite>();
                }

                staticIcons[trans.name] = im.sprite;
            }
        }

        /// <summary>
        /// An image that already shows a sprite of that name only has its visibility set. An
        /// unknown name logs an error and assigns a null sprite. Static icons are not reference
        /// counted.
        /// </summary>
        public void LoadStaticIcon(Image image, string name, bool showOnLoad = true)
        {
            if (image.sprite != null && image.sprite.name == name)
            {
                image.gameObject.SetActive(showOnLoad);
                image.enabled = showOnLoad;
                return;
            }
            
            Sprite sprite = null;
            if (staticIcons != null)
            {
                staticIcons.TryGetValue(name, out sprite);
            }
            if (sprite == null)
            {
                Log.Error("Failed to load static icon {0} - loading missing icon instead", name);
            }
            image.sprite = sprite;
            image.gameObject.SetActive(showOnLoad);
            image.enabled = showOnLoad;
        }

        #region Icons

        /// <summary>
        /// Sprite names are compared by file name; for example, "ui/icons/sword" compares as
        /// "sword". An image with no sprite stays disabled until the load finishes.
        /// </summary>
        public void LoadIcon(Image image, string assetPath, bool showOnLoad = true)
        {
            if (image == null)
            {
                Log.Error("Screen {0} is trying to load an icon with a null image. Asset Name: {1}", ScreenTypeName, assetPath);
                return;
            }

            if (image.gameObject == null)
            {
                Log.Error("Screen {0} is trying to load an icon, but the Image passed in has a null gameObject. Asset Name: {1}", ScreenTypeName, assetPath);
                return;
            }

            if (loadedIcons == null)
            {
                loadedIcons = new ReferenceCounter<string>();
            }
            var name = Path.GetFileName(assetPath);
            // An image that already shows a sprite of the same file name is reused without a new
            // sprite load, and no reference is counted for it.
            if (image.sprite != null)
            {
                if (image.sprite.name == name)
                {
                    image.gameObject.SetActive(showOnLoad);
                    image.enabled = showOnLoad;
                    return;
                }
            }
            else
            {
                image.enabled = false;
            }

            // Each sprite request adds one reference, matched by one UnloadIcon or by
            // UnloadAllIcons. Example: loading the same path three times leaves a count of 3.
            loadedIcons.Add(assetPath);
            
            var spriteManager = Service.Get<SpriteManager>();
            if (spriteManager == null)
            {
                Log.Error("Trying to load an icon in Screen {0} before SpriteManager is initialized", ScreenTypeName);
                return;
            }

            spriteManager.LoadSprite(assetPath, sprite =>
            {                
                // A zero count means UnloadIcon or UnloadAllIcons ran before this load finished.
                // The new sprite is then released instead of assigned.
                if (!ScreenHasLoadedIcon(assetPath))
                {
                    spriteManager.UnloadSprite(assetPath);
                    return;
                }

                if (image != null)
                {
                    SpriteManager.AssignSpriteToImage(image, sprite, showOnLoad);
                }
            });
        }

        /// <summary>
        /// The sprite is unloaded only when loadedIcons.Remove reports true, and nothing happens
        /// once the AssetManager service is gone.
        /// </summary>
        public void UnloadIcon(string name)
        {
            if (loadedIcons == null)
                return;

            if (!Service.IsSet<AssetManager>())
                return;

            if (loadedIcons.Remove(name))
            {
                Service.Get<SpriteManager>().UnloadSprite(name);
            }
        }

        protected void UnloadAllIcons()
        {
            // Static icons are cleared even when the sprite services are no longer available.
            if (staticIcons != null)
            {
                staticIcons.Clear();
            }
            if (loadedIcons == null)
                return;

            if (!Service.IsSet<AssetManager>())
                return;

            if (!Service.IsSet<SpriteManager>())
                return;

            // Calls UnloadSprite once per counted load; a path loaded three times is unloaded
            // three times.
            foreach(KeyValuePair<string, int> pair in loadedIcons)
            {
                var name = pair.Key;
                var loadCount = pair.Value;

                for (var i = 0; i < loadCount; i++)
                {
                    Service.Get<SpriteManager>().UnloadSprite(name);
                }
            }

            // Reached only when both services exist; otherwise the counts are kept.
            loadedIcons.Clear();
        }

        #endregion Icons

        /// <summary>
        /// Does nothing when the screen has no indicator element.
        /// </summary>
        public virtual void ShowWaitingOnServerIndicator()
        {
            GameObject indicator;
            if (TryGetElement(WAITING_ON_SERVER_INDICATOR, out indicator))
            {
                indicator.SetActive(true);
            }
        }

        public virtual void HideWaitingOnServerIndicator()
        {
            GameObject indicator;
            if (TryGetElement(WAITING_ON_SERVER_INDICATOR, out indicator))
            {
                indicator.SetActive(false);
            }
        }

        /// <summary>
        /// Adds the listener without removing existing ones, so repeated calls stack actions. A
        /// missing button logs an error and returns null.
        /// </summary>
        public Button AddOnClickActionToButton(string buttonName, UnityEngine.Events.UnityAction action, bool setActive = true)
        {
            Button button;
            if (!TryGetElement(buttonName, out button))
            {
                Log.Error("Button not found: " + buttonName);
                return null;
            }
            button.onClick.AddListener(action);
            button.gameObject.SetActive(setActive);
            return button;
        }

        /// <summary>
        /// Returns the prefab asset name given to the constructor.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return assetName;
            }
        }

        /// <summary>
        /// Draws the screen's state, then the base fields, then a collapsible list of icon
        /// reference counts. The filter keeps entries whose path contains the typed text.
        /// </summary>
        public override void DrawGUI()
        {
            DebugGUI.Field("Closed", IsClosed);
            DebugGUI.Field("Prefab", assetName);
            DebugGUI.Field("Removed", removed);
            DebugGUI.Field("DoDestroyScreen", DoDestroyScreen);
            DebugGUI.Field("RenderWorld", RenderWorld);
            DebugGUI.Field("StretchFullScreen", StretchFullScreen);
            DebugGUI.Field("LoadAsResource", LoadAsResource);
            DebugGUI.Field("IsAlertScreen", IsAlertScreen);
            DebugGUI.Field("ScreenQueueOrder", ScreenQueueOrder.ToString());
            DebugGUI.Field("Transitioning", Transitioning);
            DebugGUI.Field("ModalResult", modalResult != null ? modalResult.ToString() : "null");
            DebugGUI.Field("ModalResultCookie", ModalResultCookie != null ? ModalResultCookie.ToString() : "null");

            base.DrawGUI();
            if (loadedIcons == null || loadedIcons.Count <= 0)
            {
                DebugGUI.Label("   LoadedIcons [0]");
            }
            else if (DebugGUI.Section(string.Format("  LoadedIcons [{0}]", loadedIcons.Count), ref debugShowLoadedIconsSection))
            {
                debugLoadedIconsfilter = DebugGUI.TextField("Filter", debugLoadedIconsfilter);
                foreach (var pair in loadedIcons)
                {
                    if (!string.IsNullOrEmpty(debugLoadedIconsfilter) && !pair.Key.Contains(debugLoadedIconsfilter))
                        continue;

                    DebugGUI.Field(pair.Key, pair.Value);
                }
            }
        }
    }
}
