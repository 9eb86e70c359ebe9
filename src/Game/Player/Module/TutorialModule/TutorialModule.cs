using Boomlagoon.JSON;
using Princess.Game.Asset;
using Princess.Game.Cameras;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Server.Commands;
using Princess.Game.World;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Plugin;
using Princess.Plugin.Kochava;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.GUI;
using Princess.Utils.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Princess.Game.Server.Veltanor;

namespace Princess.Game.Player.Module.TutorialModule
{
    public partial class TutorialModule : Module<GamePlayer>, IDebugGUI, IPersistable, IJsonSerializable
    {
        #region Constants

        /// <summary> Prefab filepath for the animated UI arrow used by a tutorial segment.</summary>
        private const string TUTORIAL_ARROW_PREFAB_PATH = "UI/Prefab/tutorial/ui_tutorial_drag";

        /// <summary>Json key for the tutorial content group.</summary>
        private const string PERSIST_KEY_TUTORIAL_CONTENT_GROUP = "contentGroupUid";
        /// <summary>Json key for the tutorial data filename for the tutorial passed in from the server.</summary>
        private const string PERSIST_KEY_TUTORIAL_FILENAME = "currentTutorialGroupUid";
        /// <summary>Json key for the tutorial data version number for the tutorial passed in from the server.</summary>
        private const string PERSIST_KEY_TUTORIAL_VERSION = "currentTutorialGroupState";

        #endregion // Constants

        #region Fields

        /// <summary>Dialog screen that is used throughout the tutorial.</summary>
        private IntroductionScreen dialogScreen;

        /// <summary>Active UI Tutorial Arrow.</summary>
        private UITutorialGuidance uiGuidance;

        /// <summary>Event handler id for screen added event.</summary>
        private int screenAddedEventId;

        /// <summary>Event handler id for screen removed event.</summary>
        private int screenRemovedEventId;

        /// <summary> If tutorial is hidden for the level up. </summary>
        private bool tutorialHiddenForLevelUp;

        /// <summary>Factories for the tutorial segments, by segment type.</summary>
        public Dictionary<TutorialType, System.Func<TutorialSegment>> creators = new Dictionary<TutorialType, System.Func<TutorialSegment>>();

        /// <summary>All tutorial groups of this tutorial.</summary>
        private List<TutorialGroup> tutorialGroups = new List<TutorialGroup>();

        /// <summary>Index of the currently active tutorial group.</summary>
        private int currentTutorialGroupIndex = -1;

        #endregion // Fields

        #region Constructors

        public TutorialModule() { }

        #endregion // Constructors

        #region Properties

        /// <summary>
        /// Filename for the tutorial data coming from the server.  For validating we are on the same tutorial if the app restarts.
        /// </summary>
        public string InitialTutorialFilename { get; private set; }

        /// <summary>
        /// Version number for the tutorial data coming from the server.  For validating we are on the same tutorial if the app restarts.
        /// </summary>
        public int InitialVersionNumber { get; private set; }

        /// <summary>
        /// The content group that this tutorial recently ran on.
        /// </summary>
        public string ContentGroup { get; private set; }

        /// <summary>
        /// The tutorial data version number, incremented when updating the tutorial data file.  Used for migration reasons.
        /// </summary>
        public int VersionNumber { get; private set; }

        /// <summary>
        /// List of min rewards to grant the player on completion of the tutorial.
        /// </summary>
        public List<string> EndMinRewards { get; private set; }

        /// <summary>
        /// List of set rewards to grant the player on completion of the tutorial.
        /// </summary>
        public List<string> EndSetRewards { get; private set; }

        /// <summary>
        /// The currently active tutorial group.
        /// </summary>
        public TutorialGroup ActiveGroup
        {
            get
            {
                if (tutorialGroups != null
                    && tutorialGroups.Count > 0
                    && currentTutorialGroupIndex >= 0
                    && currentTutorialGroupIndex < tutorialGroups.Count)
                {
                    return tutorialGroups[currentTutorialGroupIndex];
                }

                return null;
            }
        }

        /// <summary>
        /// The currently active tutorial segment.
        /// </summary>
        public TutorialSegment ActiveSegment
        {
            get
            {
                if (ActiveGroup != null)
                {
                    return ActiveGroup.ActiveSegment;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns how many tutorial groups we have for this tutorial.
        /// </summary>
        public int TutorialGroupCount
        {
            get { return tutorialGroups != null ? tutorialGroups.Count : 0; }
        }

        #endregion // Properties

        #region Public

        /// <summary>
        /// Registers a factory for the given segment type.
        /// </summary>
        public void RegisterSegment<T>(TutorialType name) where T : TutorialSegment, new()
        {
            // Dictionary.Add throws on a duplicate key, so each TutorialType may be registered
            // only once; calling Attach a second time on the same module would throw here.
            creators.Add(name, () => new T());
        }

        /// <summary>
        /// Called when this module has just been attached to the player.
        /// </summary>
        public override void Attach()
        {
            base.Attach();

            // Reimplemented here so that the content group uid is valid when this module is de-serialized.
            ContentGroup = string.Empty;

            // Segments are built from these factories by type, so any TutorialType that has no
            // entry here has no segment class to build.
            RegisterSegment<UITutorialSegment>(TutorialType.InteractWithUI);
            RegisterSegment<EntityTutorialSegment>(TutorialType.InteractWithEntity);
            RegisterSegment<HudTutorialSegment>(TutorialType.InteractWithHud);
            RegisterSegment<ClickAnywhereTutorialSegment>(TutorialType.ClickAnywhere);
            RegisterSegment<PlaceEntityAtLocationSegment>(TutorialType.PlaceEntityAtLocation);
            RegisterSegment<PanCameraToLocationSegment>(TutorialType.PanCameraToLocation);
        }

        /// <summary>
        /// Given the content group key, find the data filename and version number from the content group data.
        /// </summary>
        public void LoadTutorial()
        {
            // If we don't know our content group, grab the first available.
            if (string.IsNullOrEmpty(ContentGroup))
            {
                // Find first unlocked and start tutorial on that
                var groups = Service.Get<GameData>().GetItemsByType<ContentGroupItem>();
                // The first content group that is not locked wins, in whatever order GameData
                // returns them; a saved ContentGroup always skips this search.
                foreach (var group in groups)
                {
                    if (!group.IsLocked)
                    {
                        ContentGroup = group.Uid;
                        break;
                    }
                }
            }

            // If we still dont know our content group, error out.
            if (string.IsNullOrEmpty(ContentGroup))
            {
                Log.Error("No unlocked content group for tutorial");
                return;
            }

            // Get content group item.
            var data = Service.Get<GameData>().GetItem<ContentGroupItem>(ContentGroup);
            if (data == null)
            {
                Log.Error("Unable to find content group item: {0}", ContentGroup);
                return;
            }

            // Load tutorial json, then fill in tutorial data.
            string tutorialFilepath = "Design/Data/Tutorials/" + data.TutorialFilename;
            // The callback may run after this method has returned, so the tutorial is not set up
            // when LoadTutorial returns.
            JsonUtils.LoadJsonAsset(tutorialFilepath, delegate(JSONObject tutorialData)
            {
                if (tutorialData == null)
                {
                    Log.Error("Unable to load tutorial data file: {0}", tutorialFilepath);
                    return;
                }

                // On a fresh start InitialTutorialFilename is null, so no check is done; after a
                // restart the values loaded from the save are compared with the current data file.
                InitTutorialWithJsonData(tutorialData, data, InitialTutorialFilename, InitialVersionNumber);

                // memory management
                Service.Get<AssetManager>().UnloadAsset(tutorialFilepath, true);
            });
        }

        /// <summary>
        /// Given Json data passed from the server, initialize the tutorial.
        /// </summary>
        /// <param name="data">JSON data for the tutorial received from the server or passed in from the LoadTutorial method.</param>
        /// <param name="verifyTutorialFilename">If not null, will verify the filename and version number match the filename and version number that the server passed down.</param>
        /// <param name="verifyTutorialVersionNumber">If not null, will verify the filename and version number match the filename and version number that the server passed down.</param>
        /// <param name="contentGroupItem">The content group item we are running this tutorial on top of.</param>
        public void InitTutorialWithJsonData(JSONObject data, ContentGroupItem contentGroupItem, string verifyTutorialFilename = null, int verifyTutorialVersionNumber = 0)
        {
            (this as IJsonSerializable).FromJson(data);

            if (verifyTutorialFilename != null)
            {
                // A change in either the data filename or its version number since the tutorial
                // began counts as a mismatch, and the tutorial is aborted rather than resumed
                // partway through different steps.
                if (!verifyTutorialFilename.Equals(contentGroupItem.TutorialFilename) || verifyTutorialVersionNumber != VersionNumber)
                {
                    Log.Error(
                        "Current tutorial data is not the same file/version that the tutorial was started with: {0}/{1} and {2}/{3}.  Aborting tutorial.",
                        verifyTutorialFilename, contentGroupItem.TutorialFilename, verifyTutorialVersionNumber, VersionNumber);
                    AbortTutorial();
                    return;
                }
            }

            // for restarts
            InitialTutorialFilename = contentGroupItem.TutorialFilename;
            // These are written only after the check has passed, so the next save records the file
            // and version that actually ran.
            InitialVersionNumber = VersionNumber;

            // load ui resources, then start the tutorial proper
            uiGuidance = new UITutorialGuidance(delegate
            {
                // The dialog screen is created only once the guidance assets are ready, and the
                // scalar watchers and screen handlers are hooked only once the dialog has loaded,
                // so no group can start before its UI exists.
                dialogScreen = new IntroductionScreen();
                dialogScreen.ScreenLoadedEvent += delegate
                {
                    // Start if the tutorial group changes
                    Service.Get<PlayerData>().RegisterScalarUpdate("tutorial_group_index", delegate(string newValue, string oldValue, string updateUid, int bindId)
                    {
                        // True is passed here so that a live change of group index can jump
                        // straight to a segment; the first start below passes false and skips the
                        // start delay instead.
                        OnTutorialScalarChanged(true);
                    });
                    // Restart if the tutorial is reset
                    Service.Get<PlayerData>().RegisterScalarUpdate("tutorial_complete", delegate(string newValue, string oldValue, string updateUid, int bindId)
                    {
                        OnTutorialCompleteChanged();
                    });
                    GameEvents gameEvents = Service.Get<GameEvents>();
                    screenAddedEventId = gameEvents.AddEventHandler(GameEventType.SCREEN_ADDED, OnScreenAddedEvent);
                    screenRemovedEventId = gameEvents.AddEventHandler(GameEventType.SCREEN_REMOVED, OnScreenRemovedEvent);
                    // The first call happens by hand because the scalar callbacks fire only on
                    // later changes to the value.
                    OnTutorialScalarChanged(false, true);
                };
                dialogScreen.Load();
            });
        }

        /// <summary>
        /// When the tutorial group index changes, end the current group and start the next.
        /// </summary>
        private void OnTutorialScalarChanged(bool skipToSegment, bool skipSegmentStartDelay = false)
        {
            // A tutorial_complete value of zero means the tutorial is finished (ApplyEndRewards
            // writes 0), so no group is started.
            if (Service.Get<PlayerData>().GetScalar("tutorial_complete") == 0)
            {
                return;
            }

            int newGroupIndex = Service.Get<PlayerData>().GetScalar("tutorial_group_index");
            // Repeated updates with the same index are ignored, which keeps the group that is
            // already running from being ended and restarted.
            if (newGroupIndex == currentTutorialGroupIndex)
            {
                return;
            }

            Log.Info("TutorialModule: changing tutorial group from {0} to {1}", currentTutorialGroupIndex, newGroupIndex);

            // While the level-up screen is open, the group has already been ended by
            // OnScreenAddedEvent, so it is neither ended a second time nor started here; the index
            // still moves, and the new group starts when the screen closes.
            if (ActiveGroup != null && !tutorialHiddenForLevelUp)
            {
                ActiveGroup.End();
            }

            currentTutorialGroupIndex = newGroupIndex;

            if (ActiveGroup != null && !tutorialHiddenForLevelUp)
            {
                ActiveGroup.Start(skipSegmentStartDelay, skipToSegment);
            }
        }

        /// <summary>
        /// When the tutorial completes, clean up the current group and segment.
        /// </summary>
        private void OnTutorialCompleteChanged()
        {
            // This is reached whenever tutorial_complete changes, both on completion and on a
            // reset, and tears down all of the tutorial UI.
            if (ActiveGroup != null && !tutorialHiddenForLevelUp)
            {
                ActiveGroup.End();
            }

            // Setting the index to -1 makes ActiveGroup null, so any later index change counts as
            // a change and starts a group.
            currentTutorialGroupIndex = -1;

            if (uiGuidance != null)
            {
                uiGuidance.Detach();
                uiGuidance.Destroy();
            }

            if (dialogScreen != null)
            {
                dialogScreen.Close(true);
                dialogScreen = null;
            }

            // We already have our player so lets just reinit.
            if (Service.Get<GamePlayer>() != null)
            {
                // The in-game assets are reloaded with the player that already exists instead of
                // creating a new one.
                Service.Get<GamePlayer>().LoadInGameAssets(string.Empty);
            }

            // Track tutorial complete through plugin
            KochavaPlugin plugin = Service.Get<PluginManager>().GetPlugin<KochavaPlugin>();
            if (plugin != null)
            {
                // The event is fired only when the Kochava plugin is present.
                Kochava.FireEvent("tutorialComplete", "1");
            }
        }

        /// <summary>
        /// On level up hide the tutorial while it is active.
        /// </summary>
        private void OnScreenAddedEvent(params object[] args)
        {
            if (args != null && args.Length >= 1)
            {
                // args[0] is cast directly to string, so a screen event whose first argument is
                // not a string throws here.
                string screenType = (string)args[0];
                if (screenType == "LevelUpScreen")
                {
                    if (ActiveGroup != null)
                    {
                        // The group is ended but the index is kept, so the same group can be
                        // restarted when the level-up screen closes.
                        ActiveGroup.End();
                    }

                    tutorialHiddenForLevelUp = true;
                }
            }
        }

        /// <summary>
        /// If the level up screen was closed, restore tutorial
        /// </summary>
        private void OnScreenRemovedEvent(params object[] args)
        {
            if (args != null && args.Length >= 1)
            {
                string screenType = (string)args[0];
                // Checking the flag means a level-up screen that closes without having hidden the
                // tutorial does not restart a group.
                if (screenType == "LevelUpScreen" && tutorialHiddenForLevelUp)
                {
                    tutorialHiddenForLevelUp = false;

                    if (ActiveGroup != null)
                    {
                        // The group restarts with its start delay skipped.
                        ActiveGroup.Start(false, true);
                    }
                }
            }
        }

        /// <summary>
        /// For highlighting.
        /// </summary>
        public string GetScreenTutorialObjective(string screen)
        {
            if (ActiveSegment != null && ActiveSegment.Type == TutorialType.InteractWithUI)
            {
                UITutorialSegment uiTut = ActiveSegment as UITutorialSegment;
                if (uiTut != null)
                {
                    // An empty string is returned when the active UI segment targets some other
                    // screen, so callers highlight nothing.
                    if (uiTut.Screen == screen)
                    {
                        return uiTut.Objective;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// For getting the current scroll view id for a UITutorialSegment.
        /// </summary>
        public string GetScreenTutorialScrollViewUid()
        {
            if (ActiveSegment != null && ActiveSegment.Type == TutorialType.InteractWithUI)
            {
                UITutorialSegment uiTut = ActiveSegment as UITutorialSegment;
                if (uiTut != null)
                {
                    return uiTut.ScrollViewUid;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// For highlighting.
        /// </summary>
        public string GetEntityTutorialObjective()
        {
            if (ActiveSegment != null && ActiveSegment.Type == TutorialType.InteractWithEntity)
            {
                return ActiveSegment.Objective;
            }
            return string.Empty;
        }

        /// <summary>
        /// Filter input going to an entity.
        /// </summary>
        public bool FilterInput(Entity entity, EntityTutorialSegment.InteractionType type)
        {
            // The return value is true when input should be blocked: with no active entity
            // segment, every entity interaction is blocked.
            EntityTutorialSegment activeSegment = ActiveSegment as EntityTutorialSegment;
            if (activeSegment != null && activeSegment.Active)
            {
                // Either the main objective or the alternate objective uid lets input through; any
                // other entity is blocked.
                if (entity.UID != activeSegment.Objective && entity.UID != activeSegment.AlternateObjective)
                {
                    return true;
                }
                //Added a check to disable tapping Entity while entity is building during tutorial
                if (entity.HasStateMachine && entity.StateMachine.CurrentState == World.EntityStates.EntityState.Uninitialized)
                {
                    return true;
                }

                // The right entity with the wrong kind of interaction is still blocked.
                if (type != activeSegment.Interaction)
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Advances the active tutorial group to its next segment.
        /// </summary>
        public void GotoNextSegment(bool completed = true)
        {
            if (ActiveGroup != null)
            {
                ActiveGroup.GotoNextSegment(completed);
            }
        }

        /// <summary>
        /// Called to end the current tutorial group, giving out rewards, and potentially giving out the end min/set rewards.
        /// </summary>
        public void GotoNextGroup()
        {
            // Once the tutorial is complete, no group rewards are given again.
            if (PlayerData.IsTutorialComplete)
            {
                return;
            }

            // Nothing happens until the group's end conditions hold, so an early call neither
            // advances the group nor grants rewards.
            if (ActiveGroup != null && ActiveGroup.EndConditionsSatisfied)
            {
                if (ActiveGroup.Rewards != null)
                {
                    Service.Get<GameData>().GiveRewards(ActiveGroup.Rewards, true);
                }

                int nextGroupIndex = currentTutorialGroupIndex + 1;
                // After the last group, the end rewards are applied instead of moving the index;
                // with 3 groups, finishing index 2 gives 3 >= 3.
                if (nextGroupIndex >= TutorialGroupCount)
                {
                    ApplyEndRewards();
                }
                else
                {
                    // Writing the scalar starts the next group through the tutorial_group_index
                    // watcher rather than by calling it directly.
                    Service.Get<PlayerData>().SetScalar("tutorial_group_index", nextGroupIndex, null, true);
                }
            }
        }

        /// <summary>
        /// Apply the end rewards for the tutorial and set "tutorial_complete" to zero.
        /// </summary>
        private void ApplyEndRewards()
        {
            PlayerData playerData = Service.Get<PlayerData>();
            // The module is fetched from the player rather than using this, so the rewards come
            // from whatever TutorialModule the player holds.
            TutorialModule tutorialModule = Service.Get<GamePlayer>().GetModule<TutorialModule>();

            if (tutorialModule.EndMinRewards != null)
            {
                for (int i = 0; i < tutorialModule.EndMinRewards.Count; i++)
                {
                    int quantity;
                    string uid;
                    GameData.ScalarOperation op;
                    // The parsed op is ignored: min rewards raise a scalar to at least the
                    // quantity, and set rewards always overwrite it.
                    GameData.ParseReward(tutorialModule.EndMinRewards[i], out quantity, out uid, out op);

                    // don't read a future server value here!
                    if (playerData.GetLastKnownServerScalar(uid) < quantity)
                    {
                        playerData.SetScalar(uid, quantity, null, true);
                    }
                }
            }

            if (tutorialModule.EndSetRewards != null)
            {
                for (int i = 0; i < tutorialModule.EndSetRewards.Count; i++)
                {
                    int quantity;
                    string uid;
                    GameData.ScalarOperation op;
                    GameData.ParseReward(tutorialModule.EndSetRewards[i], out quantity, out uid, out op);

                    playerData.SetScalar(uid, quantity, null, true);
                }
            }

            // This is written last so the completion watcher fires only after every end reward has
            // been queued.
            playerData.SetScalar("tutorial_complete", 0, null, true);
        }

        /// <summary>
        /// Turn on the dialog for the tutorial.
        /// </summary>
        /// <param name="text">Tutorial content uid.</param>
        /// <param name="allowClose">If the user can close the dialog themsevles.</param>
        public void EnableTutorialDialog(string text, bool allowClose, string dialoguePositionState)
        {
            if (dialogScreen != null)
            {
                dialogScreen.Enable(text, allowClose, dialoguePositionState);
            }
        }

        /// <summary>
        /// Turn off the dialog for the tutorial.
        /// </summary>
        public void DisableTutorialDialog()
        {
            if (dialogScreen != null)
            {
                dialogScreen.Disable();
            }
        }

        /// <summary>
        /// Show the tutorial arrow for UI elements.
        /// </summary>
        /// <param name="screen">Screen that will be shrouded.</param>
        /// <param name="attachPoint">GameObject that will be used as the attach point for the arrow.</param>
        /// <param name="shroudTarget">GameObject that will be shrouded at the target screen.</param>
        public void EnableTutorialArrow(ScreenBase screen, GameObject attachPoint, GameObject shroudTarget)
        {
            ShowUIShroud(screen, shroudTarget);

            if (uiGuidance != null && uiGuidance.IsReady)
            {
                // With no active segment the arrow falls back to the "tap" animation.
                string guidance = ActiveSegment == null ? "tap" : ActiveSegment.GuidanceAnimation;
                uiGuidance.Attach(attachPoint, guidance);
            }
        }

        /// <summary>
        /// Creates the shroud only, no guidance.
        /// </summary>
        public void ShowUIShroud(ScreenBase screenTarget, GameObject shroudTarget)
        {
            if (ActiveSegment == null)
            {
                return;
            }

            // A target without a RectTransform cannot be masked, so no shroud is shown for it.
            if (shroudTarget == null)
            {
                return;
            }

            RectTransform highlightTarget = shroudTarget.transform as RectTransform;
            if (highlightTarget == null)
            {
                return;
            }

            // One shroud screen is reused, and it is created and loaded only the first time it is
            // needed.
            InputShroudScreen screen = Service.Get<ScreenManager>().GetScreen<InputShroudScreen>();
            if (screen == null)
            {
                screen = new InputShroudScreen();
                screen.Load();
            }

            Log.Info("Setting Shroud Mask: {0}, {1}, {2}", highlightTarget.name, highlightTarget.position, highlightTarget.rect);

            screen.SetTargets(screenTarget, highlightTarget);
        }

        /// <summary>
        /// Creates the shroud only, no guidance. Defaults the mask around the entity.
        /// </summary>
        public void ShowUIShroud(Entity entityTarget)
        {
            // Unlike the UI overload, this entity overload shows a shroud only when the segment's
            // showUIShroud flag is set.
            if (ActiveSegment == null ||
                !ActiveSegment.ShowUIShroud)
            {
                return;
            }

            InputShroudScreen screen = Service.Get<ScreenManager>().GetScreen<InputShroudScreen>();
            if (screen == null)
            {
                screen = new InputShroudScreen();
                screen.Load();
            }

            screen.SetTargets(entityTarget);
        }

        /// <summary>
        /// Hide the tutorial arrow.
        /// </summary>
        public void DisableTutorialArrow()
        {
            if (uiGuidance != null)
            {
                uiGuidance.Detach();
            }
        }

        /// <summary>
        /// Hide the input shroud.
        /// </summary>
        public void DisableInputShroud()
        {
            InputShroudScreen screen = Service.Get<ScreenManager>().GetScreen<InputShroudScreen>();
            if (screen != null)
            {
                // Clearing the targets before hiding leaves no stale mask behind for the next time
                // the shroud is shown.
                screen.SetTargets((Entity)null);
                screen.Visible = false;
            }
        }

        /// <summary>
        /// Hide the tutorial arrow.
        /// </summary>
        public void HideTutorialArrow()
        {
            if (uiGuidance != null)
            {
                uiGuidance.Hide();
            }
        }

        /// <summary>
        /// Query if it is proper to show the speed up screen after collecting the given entity.
        /// </summary>
        public bool ShowSpeedupScreenAfterCollect(string collectedEntityUid)
        {
            if (ActiveGroup == null)
            {
                return false;
            }

            // get speedup entity for the current group. note that the speedup will never be active if the group is not even started!
            string speedupEntity = ActiveGroup.GetSpeedupEntity();

            // No speedup screen is shown when the group has no speedup entity, or when the entity
            // just collected is that speedup entity itself.
            if (string.IsNullOrEmpty(speedupEntity) || speedupEntity == collectedEntityUid)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Restarts the group segments on app pause.
        /// </summary>
        public void RestartGroupOnAppPause()
        {
            if (ActiveGroup == null)
            {
                return;
            }

            ActiveGroup.RestartOnAppPause();
        }
 
        public void CheatCompleteTutorial()
        {
            if (ActiveGroup != null)
            {
                if (ActiveSegment != null)
                {
                    // The segment is ended before the group, so its own delay timer and dialog are
                    // cleared first.
                    ActiveSegment.End();
                }

                if (uiGuidance != null)
                {
                    uiGuidance.Detach();
                    uiGuidance.Destroy();
                }

                ActiveGroup.End();

                // Entity tutorial segment requires some extra cleanup.
                EntityTutorialSegment entityTutorialSegment = ActiveSegment as EntityTutorialSegment;
                if (entityTutorialSegment != null)
                {
                    entityTutorialSegment.RemoveAllListeners();
                }

                // Clearing the list makes ActiveGroup null from here on, whatever the index is.
                tutorialGroups.Clear();
            }

            if (!PlayerData.IsTutorialComplete)
            {
                // The server is told the tutorial is complete only if the player is not already
                // marked as complete.
                AbortTutorial();
            }
        }

        private void AbortTutorial()
        {
            // The server command is queued and its reply is handled asynchronously; a failure
            // status is logged but the assets are still reloaded.
            var cmd = new PlayerTutorialCompleteCommand(
                Service.Get<GamePlayer>().PlayerId,
                response =>
                {
                    if (response.Status != 0)
                    {
                        Log.Error("Server API - Failed to complete tutorial. Status Code: {0}", response.Status);
                    }

                    if (Service.Get<GamePlayer>() != null)
                    {
                        Service.Get<GamePlayer>().LoadInGameAssets(string.Empty);
                    }
                });

            Service.Get<IServerAPI>().Enqueue(cmd);

            if (dialogScreen != null)
            {
                dialogScreen.Close(true);
                dialogScreen = null;
            }

            GameEvents gameEvents = Service.Get<GameEvents>();
            // These handler ids are set only once the dialog has loaded, so an abort before that
            // point removes ids that were never registered.
            gameEvents.RemoveEventHandler(GameEventType.SCREEN_ADDED, screenAddedEventId);
            gameEvents.RemoveEventHandler(GameEventType.SCREEN_REMOVED, screenRemovedEventId);
        }

        #endregion // Public

        #region Debug

        string IDebugGUI.DisplayName { get { return "Tutorial"; } }

        void IDebugGUI.DrawGUI()
        {
            DebugGUI.Field("Content Group", ContentGroup);
            DebugGUI.Field("Data Filename", InitialTutorialFilename);
            DebugGUI.Field("Data Version Num", InitialVersionNumber);
            DebugGUI.Field("Group Index", string.Format("{0} / {1}", currentTutorialGroupIndex, tutorialGroups.Count));
            DebugGUI.Field("ActiveGroup", ActiveGroup != null ? ActiveGroup.Uid : "None");
            if (ActiveGroup != null)
            {
                (ActiveGroup as IDebugGUI).DrawGUI();
            }
        }

        #endregion // Debug

        #region Persist

        public override string PersistenceName { get { return "tutorial"; } }

        /// <summary>
        /// Only the content group and the starting file and version are saved; the group index
        /// itself lives in the tutorial_group_index player scalar.
        /// </summary>
        void IPersistable.Load(JSONObject json)
        {
            var segment = (JSONObject)json[PersistenceName];
            if (segment == null)
            {
                return;
            }

            // this should never happen. a cleaner alternative would be to directly call the loaded logic from the save logic
            // when they jointly apply, see PlayerData.Persist()
            if (!string.IsNullOrEmpty(ContentGroup))
            {
                Log.Error("TutorialModule calling IPersistable.Load after its already initted?");
            }

            // A restored ContentGroup makes LoadTutorial skip its search for an unlocked group,
            // and the restored file and version are checked against the current data in
            // InitTutorialWithJsonData.
            ContentGroup = (string)segment[PERSIST_KEY_TUTORIAL_CONTENT_GROUP];
            InitialTutorialFilename = (string)segment[PERSIST_KEY_TUTORIAL_FILENAME];
            InitialVersionNumber = (int)segment[PERSIST_KEY_TUTORIAL_VERSION];
        }

        void IPersistable.Save(JSONObject json)
        {
            var segment = new JSONObject();
            segment[PERSIST_KEY_TUTORIAL_CONTENT_GROUP] = ContentGroup;
            segment[PERSIST_KEY_TUTORIAL_FILENAME] = InitialTutorialFilename;
            segment[PERSIST_KEY_TUTORIAL_VERSION] = InitialVersionNumber;
            json[PersistenceName] = segment;
        }

        void IPersistable.Init() { }

        JSONObject IJsonSerializable.ToJson()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Reads the tutorial data file: "version", "endMinRewards" and "endSetRewards" (reward
        /// strings), and "tutorialGroups" (each read by TutorialGroup.FromJson, numbered in order).
        /// </summary>
        void IJsonSerializable.FromJson(JSONObject json)
        {
            VersionNumber = json.ContainsKey("version") ? (int)json["version"] : 0;

            EndMinRewards = new List<string>();
            EndSetRewards = new List<string>();
            if (json.ContainsKey("endMinRewards"))
            {
                JsonUtils.JsonToStringList((JSONArray)json["endMinRewards"], EndMinRewards);
            }
            if (json.ContainsKey("endSetRewards"))
            {
                JsonUtils.JsonToStringList((JSONArray)json["endSetRewards"], EndSetRewards);
            }

            tutorialGroups.Clear();
            JSONArray groupsJson = (JSONArray)json["tutorialGroups"];
            for (int i = 0; groupsJson != null && i < groupsJson.Length; ++i)
            {
                TutorialGroup group = new TutorialGroup(i);
                group.FromJson((JSONObject)groupsJson[i]);
                tutorialGroups.Add(group);
            }
        }

        #endregion // Persist
    }
}
