/*
 * Presents a grid of locked stories (content groups), lets the player pick one, then starts that
 * story's movie while the choice is unlocked on the server. Show builds and loads the screen, and
 * OnScreenLoaded detects whether the prefab has the newer layout and fills the grid. A tile's
 * button calls SelectStory, which either closes at once or first tweens a large copy of the tile
 * and plays a screen animation. Closing raises OnModalResult into SelectContent, which chains
 * location loading, asset patching and construction patch loading before
 * SendSelectStoryCommandToServer. The static SelectedStory carries the chosen uid across these
 * steps until the server replies.
 */
using Fabric;
using UnityEngine;
using UnityEngine.UI;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Commands.Player;
using Princess.Game.Server.Veltanor.TransferObjects;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using System;
using System.Collections;
using Princess.Utils;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Server.Veltanor;
using Princess.Game.BILogging;
using Princess.Game.Asset;
using Princess.Game.World;
using Princess.Game.Events;
using Princess.Game;
using Princess.Game.Data.Tables;
using System.Linq;
using Princess.Game.UX.Elements.Container;
using Princess.Utils;
using Princess.Game.UX.Elements;
using System.Collections.Generic;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.Player;

namespace Princess.Game.UX.Screens
{
    public class StoryMenuScreen : ClosableScreen
    {
        /// <summary>
        /// Raised with the story uid when the movie started by SelectContent reports its modal
        /// result; the event is static, so listeners hear every instance.
        /// </summary>
        public delegate void OnContentMovieFinished(string story);
        public static event OnContentMovieFinished OnContentMovieFinishedEvent;

        private const string PREFAB_PATH = "UI/Prefab/IPSelectScreen/ui_story_menu_2";

        //UI 
        private const string STORY_GRID = "story_grid";
        private const string STORY_TEMPLATE = "story_grid_item_template";
        private const string STORY_ITEM_CONTAINER = "story_item_container";
        private const string STORY_SELECTED_CONTAINER = "tween_story_selected_container";
        /// <summary>
        /// Animator state played on the screen container after the selected copy finishes tweening;
        /// its clip length sets how long to wait before closing.
        /// </summary>
        private const string SCREEN_SELECTED_STORY_STATE = "selectedStoryState";
        private const string SELECT_BUTTON = "story_unlock_button";
        private const string STORY_TITLE = "story_title_text";
        private const string UI_TITLE_TEXT = "quest_title_text";
        private const string STORY_DESC = "story_desc_text";
        private const string STORY_SELECTED = "tween_story_selected";
        private const string PARTICLE_CONTAINER = "particle_container";
        private const string UI_MENU_STORY_CONTAINER = "ui_story_menu_container";

        private const string UI_FIRST_TITLE_STRING = "su_str_pick_first_story"; //Choose Your First Story
        private const string UI_TITLE_STRING = "su_str_pick_story"; //Choose A Story
        private const string UI_UNLOCK_STORY_STRING = "str_ui_button_unlock_story"; //Whoosh

        /// <summary>
        /// Key of the constant table row read in the constructor.
        /// </summary>
        private const string DEFAULT_KINGDOM_SELECTION = "DEFAULT_KINGDOM_SELECTION";
        /// <summary>
        /// Filled from the constant table and left null when the row is absent.
        /// </summary>
        public string defaultKingdomUid;

        // Components
        private ItemContainer ipContainer;

        // Misc
        private long chunkUnlockedId;
        /// <summary>
        /// Fixed at construction; when false, the AllowClose setter forces closing off whatever
        /// value is assigned.
        /// </summary>
        private bool closeButtonVisible;
        /// <summary>
        /// Set by the first SelectStory call so that later clicks, including clicks during the
        /// tween, are ignored.
        /// </summary>
        private bool storyItemSelected;
        /// <summary>
        /// True when the prefab has the newer layout element; the title text and grid tiles read
        /// it, so it is set before they are built.
        /// </summary>
        private bool isUpdatedVersion;
        private Animator screenAnimator;
        private UXSelectedStoryItem selectedStoryItem;
        /// <summary>
        /// Seconds the selected copy takes to move from the clicked tile to its resting place.
        /// </summary>
        private float TWEEN_TO_DURATION = 1.0f;

        private SpritePage spritePage;
        private AudioManager audioManager;
        /// <summary>
        /// Handler id from GameEvents; 0 means none was registered, which is how
        /// ValidateAndLoadStoryAssets decides whether to unsubscribe.
        /// </summary>
        private int locationLoadedEvent;
        /// <summary>
        /// Handler id for the patching event; 0 means none was registered, checked by
        /// LoadConstructionPatchesAndSendSelectedStory before unsubscribing.
        /// </summary>
        private int patchingEndEvent;

        /// <summary>
        /// Cleared when a story is chosen and set when its movie finishes, so other code can poll
        /// whether the movie is done.
        /// </summary>
        public static bool IsContentMovieFinished = false;

        /// <summary>
        /// Uid of the chosen story, set by SelectStory or the quick start path and cleared when the
        /// server answers; the construction patch callback reads it, so it must stay set until
        /// then.
        /// </summary>
        public static string SelectedStory { get; private set; }

        /// <summary>
        /// Records close button visibility and reads the default kingdom uid from the constant
        /// table through GameData.
        /// </summary>
        public StoryMenuScreen(bool allowClose) : base(PREFAB_PATH, true)
        {
            this.closeButtonVisible = allowClose;

            // Retrieve default kingdom value from Constant table
            Princess.Game.Data.Items.ConstantItem item;
            var gameData = Princess.Utils.Service.Get<GameData>();
            gameData.TryGetItem<Princess.Game.Data.Items.ConstantItem>(DEFAULT_KINGDOM_SELECTION, out item);

            // Need data to run
            if (item != null)
            {
                defaultKingdomUid = item.Value;
            }
        }

        protected override DepthLayer Layer
        {
            get { return DepthLayer.TUTORIAL; }
        }

        public override string ScreenTypeName
        {
            get { return "StoryMenuScreen"; }
        }

        protected override bool RenderWorld
        {
            get { return false; }
        }

        protected override bool LoadAsResource
        {
            get { return true; }
        }

        public override bool AllowClose
        {
            get
            {
                return base.AllowClose;
            }

            set
            {
                // Can't close if close button isn't visible at all times
                if (this.closeButtonVisible == false)
                {
                    base.AllowClose = false;
                }
                else
                {
                    base.AllowClose = value;
                }
            }
        }

        /// <summary>
        /// Creates and loads the screen and returns it, except in debug quick start, where no UI is
        /// shown: a fixed story uid is chosen, SelectContent runs directly and null is returned, so
        /// callers must allow for null. chunkUnlockedId is 0 when no chest entity should be
        /// finished after the unlock.
        /// </summary>
        public static StoryMenuScreen Show(bool closeButtonVisible, long chunkUnlockedId = 0)
        {
            StoryMenuScreen screen = new StoryMenuScreen(closeButtonVisible);
            screen.chunkUnlockedId = chunkUnlockedId;

            // Intro and outro animations are skipped while this screen shows; SelectContent and
            // the close paths set the flag back to false.
            screen.ScreenLoadedEvent += delegate
            {
                ScreenBase.skipIntroAndOutroAnimations = true;
            };

            ICore core = Service.Get<ICore>();
            if (core.DebugQuickStart == true)
            {
                SelectedStory = "cg_bnb";

                screen.SelectContent("Not used but cannot be null", "cg_bnb");
                Service.Get<AssetManager>().PrioritizeBundles("cg_bnb");

                return null;
            }

            // Closing with a result routes the chosen uid, stored as ModalResultCookie, into
            // SelectContent.
            screen.OnModalResult += screen.SelectContent;
            screen.Load();
            return screen;
        }

        /// <summary>
        /// Order matters: the layout check comes first because the title text and grid tiles read
        /// isUpdatedVersion. The sprite page is registered so icons on this prefab resolve; only
        /// the duplicate key ArgumentException is swallowed, and any other is rethrown.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            isUpdatedVersion = FindUpdatedVersionComponents();
            InitializeUITitleText();
            LoadContentGroupIP();
            spritePage = this.root.GetComponent<SpritePage>();

            SpriteManager sMgr = Service.Get<SpriteManager>();

            try
            {
                sMgr.AddSpritePage(spritePage);
            }
            catch (ArgumentException e)
            {
                // there is a known exception where there are multiple SpritePage objects
                if ( e.Message.Contains("An element with the same key already exists in the dictionary") )
                {
                    // do nothing
                }
                else
                {
                    throw e;
                }
            }

            base.OnScreenLoaded();

            // Fetched after loading; SelectStory and InitializeAndPlaySelectedStory check it for
            // null before playing sounds.
            audioManager = Service.Get<AudioManager>();
        }

        /// <summary>
        /// Returns true when the newer container element exists, and in that case also caches its
        /// Animator and builds the selected story panel; a missing Animator is logged but the
        /// layout still counts as newer.
        /// </summary>
        private bool FindUpdatedVersionComponents()
        {
            GameObject storyContainer = null;
            if (TryGetElement(UI_MENU_STORY_CONTAINER, out storyContainer))
            {
                screenAnimator = storyContainer.GetComponent<Animator>();
                if (this.screenAnimator == null)
                {
                    Log.Error("StoryMenuScreen::FindUpdatedVersionComponents - Unable to find animator component for GameObject {0}", UI_MENU_STORY_CONTAINER);
                }

                InitializeStorySelectedObject();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Wraps the selected story element; its constructor records the element's position as the
        /// tween target and hides it.
        /// </summary>
        private void InitializeStorySelectedObject()
        {
            GameObject storySelectedObj = null;
            if (TryGetElement(STORY_SELECTED, out storySelectedObj))
            {
                selectedStoryItem = new UXSelectedStoryItem(storySelectedObj, this);
            }
            else
            {
                Log.Error("StoryMenuScreen::InitializeStorySelectedObject - Unable to find GameObject {0}", STORY_SELECTED);
            }
        }

        /// <summary>
        /// Handler for OnModalResult, acting only when both result and cookie are non-null; the
        /// cookie is the story uid. Asset and server work waits for LOCATION_LOADED if the world or
        /// location is missing or still loading, while the story movie starts straight away and
        /// this screen closes.
        /// </summary>
        private void SelectContent(object result, object cookie)
        {
            //reset so all shroud animations play on this screen
            ScreenBase.skipIntroAndOutroAnimations = false;

            if (result != null && cookie != null)
            {
                var story = (string)cookie;

                // Cleared before the movie starts so pollers do not see an earlier story's
                // finished state.
                IsContentMovieFinished = false;

                // Load the game world & load the constructionPatche bundles for the chunk we are creating
                Location location = Service.Get<Location>();
                GameWorld gameWorld = Service.Get<GameWorld>();
                if(gameWorld == null || gameWorld.IsLoading || location == null)
                {
                    locationLoadedEvent = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOCATION_LOADED, (object[] obj) => 
                    {
                        ValidateAndLoadStoryAssets();
                    });
                }    
                else
                {
                    ValidateAndLoadStoryAssets();
                }

                // When the movie screen reports its result, the finished flag is set and listeners
                // get the story uid captured here.
                MoviePlayerScreen moviePlayerScreen = new MoviePlayerScreen(string.Empty, null);
                moviePlayerScreen.OnModalResult += (r, c) =>
                {
                    IsContentMovieFinished = true;
                    if(OnContentMovieFinishedEvent != null)
                    {
                        OnContentMovieFinishedEvent(story);
                    }
                };

                moviePlayerScreen.Load();
                moviePlayerScreen.StartStoryMovie(story);

                Close();
            }
        }

        /// <summary>
        /// Second step of the chain. It drops the location handler if one was stored, then waits
        /// for PATCHING_UNLOCKED_ASSETS_COMPLETE when the asset manager has not loaded yet, and
        /// otherwise continues at once. A missing asset manager or event service ends the chain
        /// with a logged error and no server call.
        /// </summary>
        private void ValidateAndLoadStoryAssets()
        {
            // unsubscribe
            if(locationLoadedEvent != 0)
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOCATION_LOADED, locationLoadedEvent);
            }

            AssetManager assetManager = Service.Get<AssetManager>();
            if(assetManager == null)
            {
                Log.Error("No asset manager");
                return;
            }

            // Ensure that asset manager is ready for bundling
            if(assetManager.LoadState == Princess.Game.Asset.Loader.AssetLoadState.NOT_LOADED)
            {
                GameEvents gameEvents = Service.Get<GameEvents>();
                if(gameEvents == null)
                {
                    Log.Error("No game events");
                    return;
                }

                // Load assets for content group. If not yet loaded, add an event handler for it
                patchingEndEvent = gameEvents.AddEventHandler(GameEventType.PATCHING_UNLOCKED_ASSETS_COMPLETE, (object[] obj) => 
                {
                    LoadConstructionPatchesAndSendSelectedStory();
                });
            }
            else
            {
                LoadConstructionPatchesAndSendSelectedStory();
            }
        }

        /// <summary>
        /// Last step of the chain. It drops the patching handler, loads every construction patch
        /// asset, and only in that completion callback sends the unlock command with the static
        /// SelectedStory and this screen's chunk id.
        /// </summary>
        private void LoadConstructionPatchesAndSendSelectedStory()
        {
            // unsubscribe
            if(patchingEndEvent != 0)
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.PATCHING_UNLOCKED_ASSETS_COMPLETE, patchingEndEvent);
            }
            
            GameData gameData = Service.Get<GameData>();

            if(gameData == null)
            { 
                Log.Error("Missing game data");
                return;
            }

            gameData.LoadAllConstructionPatchAssets(
                () => 
                {
                    SendSelectStoryCommandToServer(SelectedStory, this.chunkUnlockedId);
                });
        }

        /// <summary>
        /// Sends the unlock-and-collect command for story and applies the reply, which always
        /// clears SelectedStory. A non-zero status logs and closes the given movie screen. Status 0
        /// records a BI unlock action with the player's scalar for the story, finishes the chest
        /// collect when chunkUnlockedId is non-zero, and starts the story movie on the given
        /// screen. OnCompleteCallback runs in both cases, after the rest.
        /// </summary>
        public static void SendSelectStoryCommandToServer(string story, long chunkUnlockedId, MoviePlayerScreen screen = null, System.Action OnCompleteCallback = null)
        {
            var cmd = new PlayerContentUnlockAndCollectCommand(story, chunkUnlockedId, Service.Get<GamePlayer>().PlayerId, new AbstractCommand<PlayerContentUnlockAndCollectRequest, PlayerContentUnlockAndCollectResponse>.OnCompleteCallback((PlayerContentUnlockAndCollectResponse response) =>
            {
                SelectedStory = string.Empty;

                if (response.Status != 0)
                {
                    Log.Error("Failed to unlock content and collect. Status Code: {0} ", response.Status);

                    if (screen != null)
                    {
                        screen.Close();
                    }
                }
                else
                {
                    var player = Service.Get<PlayerData>();

                    int adventureScalarValue = player.GetScalar(story);

                    BI bi = Service.Get<BI>();

                    bi.SendContentGroupUnlockAction( story, adventureScalarValue.ToString() );

                    // 0 means no chest entity; otherwise the id is the entity's server instance
                    // id, and FinishCollect receives the rewards from the reply.
                    if(chunkUnlockedId != 0)
                    {
                        // Get the entity by the active job id that we sent back
                        Entity entity = Service.Get<Location>().GetEntityByServerInstanceId(chunkUnlockedId);

                        // Finish the collect so that the chest will change to the appropriate state
                        entity.StateMachine.FinishCollect(response.Rewards());
                    }    

                    if (screen != null)
                    {
                        screen.StartStoryMovie(story);
                    }
                }

                if (OnCompleteCallback != null)
                    OnCompleteCallback();
            }));

            // Sync hands the command to the server API; the callback above runs with the response.
            Service.Get<IServerAPI>().Sync(cmd);
        }

        /// <summary>
        /// In the newer layout the title depends on how many stories are unlocked: zero picks the
        /// first story string, and one or more picks the general one. The older layout always uses
        /// the general string.
        /// </summary>
        private void InitializeUITitleText()
        {
            if (isUpdatedVersion)
            {
                IEnumerable<ContentGroupItem> unlocked = ContentGroupTable.GetUnlockedItems();		
                bool isFirstToSelectStory = true;

                isFirstToSelectStory = unlocked.Count() == 0;

                Text text;
                if (this.TryGetElement<Text>(UI_TITLE_TEXT, out text))
                {
                    //Use a '1st story text' to prevent Tw1 from progressing further without selecting a story
                    if (isFirstToSelectStory)
                        text.text = Service.Get<StringData>().GetString(UI_FIRST_TITLE_STRING); //Choose Your First Story
                    else
                        text.text = Service.Get<StringData>().GetString(UI_TITLE_STRING); //Choose A Story
                }
            }
            else
            {
                Text text;
                if (this.TryGetElement<Text>(UI_TITLE_TEXT, out text))
                {
                    text.text = Service.Get<StringData>().GetString(UI_TITLE_STRING);
                }
            }
        }

        /// <summary>
        /// Start runs before Clear so the container is set up before being emptied. Only locked
        /// content groups get tiles, and in the newer layout a non-selectable coming soon tile goes
        /// last. FitContents then sizes the grid to the tiles added.
        /// </summary>
        private void LoadContentGroupIP()
        {
            // Load content group entries
            this.ipContainer = this.GetElement<ItemContainer>(STORY_GRID);
            this.ipContainer.Start();
            this.ipContainer.Clear();

            IEnumerable<ContentGroupItem> items = ContentGroupTable.GetLockedItems();
            foreach (ContentGroupItem item in items)
            {
                UXContentGroupItem cgItem = new UXContentGroupItem(this.ipContainer, this, item);
                this.ipContainer.AddItem(cgItem, false);
            }

            if (isUpdatedVersion)
            {
                UXComingSoonItem newContent = new UXComingSoonItem(this.ipContainer, this);
                this.ipContainer.AddItem(newContent, false);
            }

            this.ipContainer.FitContents(true);
        }

        /// <summary>
        /// Called by a tile's button, and only the first call proceeds. It records the uid in
        /// SelectedStory and begins loading the story's in-game assets. The newer layout then hides
        /// the clicked tile and animates a copy from its position, while the older layout sets the
        /// modal cookie, turns off the tutorial arrow and input shroud, and closes at once.
        /// </summary>
        public void SelectStory(ContentGroupItem cg, Transform storyItem, AnimationClip clip)
        {
            if(this.storyItemSelected)
            {
                return;
            }
            this.storyItemSelected = true;

            if (this.audioManager != null)
            {
                this.audioManager.PlaySound("UI/Button", string.Empty);
            }

            StoryMenuScreen.SelectedStory = cg.Uid;

            Princess.Utils.Service.Get<Princess.Game.Player.GamePlayer>().LoadInGameAssets(cg.Uid);

            if (isUpdatedVersion)
            {
                storyItem.gameObject.SetActive(false);

                InitializeAndPlaySelectedStory(storyItem.position, cg, clip);
            }
            else // old version of this screen is in use
            {
                if (!string.IsNullOrEmpty(cg.Uid))
                {
                    this.ModalResultCookie = cg.Uid;

                    GamePlayer player = Service.Get<GamePlayer>();
                    if(player != null)
                    {
                        TutorialModule tm = player.GetModule<TutorialModule>();
                        if(tm != null)
                        {
                            tm.DisableTutorialArrow();
                            tm.DisableInputShroud();
                        }
                    }

                    // set the boolean value to default before closing
                    ScreenBase.skipIntroAndOutroAnimations = false;

                    this.Close(true);
                }
            }
        }

        /// <summary>
        /// If the panel or screen animator is missing, the screen closes straight away. Otherwise
        /// the panel is filled and tweened for TWEEN_TO_DURATION seconds, then the screen state
        /// plays and a timed event of that state's clip length closes the screen, so the close
        /// lands when the animation ends.
        /// </summary>
        private void InitializeAndPlaySelectedStory(Vector3 pos, ContentGroupItem cg, AnimationClip clip)
        {
            if (selectedStoryItem == null || this.screenAnimator == null)
            {
                Log.Error("InitializeAndPlaySelectedStory - null objects.  Will finish story selection without tween animation.");
                FinishStorySelectClose(cg.Uid);
                return;
            }

            if (this.audioManager != null)
            {
                this.audioManager.PlaySound("UI/IPSelect", string.Empty);
            }

            this.selectedStoryItem.Initialize(pos, cg, clip);

            this.selectedStoryItem.TweenTo(this.selectedStoryItem.TweenToPosition, this.TWEEN_TO_DURATION, () =>
            {
                float clipLength = Utilities.GetAnimationClipLength(this.screenAnimator, SCREEN_SELECTED_STORY_STATE);
                this.screenAnimator.Play(SCREEN_SELECTED_STORY_STATE);

                Service.Get<GameEvents>().StartTimedEvent(clipLength,
                    () =>
                    {
                        FinishStorySelectClose(cg.Uid);
                    });
            });
        }

        /// <summary>
        /// Puts the uid in ModalResultCookie so SelectContent receives it on close; an empty uid
        /// leaves the screen open.
        /// </summary>
        private void FinishStorySelectClose(string cgUid)
        {
            if (!string.IsNullOrEmpty(cgUid))
            {
                this.ModalResultCookie = cgUid;
                
                GamePlayer player = Service.Get<GamePlayer>();
                if(player != null)
                {
                    TutorialModule tm = player.GetModule<TutorialModule>();
                    if(tm != null)
                    {
                        tm.DisableTutorialArrow();
                        tm.DisableInputShroud();
                    }
                }

                // set the boolean value to default before closing
                ScreenBase.skipIntroAndOutroAnimations = false;

                this.Close(true);
            }
        }

        /// <summary>
        /// Tears down the item factory and icons, then removes the sprite page added in
        /// OnScreenLoaded when both it and the SpriteManager exist.
        /// </summary>
        public override void DestroyScreen()
        {
            this.DestroyFactory();
            
            this.UnloadAllIcons();

            SpriteManager sMgr = Service.Get<SpriteManager>();

            if (sMgr != null && this.spritePage != null)
            {
                sMgr.RemoveSpritePage(this.spritePage);
            }
        }

        /// <summary>
        /// Drives the large copy of a chosen story that moves from its grid tile to the panel's
        /// place in the prefab. Its element lookups go through the owning screen rather than
        /// through a tile.
        /// </summary>
        public class UXSelectedStoryItem
        {
            private const string SELECT_BUTTON = "story_unlock_button";
            private const string ITEM_IMAGE = "tween_ip_story_image";
            private const string ITEM_STORY_TEXT = "tween_story_title_text";
            private const string ITEM_DESCRIPTION_TEXT = "tween_story_desc_text";
            private const string IP_SELECT_LOOP_STATE = "ipSelectLoop";

            // Components
            private Animator animator;
            /// <summary>
            /// Wraps the panel animator's controller so the loop state can play the clip taken from
            /// the clicked tile.
            /// </summary>
            private AnimatorOverrideController overrideController = new AnimatorOverrideController();
            private Vector3 tweenToPosition;
            private GameObject storySelectedObj;
            private AwesomeTweenVector3 storySelectedObjTweener;
            private StoryMenuScreen screen;

            /// <summary>
            /// The element's starting position becomes the tween target, and the element stays
            /// hidden until Initialize.
            /// </summary>
            public UXSelectedStoryItem(GameObject root, StoryMenuScreen screen)
            {
                this.storySelectedObj = root;
                this.screen = screen;
                this.tweenToPosition = root.transform.position;
                root.SetActive(false);
            }

            public Vector3 TweenToPosition
            {
                get { return tweenToPosition; }
            }

            public void SetPosition(Vector3 pos)
            {
                this.storySelectedObj.transform.position = pos;
            }

            /// <summary>
            /// Shows the panel at the clicked tile's position. When a container and a clip both
            /// exist and the container has an Animator, the loop state's clip is replaced through
            /// the override controller. Icon, title and description are filled only if the select
            /// button element is found.
            /// </summary>
            public void Initialize(Vector3 pos, ContentGroupItem cg, AnimationClip clip)
            {
                storySelectedObj.SetActive(true);
                storySelectedObj.transform.position = pos;

                var selectedContainer = screen.GetElement(STORY_SELECTED_CONTAINER);
                if (selectedContainer != null && clip != null)
                {
                    this.animator = selectedContainer.GetComponent<Animator>();
                    if(this.animator != null)
                    {
                        this.overrideController.runtimeAnimatorController = this.animator.runtimeAnimatorController;
                        this.animator.runtimeAnimatorController = this.overrideController;
                        this.overrideController[IP_SELECT_LOOP_STATE] = clip;
                    }
                }

                var storyUnlockButton = screen.GetElement(SELECT_BUTTON);
                if (storyUnlockButton != null)
                {
                    var imageObj = screen.GetElement(ITEM_IMAGE);
                    var image = imageObj.GetComponent<Image>();
                    if (image != null)
                    {
                        screen.LoadIcon(image, "UI/Textures/story_ip/" + cg.Icon, true);
                    }

                    var textObject = screen.GetElement(ITEM_STORY_TEXT);
                    var text = textObject.GetComponent<Text>();
                    if(text != null)
                    {
                        text.text = cg.Title;
                    }

                    var descObj = screen.GetElement(ITEM_DESCRIPTION_TEXT);
                    var desc = descObj.GetComponent<Text>();
                    if (desc != null)
                    {
                        desc.text = cg.Description;
                    }
                }
            }

            /// <summary>
            /// Does nothing once the element is gone. A running tween is cleared first so two
            /// tweens never move the element at once; the new one eases in and out to pos and calls
            /// onFinished at the end.
            /// </summary>
            public void TweenTo(Vector3 pos, float duration, Action onFinished)
            {
                if (this.storySelectedObj == null)
                {
                    return;
                }

                if(this.storySelectedObjTweener != null)
                {
                    this.storySelectedObjTweener.Clear();
                }

                this.storySelectedObjTweener = AwesomeTweenVector3.Create(this.storySelectedObj, pos, duration, AwesomeTweenVector3.Method.EaseInOut,
                                                                        () => { return this.storySelectedObj.transform.position; },
                                                                        (val) => { this.storySelectedObj.transform.position = val; },
                                                                        onFinished);
            }
        }

        /// <summary>
        /// Shared base for grid tiles. It wraps the tile animator in an override controller, loads
        /// a loop clip into a named state, and unloads that clip when the tile unloads. The
        /// ContentGroupItem argument is not kept here.
        /// </summary>
        public class BaseContentGroupItem : ContainerItem<StoryMenuScreen>
        {
            public Animator animator;
            public AnimatorOverrideController overrideController = new AnimatorOverrideController();
            private string animationPath;

            public BaseContentGroupItem(ItemContainer itemGrid, StoryMenuScreen screen, ContentGroupItem cgItem, string elementId)
                : base(elementId, itemGrid, screen)
            {

            }

            protected override void BuildMainElements()
            {
                // Do nothing. Derived classes will implement this.
            }

            /// <summary>
            /// Finds the tile's Animator under elementId and wraps its controller once; it returns
            /// early if the controller is already wrapped or if there is none to wrap.
            /// </summary>
            public void OverrideBaseController(ItemContainer container, string elementId)
            {
                var itemContainer = container.GetSubElement(elementId, STORY_ITEM_CONTAINER);
                if(itemContainer != null)
                {
                    this.animator = itemContainer.GetComponent<Animator>();
                }

                if(this.animator.runtimeAnimatorController == this.overrideController)
                {
                    return;
                }

                if (this.animator.runtimeAnimatorController == null)
                {
                    return;
                }

                this.overrideController.runtimeAnimatorController = this.animator.runtimeAnimatorController;
                this.animator.runtimeAnimatorController = overrideController;
            }

            /// <summary>
            /// Empty names are ignored. The clip path is "UI/" plus the name. Local loading is used
            /// when the screen loads as a resource, as this screen does, and bundle loading is used
            /// otherwise. The clip arrives through a callback, so the override is set only once it
            /// loads.
            /// </summary>
            public void LoadContentGroupLoopAnimation(string anim, string state)
            {
                if (string.IsNullOrEmpty(anim))
                {
                    return;
                }

                this.animationPath = "UI/" + anim;
                if(this.screen.LoadAsResource)
                {
                    Service.Get<AssetManager>().LoadLocalAsset<AnimationClip>(this.animationPath, (clip) =>
                    {
                        OnAnimationLoaded(clip, state);
                    });
                }
                else
                {
                    Service.Get<AssetManager>().LoadAsset<AnimationClip>(this.animationPath, (AssetEntry e, AnimationClip clip) =>
                    {
                        OnAnimationLoaded(clip, state);
                    });
                }
            }

            /// <summary>
            /// The clip is assigned even when null, after the failure is logged.
            /// </summary>
            private void OnAnimationLoaded(AnimationClip clip, string state)
            {
                if (clip == null)
                {
                    Log.Error("StoryMenuScreen::LoadContentGroupLoopAnimation - Failed to load asset {0} animation: {1}", state, this.animationPath);
                }
                this.overrideController[state] = clip;
            }

            /// <summary>
            /// Releases the loop clip this tile loaded, if any.
            /// </summary>
            protected override void OnUnload()
            {
                base.OnUnload();

                if (!string.IsNullOrEmpty(this.animationPath))
                {
                    Service.Get<AssetManager>().UnloadAsset(this.animationPath, true);
                }
            }
        }

        /// <summary>
        /// Last tile in the newer layout. It shows a fixed icon and title, hides the start image
        /// and gets no click listener, so it cannot be selected.
        /// </summary>
        public class UXComingSoonItem : BaseContentGroupItem
        {
            private const string COMING_SOON_ITEM = "content_group_item_coming_soon";
            private const string ITEM_IMAGE = "ip_story_image";
            private const string ITEM_STORY_TEXT = "story_title_text";

            private const string UI_TITLE_STRING_ID = "su_str_more_enchanted_tales";

            private const string COMING_SOON_LOOP_ANIM = "Prefab/IPSelectScreen/ipAnimations/comingSoonLoop";
            private const string COMING_SOON_IP_IMAGE = "comingSoonIp";
            private const string IP_SELECT_LOOP_STATE = "ipSelectLoop";

            private const string START_BUTTON = "story_unlock_image";

            public UXComingSoonItem(ItemContainer itemGrid, StoryMenuScreen screen)
                : base(itemGrid, screen, null, COMING_SOON_ITEM)
            {
            }

            private void InitializeMainElements()
            {
                GameObject image = this.Container.GetSubElement(elementId, START_BUTTON);
                if (image != null)
                {
                    image.SetActive(false);
                }

                Image icon = this.Container.GetSubElement<Image>(elementId, ITEM_IMAGE);
                if (icon != null)
                {
                    LoadIcon(icon, "UI/Textures/story_ip/" + COMING_SOON_IP_IMAGE);
                }

                Text title = this.Container.GetSubElement<Text>(elementId, ITEM_STORY_TEXT);
                if (title != null)
                {
                    title.text = Service.Get<StringData>().GetString(UI_TITLE_STRING_ID);
                }
            }

            /// <summary>
            /// Unlike story tiles, this tile always wraps its animator and loads its fixed loop
            /// clip, whatever the layout.
            /// </summary>
            protected override void BuildMainElements()
            {
                this.InitializeMainElements();

                this.OverrideBaseController(this.Container, this.elementId);

                this.overrideController.name = string.Format("{0}_AnimationOverride", "coming_soon");

                this.LoadContentGroupLoopAnimation(COMING_SOON_LOOP_ANIM, IP_SELECT_LOOP_STATE);
            }
        }

        /// <summary>
        /// Tile for one locked story. Its element id is the prefix plus the story uid, so each
        /// story's sub elements are found under a distinct id.
        /// </summary>
        public class UXContentGroupItem : BaseContentGroupItem
        {
            private const string CONTENT_GROUP_ITEM_PREFIX = "content_group_item_";
            private const string ITEM_IMAGE = "ip_story_image";
            private const string ITEM_STORY_TEXT = "story_title_text";
            private const string ITEM_DESCRIPTION_TEXT = "story_desc_text";
            private const string ITEM_BUTTON_TEXT = "unlock_text";
            private const string IP_SELECT_LOOP_STATE = "ipSelectLoop";

            private const string ITEM_BUTTON_STRING_UID = "ip_select_unlock_text";

            private ContentGroupItem item;

            public UXContentGroupItem(ItemContainer itemGrid, StoryMenuScreen screen, ContentGroupItem cgItem)
                : base(itemGrid, screen, cgItem, CONTENT_GROUP_ITEM_PREFIX + cgItem.Uid)
            {
                this.item = cgItem;
            }

            /// <summary>
            /// The loop clip override is set up only in the newer layout.
            /// </summary>
            protected override void BuildMainElements()
            {
                this.InitializeMainElements();

                if (screen.isUpdatedVersion)
                {
                    this.OverrideBaseController(this.Container, this.elementId);

                    this.overrideController.name = string.Format("{0}_AnimationOverride", this.item.Uid);
                    this.LoadContentGroupLoopAnimation(this.item.LoopAnimationClip, IP_SELECT_LOOP_STATE);
                }
            }

            /// <summary>
            /// Fills icon, title, description and button text from the story row, then hooks the
            /// select button to SelectStory.
            /// </summary>
            private void InitializeMainElements()
            {
                Image icon = this.Container.GetSubElement<Image>(elementId, ITEM_IMAGE);
                LoadIcon(icon, "UI/Textures/story_ip/" + this.item.Icon);

                Text title = this.Container.GetSubElement<Text>(elementId, ITEM_STORY_TEXT);
                title.text = this.item.Title;

                Text desc = this.Container.GetSubElement<Text>(elementId, ITEM_DESCRIPTION_TEXT);
                desc.text = this.item.Description;

                Text unlockedButtonText = this.Container.GetSubElement<Text>(elementId, ITEM_BUTTON_TEXT);
                unlockedButtonText.text = Service.Get<StringData>().GetString(ITEM_BUTTON_STRING_UID);

                Button button = this.Container.GetSubElement<Button>(this.elementId, SELECT_BUTTON);
                button.onClick.AddListener(SelectStory);
            }

            /// <summary>
            /// Passes the screen the tile's transform, whose position starts the tween, and the
            /// clip currently in the tile's loop state override.
            /// </summary>
            private void SelectStory()
            {                
                this.screen.SelectStory(item, this.GameObject.transform, this.overrideController[IP_SELECT_LOOP_STATE]);
            }
        }
    }
}
