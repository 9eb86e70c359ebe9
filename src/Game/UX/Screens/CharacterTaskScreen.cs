/*
 * Shows a character's tasks for one outfit, lets the player drag a task onto a drop target to
 * start it, and switches to an outfit crafting view when an unowned outfit tab is selected. The
 * constructor only stores the character data. Load hides the HUD. OnScreenLoaded then builds the
 * header, the outfit tabs, the animators and the task rows, and wires a resource drag grid whose
 * completion callback crafts the selected outfit. Outfit tabs call SelectOutfit, which goes
 * through ChangeView and FinishChangeView to show either the task rows (filtered by the selected
 * outfit) or the crafting view. Task rows and crafting both end in StartTask, which puts the
 * outfit uid and then the task uid into ModalResultCookie and closes the screen.
 */
using Fabric;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Data.Items.Definitions;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.UX.Elements;
using Princess.Game.UX.Elements.Container;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// A closable window that owns the outfit selection and the drag target. It also serves as the
    /// shared screen for two nested row types: UXTaskItem rows reach back into it for drop-target
    /// checks, particles and StartTask, and UXOutfitItem tabs call its SelectOutfit.
    /// </summary>
    public class CharacterTaskScreen : ClosableScreen
    {
        /// <summary>
        /// Prefab passed to the base constructor; every element name below is looked up inside this
        /// prefab through GetElement or TryGetElement.
        /// </summary>
        const string PREFAB_PATH = "UI/Prefab/character_task/ui_character_task_2";
        
        /// <summary>
        /// Names of child elements in the prefab. GetElement is used for the required ones, and
        /// TryGetElement for the ones the code can do without.
        /// </summary>
        const string CONTINUE_BUTTON      = "continue_button";
        const string TITLE_TEXT           = "title_text";
        const string CHARACTER_PREVIEW_3D = "3dCharacter";
        const string OUTFIT_NAME          = "dress_item_title";        

        const string TASK_SCROLL_VIEW = "scroll_view";

        const string TASK_ITEM_GRID          = "grid";
        const string TASK_ITEM_GRID_TEMPLATE = "grid_item_template";

        //Drag and drop visuals and components
        const string DROP_TARGET          = "drop_target";
        /// <summary>
        /// Holds the Animator that EnlargeDropArea and ShrinkDropArea drive while a task is dragged
        /// over or away from the drop target.
        /// </summary>
        const string DROP_VISUAL_CIRCLE   = "drop_visual_circle";
        /// <summary>
        /// The particle object is moved under the dragged task while dragging and put back under
        /// its first parent on release.
        /// </summary>
        const string DRAG_PARTICLE_CONTAINER = "ui_icon_particle";

        //Stylistic
        const string CHARACTER_NAME_IP = "character_name_ip";
        const string CHARACTER_BANNER_BG_IP = "character_banner_bg_ip";
        /// <summary>
        /// Fill image of the XP slider; SetupBasicElements tints it with the character's content
        /// group colour, as it does the banner.
        /// </summary>
        const string XP_FILL           = "Fill";

        const string OUTFIT_CRAFTING_VIEW    = "outfit_request";
        const string OUTFIT_ITEM_GRID        = "outfit_grid";
        const string OUTFIT_ITEM_GRID_TEMPLATE = "outfit_grid_item_template";
        const string OUTFIT_FRIEND_ICON = "outfit_friend_icon";
        const string OUTFIT_REQUEST_TIME_TEXT = "outfit_request_time_text";
        /// <summary>
        /// String key whose localized text is placed before the formatted craft time in
        /// SetCraftTimeText.
        /// </summary>
        const string OUTFIT_CRAFT_TIME_STRING_UID = "outfit_unlock_craft_time";

        const string SCROLL_VIEW_ANIMATION_CONTROLLER      = "scroll_view_container";
        const string OUTFIT_REQUEST_ANIMATION_CONTROLLER   = "outfit_request_animation_container";
        /// <summary>
        /// Used in two places: as the loop bound over a task's characters in
        /// DisplayOutfitFriendIcon, and as the minimum outfit scalar value in
        /// RequirementItem.DetermineHasRequirement for OUTFIT requirements.
        /// </summary>
        const int MAX_TANDEM_MOMENT_CHARS = 2;

        const string CRAFT_START_BUTTON_UID = "char_screen_craft_button";
        const string CHARACTER_LOCKED_UID = "char_screen_locked";
        const string CHARACTER_LOCKED_REQUIREMENT_UID = "char_screen_lock_requirement";
        const string BUY_BUTTON_UID = "char_screen_buyout_button";
        const string REWARD_TEXT_UID = "char_screen_reward";

        /// <summary>
        /// Keys for the requirement descriptions shown in a locked task's taptip;
        /// UXTaskItem.GetRequirementDescription picks one per RequirementType.
        /// </summary>
        const string STRING_MOMENT_REQUIREMENT_BUILDING = "moment_unlock_req_building";
        const string STRING_MOMENT_REQUIREMENT_CHAR_LEVEL = "moment_unlock_req_char_level";
        const string STRING_MOMENT_REQUIREMENT_CHAR = "moment_unlock_req_char";
        const string STRING_MOMENT_REQUIREMENT_OUTFIT = "moment_unlock_req_outfit";

        /// <summary>
        /// Trigger names on dropAnimator. Setting one always comes with resetting the other, so a
        /// trigger still pending from the last pointer move cannot fire after the opposite one.
        /// </summary>
        string enlargeDropAnimatorTrigger = "enlarge";
        string shrinkDropAnimatorTrigger = "shrink";
        /// <summary>
        /// Uid of the task row to scroll to and to show in its "go" state when the rows are built.
        /// OutfitToTaskViewGuidance sets it, and Close clears it.
        /// </summary>
        public string ScrollToTaskTarget;
        /// <summary>
        /// When set, this decides which outfit tab starts selected, in place of the outfit that was
        /// active when the screen opened.
        /// </summary>
        public string ScrollToOutfitTarget;
        
        //Drag and drop variables
        GameObject dropTarget, dropVisuals;
        Animator dropAnimator;
        /// <summary>
        /// Parent that the drag particle object had when the screen loaded; TurnOffParticles puts
        /// the object back here after each drag.
        /// </summary>
        Transform initialParticleParent;
        GameObject dragParticleObject;
        ParticleSystem dragParticleSystem;
        /// <summary>
        /// World position of the character, used to move the camera once the screen's open
        /// animation has reached its visible state.
        /// </summary>
        Vector3 characterLocation;
        GameObject outfitFriendIcon;
        AudioManager audioManager;

        /// <summary>
        /// Only stores values here. Elements are looked up after the prefab loads, in
        /// OnScreenLoaded, so nothing in the UI can be touched from the constructor.
        /// </summary>
        public CharacterTaskScreen(List<string> tasks, string characterUid, string characterName, CharacterItem.Instance charInstance, string activeOutfit, Vector3 characterLocation) : base(PREFAB_PATH, true)
        {
            this.tasks = tasks;
            ownerCharacterUid = characterUid;
            this.characterName = characterName;
            this.charInstance = charInstance;
            this.activeOutfit = activeOutfit;
            this.characterLocation = characterLocation;
        }

        #region Getters and Setters
        /// <summary>
        /// Uid of the character whose screen this is. It is used for the XP lookup, the resource
        /// drag grid and the task rows, and nested items compare it against requirement and partner
        /// uids.
        /// </summary>
        public string ownerCharacterUid { get; private set; }

        CharacterItem.Instance charInstance;
        /// <summary>
        /// Outfit uid given at construction. ActiveOutfitUid falls back to it until an outfit tab
        /// has been selected.
        /// </summary>
        string activeOutfit;
        ItemContainer outfitItemGrid;
        /// <summary>
        /// Null until SelectOutfit runs for the first time; ActiveOutfitUid relies on this null to
        /// fall back to activeOutfit.
        /// </summary>
        UXOutfitItem selectedOutfit;

        Text outfitCraftTimeText;
        Animator viewAnimator;
        GameObject outfitCraftingView;
        Animator outfitRequestAnimator;
        /// <summary>
        /// Shows the resources needed to craft the selected outfit. It is created in
        /// OnScreenLoaded, and FinishChangeView reloads it each time the crafting view is shown.
        /// </summary>
        ScreenHelpers.ResourceDragGrid<CharacterTaskScreen> resourceDragGrid;

        /// <summary>
        /// The setter marks the new tab as selected and refreshes the outfit title. It does not
        /// deselect the old tab and needs a non-null value; SelectOutfit takes care of both before
        /// it assigns.
        /// </summary>
        UXOutfitItem SelectedOutfit
        {
            get { return selectedOutfit; }
            set
            {
                selectedOutfit = value;
                selectedOutfit.SelectOutfit();

                //Update the displayed info on the selected outfit
                outfitTitle.text = SelectedOutfit.Item.Title;
            }
        }

        /// <summary>
        /// Outfit used to filter task rows and to fill the result cookie: the selected tab's outfit
        /// if there is one, otherwise the outfit given at construction.
        /// </summary>
        string ActiveOutfitUid
        {
            get
            {
                if (SelectedOutfit != null)
                {
                    return SelectedOutfit.Item.Uid;
                }
                return activeOutfit;
            }
        }
        #endregion

        #region Screen Overrides/Setup
        Text titleText;
        string characterName;
        Text outfitTitle;

        protected override DepthLayer Layer
        {
            get
            {
                return DepthLayer.WINDOW;
            }
        }
        
        public override string ScreenTypeName
        {
            get
            {
                return "CharacterTaskScreen";
            }
        }
        
        public override ScreenQueueOrder ScreenQueueOrder
        {
            get { return global::Princess.Game.UX.ScreenQueueOrder.CHARACTER_TASK_SCREEN; }
        }

        /// <summary>
        /// Hides the HUD before base.Load. The handler added here shows it again only for a null
        /// result. StartTask closes with true only when it started a task after the tutorial is
        /// complete, and that case leaves the HUD hidden as far as this handler goes.
        /// </summary>
        public override void Load()
        {
            HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
            if (hud != null)
            {
                hud.PlayHideAnimation();
            }
            // The delegate captures the hud found above, so the HUD reference used on close is the
            // one that existed when the screen loaded.
            OnModalResult += delegate(object result, object cookie)
            {
                if (result == null)
                {
                    if (hud != null)
                    {
                        hud.PlayShowAnimation();
                    }
                }
            };
            base.Load();
            // Stays null when no AudioManager service exists; the drop handler checks for null
            // before playing the drop sound.
            audioManager = Service.Get<AudioManager>();
        }

        /// <summary>
        /// Waits for the root Animator's layer 0 to reach "visibleState" before moving the camera,
        /// rescheduling itself once per frame until then. With no Animator the camera moves at
        /// once. A null Root ends the loop without moving, so the polling stops if the screen is
        /// torn down first.
        /// </summary>
        void ZoomToCharacterWhenAnimatorIsDone()
        {
            if (Root == null)
            {
                return;
            }
            Animator animator = Root.GetComponent<Animator>();
            if (animator == null || animator.GetCurrentAnimatorStateInfo(0).IsName("visibleState"))
            {
                MoveCameraToInWorldCharacter(characterLocation, CAMERA_TARGET, 350);
            }
            else
            {
                Service.Get<GameEvents>().RunNextFrame(delegate
               {
                   ZoomToCharacterWhenAnimatorIsDone();
               });
            }
        }

        /// <summary>
        /// Setup order matters. The outfit grid is loaded inside SetupDragDropElements, and the
        /// task grid, view objects and resource drag grid follow. FinishChangeView needs
        /// taskItemContainer, outfitCraftingView, dropVisuals, viewAnimator and resourceDragGrid,
        /// so any outfit selection that reaches it must happen after all of these are assigned.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            ZoomToCharacterWhenAnimatorIsDone();
            SetupBasicElements();
            SetupDragDropElements();
            SetupAnimators();

            taskScrollView = GetElement(TASK_SCROLL_VIEW);
            outfitCraftingView = GetElement(OUTFIT_CRAFTING_VIEW);

            // The task view is the default, so the crafting view starts hidden; ChangeView swaps
            // the two later.
            outfitCraftingView.SetActive(false);
            LoadTaskGrid();
            LoadTaskGridItems();

            // The "outfit_" prefix and the owner uid go to the drag grid together with CraftOutfit
            // as its completion callback. CanComplete starts as a delegate that returns false, and
            // FinishChangeView replaces it with a CanCraft check whenever the crafting view opens.
            resourceDragGrid = new ScreenHelpers.ResourceDragGrid<CharacterTaskScreen>("outfit_", 
                                                                                       this, 
                                                                                       delegate
                                                                                       {
                                                                                           return false;
                                                                                       }, 
                                                                                       ownerCharacterUid,
                                                                                       CraftOutfit);
            resourceDragGrid.IncludeCharacterInShowMeGrid = true;

            outfitCraftTimeText = GetElement<Text>(OUTFIT_REQUEST_TIME_TEXT);
            // Looks up DROP_TARGET and disables its Image. The drop target stays invisible until
            // DragDropStartHandler enables it, and the release handler disables it again.
            GameObject dropVisualCircle = GetElement(DROP_TARGET);
            dropVisualCircle.GetComponent<Image>().enabled = false;
            UpdateCharacterXp();
        }

        /// <summary>
        /// Fills the title, XP widgets and content-group tinting. With a null charInstance it
        /// returns first, leaving titleText, xpBar, xpLevel and outfitTitle unassigned.
        /// </summary>
        void SetupBasicElements()
        {
            if (charInstance == null)
            {
                return;
            }
            UXSettings uxSettings = Service.Get<UXSettings>();
            // Looked up by instance uid only to read ContentGroupColor, which tints both the
            // banner background and the XP fill.
            CharacterItem character = Service.Get<GameData>().GetItem<CharacterItem>(charInstance.Uid);
            titleText = GetElement<Text>(TITLE_TEXT);
            titleText.text = characterName;
            // Font size comes from UXSettings keyed by the character's name, so long and short
            // names can use different sizes.
            titleText.fontSize = uxSettings.GetFontSize(charInstance.Item.Name);
            xpBar = GetElement<Slider>(XP_BAR);
            xpLevel = GetElement<Text>(XP_TEXT);

            // The friend icon is optional; outfitFriendIcon stays null when it is missing, and
            // DisplayOutfitFriendIcon checks for that null before using it.
            if (!TryGetElement(OUTFIT_FRIEND_ICON, out outfitFriendIcon))
            {
            }
            outfitTitle = GetElement<Text>(OUTFIT_NAME);
            SetupIpIconImage(CHARACTER_NAME_IP);

            Color contentGroupColor = character.ContentGroupColor;

            Image bannerImage;

            if (TryGetElement(CHARACTER_BANNER_BG_IP, out bannerImage))
            {
                bannerImage.color = contentGroupColor;
            }

            Image xpFillImage;
            if (TryGetElement(XP_FILL, out xpFillImage))
            {
                xpFillImage.color = contentGroupColor;
            }
        }

        /// <summary>
        /// Loads the content group's market icon from "UI/Textures/ipTabs/" into the named Image.
        /// It does nothing when the element is missing or the character has no content group.
        /// </summary>
        void SetupIpIconImage(string iconName)
        {
            Image ipIconImage;
            if (TryGetElement(iconName, out ipIconImage))
            {
                if (!string.IsNullOrEmpty(charInstance.Item.ContentGroup))
                {
                    ContentGroupItem cgItem = Service.Get<GameData>().GetItem<ContentGroupItem>(charInstance.Item.ContentGroup);
                    LoadIcon(ipIconImage, "UI/Textures/ipTabs/" + cgItem.MarketItemIcon, true);
                }
            }
        }

        /// <summary>
        /// Caches the drop target, the drop circle and its Animator, and the particle object with
        /// its original parent. It then builds the outfit tabs, so the drag and drop fields are set
        /// before any outfit item is created.
        /// </summary>
        void SetupDragDropElements()
        {
            dropTarget = GetElement(DROP_TARGET);
            dropVisuals = GetElement(DROP_VISUAL_CIRCLE);
            dropAnimator = dropVisuals.GetComponent<Animator>();
            dragParticleObject = GetElement(DRAG_PARTICLE_CONTAINER);
            initialParticleParent = dragParticleObject.transform.parent;
            dragParticleSystem = dragParticleObject.GetComponentInChildren<ParticleSystem>();

            //Once the drag and drop elements are setup we should load the outfit grid
            LoadOutfitSelectGrid();
            LoadOutfitSelectGridItems();
        }

        /// <summary>
        /// Both Animators are looked up by element name. A missing one is only logged; ChangeView
        /// plays clips on viewAnimator without a null check when asked to animate.
        /// </summary>
        void SetupAnimators()
        {
            GameObject animObject = GetElement(SCROLL_VIEW_ANIMATION_CONTROLLER);
            viewAnimator = animObject.GetComponent<Animator>();
            if (viewAnimator == null)
            {
                Log.Error("CharacterTaskScreen: Could not find animator for object {0}", SCROLL_VIEW_ANIMATION_CONTROLLER);
            }

            animObject = GetElement(OUTFIT_REQUEST_ANIMATION_CONTROLLER);
            outfitRequestAnimator = animObject.GetComponent<Animator>();
            if (outfitRequestAnimator == null)
            {
                Log.Error("CharacterTaskScreen: Could not find animator for object {0}", OUTFIT_REQUEST_ANIMATION_CONTROLLER);
            }
        }
        #endregion

        #region Load Tasks Grids
        #region General Task Loading
        GameObject taskScrollView;
        ItemContainer taskItemContainer;
        List<string> tasks;

        /// <summary>
        /// Start is called before Clear so the container is initialised before it is emptied or
        /// filled by LoadTaskGridItems.
        /// </summary>
        void LoadTaskGrid()
        {
            taskItemContainer = GetElement<ItemContainer>(TASK_ITEM_GRID);
            taskItemContainer.Start();
            taskItemContainer.Clear();
        }

        /// <summary>
        /// Rebuilds every task row from scratch. It runs on load and each time FinishChangeView
        /// returns to the task view, so the rows follow the outfit selected at that moment.
        /// </summary>
        void LoadTaskGridItems()
        {
            taskItemContainer.Clear();
            List<TaskItem> taskItemList = new List<TaskItem>();

            taskItemList = BuildItemTaskList();

            // When this grid is the tutorial's scroll target, vertical scrolling is turned off.
            // The && keeps it off if it was already off, and nothing here turns it back on.
            // Example: vertical true with a matching target gives false.
            bool enableScrollingWithTutorialTarget = (taskItemContainer.name == ScrollViewTutorialTarget);
            UnityEngine.UI.ScrollRect scrollRect = taskScrollView.GetComponent<UnityEngine.UI.ScrollRect>();

            if (scrollRect != null)
            {
                scrollRect.vertical = scrollRect.vertical && !enableScrollingWithTutorialTarget;
            }

            foreach (TaskItem task in taskItemList)
            {
                // Only the row whose uid equals ScrollToTaskTarget gets the "go" state; with a
                // null target no task uid matches.
                bool showGoState = task.Uid == ScrollToTaskTarget;
                task.InitializeFlags(showGoState);
                UXTaskItem uxTaskItem = new UXTaskItem(task.Uid, taskItemContainer, this, task, ownerCharacterUid, showGoState);
                taskItemContainer.AddItem(uxTaskItem, false);
                if (!string.IsNullOrEmpty(ScrollToTaskTarget) &&
                     task.Uid == ScrollToTaskTarget)
                {
                    // Each row that matches becomes the layout's scroll target.
                    taskItemContainer.Layout.ScrollTarget = uxTaskItem;
                }
            }

            // Called once after all rows are added, so the container is sized for the full list.
            taskItemContainer.FitContents(true);
        }

        /// <summary>
        /// Keeps tasks that are visible and that require the active outfit. A task with an
        /// OutfitReward is kept only when the player's scalar for that reward is at least 2; a task
        /// without one is always kept. An unknown uid stops the scan: with tasks [a, b, c] and b
        /// unknown, only a is returned, if it passed the filter.
        /// </summary>
        List<TaskItem> BuildItemTaskList()
        {
            List<TaskItem> items = new List<TaskItem>();

            foreach (string task in tasks)
            {
                TaskItem taskItem;
                if (!Service.Get<GameData>().TryGetItem(task, out taskItem) ||
                    (taskItem == null))
                {
                    Log.Error("EntityTaskModule Unable to find task uid: {0}", task);
                    return items;
                }

                // The outfit filter uses ActiveOutfitUid, so after a tab change the same task list
                // gives a different set of rows.
                if (taskItem.IsVisible && taskItem.RequiresOutfit(ActiveOutfitUid))
                {
                    //Only add events if we are active in them
                    if ((!string.IsNullOrEmpty(taskItem.OutfitReward) && Service.Get<PlayerData>().GetScalar(taskItem.OutfitReward) >= 2))
                    {
                        items.Add(taskItem);
                    }
                    else if (string.IsNullOrEmpty(taskItem.OutfitReward)) //Or add regular content
                    {
                        items.Add(taskItem);
                    }                    
                }
            }

            return items;
        }
        #endregion

        #region Outfit Loading
        /// <summary>
        /// Same start-then-clear sequence as LoadTaskGrid, applied to the outfit tabs.
        /// </summary>
        void LoadOutfitSelectGrid()
        {
            outfitItemGrid = GetElement<ItemContainer>(OUTFIT_ITEM_GRID);
            outfitItemGrid.Start();
            outfitItemGrid.Clear();
        }

        /// <summary>
        /// Creates one tab per outfit instance of the character. The tab whose uid matches
        /// ScrollToOutfitTarget, or activeOutfit when no target is set, is marked for selection
        /// when it builds. With a null charInstance no tabs are created.
        /// </summary>
        void LoadOutfitSelectGridItems()
        {
            if (charInstance == null)
            {
                return;
            }

            foreach (OutfitItem.Instance outfitItemInstance in charInstance.Outfits)
            {
                bool selected = false;

                if(!string.IsNullOrEmpty(ScrollToOutfitTarget))
                {
                    selected = outfitItemInstance.Item.Uid == ScrollToOutfitTarget;
                }
                else
                {
                    selected = outfitItemInstance.Item.Uid == activeOutfit;
                }
                UXOutfitItem UXOutfit = new UXOutfitItem(outfitItemInstance, outfitItemGrid, this, selected);
                outfitItemGrid.AddItem(UXOutfit, false);
            }

            outfitItemGrid.FitContents(true);
        }

        /// <summary>
        /// Does nothing when the tab is already selected. Otherwise it deselects the old tab,
        /// selects the new one and shows the task view for an owned outfit or the crafting view for
        /// an unowned one. A tab's first build passes false, so the first view change is not
        /// animated.
        /// </summary>
        void SelectOutfit(UXOutfitItem newlySelectedOutfit, bool animateChangeView = true)
        {
            if (selectedOutfit != newlySelectedOutfit)
            {
                if (selectedOutfit != null)
                {
                    selectedOutfit.DeselectOutfit();
                }

                SelectedOutfit = newlySelectedOutfit;

                OutfitItem outfit = newlySelectedOutfit.Item as OutfitItem;
                if (outfit != null)
                {
                    ChangeView(outfit.IsOwned, animateChangeView);
                }
            }
        }
        #endregion
        #endregion
        #region Drag&Drop
        /// <summary>
        /// Compares object identity with the cached drop target; used on release, where the surface
        /// under the pointer decides whether a task starts.
        /// </summary>
        bool IsSurfaceOnTarget(GameObject surface)
        {
            return (dropTarget == surface);
        }

        /// <summary>
        /// Compares by name only, so during a drag any hovered object named "drop_target" counts as
        /// the target.
        /// </summary>
        bool IsPointerEventOnTarget(string pointerEnterName)
        {
            return (pointerEnterName == DROP_TARGET);
        }

        /// <summary>
        /// Requests the enlarge animation and clears a pending shrink request; ShrinkDropArea does
        /// the opposite. Both do nothing when the drop circle has no Animator.
        /// </summary>
        void EnlargeDropArea()
        {
            if (dropAnimator != null)
            {
                dropAnimator.SetTrigger(enlargeDropAnimatorTrigger);
                dropAnimator.ResetTrigger(shrinkDropAnimatorTrigger);
            }
        }

        void ShrinkDropArea()
        {
            if (dropAnimator != null)
            {
                dropAnimator.SetTrigger(shrinkDropAnimatorTrigger);
                dropAnimator.ResetTrigger(enlargeDropAnimatorTrigger);
            }
        }
        #endregion

        #region Particle
        /// <summary>
        /// Moves the particle object under the dragged item, centres it at local zero and starts
        /// it. It does nothing if the new parent or either particle reference is missing.
        /// </summary>
        void SetParticleParent(GameObject newParent)
        {
            if (newParent == null ||
                dragParticleObject == null ||
                dragParticleSystem == null)
            {
                return;
            }

            dragParticleObject.transform.SetParent(newParent.transform);
            dragParticleObject.transform.localPosition = Vector3.zero;
            dragParticleSystem.Play();
        }

        /// <summary>
        /// Stops the particles and moves the object back under the parent it had on load, so the
        /// next drag starts from a known place.
        /// </summary>
        void TurnOffParticles()
        {
            if (dragParticleObject == null ||
                dragParticleSystem == null)
            {
                return;
            }

            dragParticleSystem.Stop();
            dragParticleObject.transform.SetParent(initialParticleParent);
        }
        #endregion

        /// <summary>
        /// Plays the click sound, turns off any tutorial arrow and clears the scroll target before
        /// the base close. Clearing the scroll target means a reopened screen does not keep
        /// highlighting the same task.
        /// </summary>
        public override void Close(object modalResult)
        {
            AudioUtils.PlaySound("UI/Button");

            GamePlayer player = Service.Get<GamePlayer>();
            if (player != null)
            {
                TutorialModule tutorialModule = player.GetModule<TutorialModule>();
                if (tutorialModule != null)
                {
                    tutorialModule.DisableTutorialArrow();
                }
            }

            //Always clear the scroll to target
            ScrollToTaskTarget = null;
            updateTutorial = false;
            base.Close(modalResult);
        }

        #region Helpers
        /// <summary>
        /// Requires a free partner and then an unoccupied destination; the second check runs only
        /// if the first passes. StartTask closes the screen on every path. It returns true only
        /// when a task can start and the tutorial is complete. If the tutorial is still running,
        /// the cookie holds [outfit, task] but the result is null.
        /// </summary>
        public void StartTask(TaskItem task, string characterUid)
        {
            bool canStart = true;
            canStart = task.PartnerIsFree(characterUid);
            if (canStart)
            {
                canStart = task.DestinationIsNotOccupied(characterUid);
            }

            if (canStart)
            {
                if (!task.HasDestination)
                {
                    // A task with no destination has nothing to frame, so the camera target is
                    // dropped instead of ending the camera move.
                    cameraTarget = null;
                }
                else
                {
                    EndMovingCameraToInWorldCharacter();
                }

                // AddOutfitToCookie clears the cookie and puts the outfit uid first; the task uid
                // goes after it, giving the order [outfitUid, taskUid].
                AddOutfitToCookie(ActiveOutfitUid);
                (ModalResultCookie as List<string>).Add(task.Uid);

                if (Service.Get<PlayerData>().TutorialComplete())
                {
                    Close(true);
                    return;
                }
            }
            else
            {
                EndMovingCameraToInWorldCharacter();
            }

            Close(null);
        }

        /// <summary>
        /// When animated, plays "outfitFilterHide" and finishes the switch after that clip's
        /// length, so the content swaps while it is hidden. Without animation the switch finishes
        /// at once.
        /// </summary>
        void ChangeView(bool taskView, bool animate = true)
        {
            if (animate)
            {
                viewAnimator.Play("outfitFilterHide");
                Service.Get<GameEvents>().StartTimedEvent(Utilities.GetAnimationClipLength(viewAnimator, "outfitFilterHide"),
                                                          delegate
                                                          {
                                                              FinishChangeView(taskView, animate);
                                                          });
            }
            else
            {
                FinishChangeView(taskView, animate);
            }
        }

        /// <summary>
        /// Shows either the task rows or the crafting view and hides the drop circle in crafting.
        /// Returning to tasks rebuilds the rows for SelectedOutfit and resets the cookie to that
        /// outfit. Entering crafting points the drag grid at the outfit's cost and CanCraft check
        /// and writes the craft time. SelectedOutfit must be set before this runs.
        /// </summary>
        void FinishChangeView(bool taskView, bool animate)
        {
            taskItemContainer.gameObject.SetActive(taskView);
            outfitCraftingView.SetActive(!taskView);
            dropVisuals.SetActive(taskView);

            if (animate)
            {
                viewAnimator.Play("outfitFilterShow");
            }

            if (taskView)
            {
                LoadTaskGridItems();
                // The cookie then holds the outfit uid alone; StartTask later resets it to the
                // active outfit and appends the task uid.
                AddOutfitToCookie(SelectedOutfit.Item.Uid);
            }
            else
            {
                // The delegate reads SelectedOutfit each time it is called, not when it is
                // assigned, so it always checks whichever outfit is selected at that moment.
                resourceDragGrid.CanComplete = delegate
                                               {
                                                   return SelectedOutfit.OutfitItem.CanCraft();
                                               };
                resourceDragGrid.LoadRequiredItems(SelectedOutfit.Item.Uid, SelectedOutfit.OutfitItem.ScaledCost);

                SetCraftTimeText();
            }

            // Called with false in the task view, where the method does nothing, so the icon keeps
            // whatever state the crafting view left it in.
            DisplayOutfitFriendIcon(SelectedOutfit, !taskView);
        }

        /// <summary>
        /// Sets the task to scroll to, then selects the first outfit tab, in container order, whose
        /// outfit the task requires. That selection switches the view and rebuilds the rows, which
        /// applies the new target. If no tab matches, or the matching tab is already selected, the
        /// rows are not rebuilt here.
        /// </summary>
        public void OutfitToTaskViewGuidance(string taskUid)
        {
            ScrollToTaskTarget = taskUid;

            ItemContainer outfitContainer = outfitItemGrid as ItemContainer;
            if(outfitContainer != null)
            {
                TaskItem task = Service.Get<GameData>().GetItem<TaskItem>(taskUid);
                List<IContainerItem> uxItemList = outfitContainer.ActiveItems;

                // Each active item is cast to UXOutfitItem; the outfit grid holds only outfit
                // tabs.
                foreach (UXOutfitItem uxOutfitItem in uxItemList)
                {
                    if (task.RequiresOutfit(uxOutfitItem.OutfitItem.Item.Uid))
                    {
                        SelectOutfit(uxOutfitItem);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the craft time text from the localized label plus the short-formatted TaskTime of
        /// the outfit's craft moment. When the craft moment is missing it logs and leaves the
        /// previous text.
        /// </summary>
        void SetCraftTimeText()
        {
            TaskItem taskData;

            if (!Service.Get<GameData>().TryGetItem(SelectedOutfit.OutfitItem.OutfitItem.CraftMoment, out taskData))
            {
                Log.Error("CharacterTaskScreen: Unable to load moment data for Outfit {0}", SelectedOutfit.Item.Uid);
                return;
            }

            outfitCraftTimeText.text = Service.Get<StringData>().GetString(OUTFIT_CRAFT_TIME_STRING_UID) + Utilities.FormatTimeShort(taskData.TaskTime);
        }

        /// <summary>
        /// Completion callback of the resource drag grid. It checks CanCraft again, then starts the
        /// outfit's craft moment for the outfit's own character through StartTask, so crafting goes
        /// through the same cookie and close path as dropping a task.
        /// </summary>
        void CraftOutfit()
        {
            AudioUtils.PlaySound("UI/Button");
            if (SelectedOutfit.OutfitItem.CanCraft())
            {
                TaskItem item = Service.Get<GameData>().GetItem<TaskItem>(SelectedOutfit.OutfitItem.OutfitItem.CraftMoment);
                if (item != null)
                {
                    StartTask(item, SelectedOutfit.OutfitItem.OutfitItem.Character);
                }
                else
                {
                    Log.Error("CharacterTaskScreen::CraftOutfit Unable to start moment {0}", SelectedOutfit.OutfitItem.OutfitItem.CraftMoment);
                }
            }
        }

        const string XP_BAR = "xp_slider";
        const string XP_TEXT = "xp_text";
        const string MAX_LEVEL_TEXT = "max_level_text";
        Slider xpBar;
        Text xpLevel;

        /// <summary>
        /// Sets the slider to the fraction of the current level's XP: 30 of 120 needed gives 0.25.
        /// It then writes the level number and shows the max-level label only when level is at or
        /// above MaxLevel. The whole update is skipped when CharacterLevelUpData is not registered.
        /// </summary>
        void UpdateCharacterXp()
        {
            if (Service.Get<CharacterLevelUpData>() != null)
            {
                int level, xp, neededXp;
                Service.Get<CharacterLevelUpData>().CurrentLevelXp(ownerCharacterUid, out level, out xp, out neededXp);
                xpBar.value = (float)xp / (float)neededXp;
                // xpLevel is fetched again here, replacing the reference from SetupBasicElements.
                // When the text element is missing the level and max-level parts are skipped, but
                // the slider has already been set.
                if (TryGetElement(XP_TEXT, out xpLevel) == false || xpLevel.text == null)
                {
                    return;
                }
                xpLevel.text = level.ToString();

                CharacterLevelUpData levelUpData = Service.Get<CharacterLevelUpData>();
                if (levelUpData == null)
                {
                    return;
                }
                Text maxLevelText;
                if (TryGetElement(MAX_LEVEL_TEXT, out maxLevelText))
                {
                    if (level >= levelUpData.MaxLevel)
                    {
                        maxLevelText.gameObject.SetActive(true);
                    }
                    else
                    {
                        maxLevelText.gameObject.SetActive(false);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Resets the cookie to a single-item list holding the outfit uid. It creates the list on
        /// first use and otherwise clears it, so StartTask's appended task uid always follows
        /// exactly one outfit uid. A non-null cookie is assumed to be a List&lt;string&gt;.
        /// </summary>
        void AddOutfitToCookie(string outfit)
        {
            if (ModalResultCookie == null)
            {
                ModalResultCookie = new List<string>();
            }
            else
            {
                (ModalResultCookie as List<string>).Clear();
            }
            (ModalResultCookie as List<string>).Add(outfit);
        }

        /// <summary>
        /// For a craft moment with more than one character, finds the task character who does not
        /// own the selected outfit and shows that character's default outfit icon. Example:
        /// Characters [A, B] with the outfit owned by A picks B. The icon is hidden when no such
        /// character is found, and left as it is when showIcon is false.
        /// </summary>
        void DisplayOutfitFriendIcon(UXOutfitItem outfitItem, bool showIcon)
        {
            if (outfitFriendIcon != null && showIcon)
            {
                TaskItem task;
                Service.Get<GameData>().TryGetItem<TaskItem>(SelectedOutfit.OutfitItem.OutfitItem.CraftMoment, out task);

                if (task != null && task.Characters.Count > 1)
                {
                    //If this task has more than one character, find the partner that doesn't own the outfit
                    string friendUid = string.Empty;
                    string outfitCharacterUid = SelectedOutfit.OutfitItem.OutfitItem.Character;
                    ReadOnlyCollection<string> charUids = task.Characters;

                    // Reads the first MAX_TANDEM_MOMENT_CHARS entries; when both differ from the
                    // owner, the later one wins because each match overwrites friendUid.
                    for(int i = 0; i < CharacterTaskScreen.MAX_TANDEM_MOMENT_CHARS; ++i)
                    {
                        if (charUids[i] != outfitCharacterUid)
                        {
                            friendUid = charUids[i];
                        }
                    }

                    if (!string.IsNullOrEmpty(friendUid))
                    {
                        outfitFriendIcon.SetActive(true);

                        CharacterItem friendItem = Service.Get<GameData>().GetItem<CharacterItem>(friendUid);
                        Image iconImage;
                        if (friendItem != null && TryGetElement(OUTFIT_FRIEND_ICON, out iconImage))
                        {
                            LoadIcon(iconImage, "UI/Textures/character_icons/" + friendItem.DefaultOutfitIcon, true);
                        }
                    }
                    else
                    {
                        outfitFriendIcon.SetActive(false);
                    }
                }
            }
        }

        #region Moment tasks
        /// <summary>
        /// One task row. When the task can start, it shows title, time, rewards, friend icon and a
        /// draggable circle. Otherwise it shows up to three requirement slots that flip into
        /// taptips. While the destination is locked it listens for entities added to the world and
        /// rebuilds itself once the task becomes startable.
        /// </summary>
        private class UXTaskItem : ContainerItem<CharacterTaskScreen>
        {   
            /// <summary>
            /// Two sibling groups inside the row; BuildMainElements activates exactly one of them
            /// depending on CanStart.
            /// </summary>
            const string TASK_ITEM_UNLOCKED_GROUP = "task_item_normal";
            const string TASK_ITEM_LOCKED_GROUP   = "task_item_locked_group";
            
            const string TASK_ITEM_ANIMATOR       = "task_item_taptip_animator_group";
            
            const string EPIC_MOMENT_INDICATOR    = "epic_moment_indicator";
            const string EPIC_MOMENT_PARTICLES    = "epic_particle_ready";
            const string EPIC_MOMENT_IMAGE        = "epic_particle_ready";

            const string EPIC_MOMENT_MOVIE_ICON     = "movie_gold_icon";
            const string INTERIOR_MOMENT_MOVIE_ICON = "movie_grey_icon";

            //Unlocked Group
            const string TASK_ITEM_TITLE       = "task_item_title";
            const string TASK_ITEM_TIME_AMOUNT = "task_item_time_amount";
            const string TASK_ITEM_COMPLETED_ICON = "task_item_completed_icon";
            const string TASK_ITEM_ICON         = "task_icon";
            const string TASK_ITEM_FRIEND_ICON  = "task_friend_icon";
            const string TASK_ITEM_START_TEXT     = "start_button_text";

            //Drag and drop
            const string TASK_ITEM_DRAG          = "visual_circle";
            const string TASK_DRAGGABLE          = "visual_circle";
            const string TASK_ITEM_DRAG_ANIMATOR = "visual_circle_container";

            const string TAP_STATE_ANIMATION = "onTapState";
            const string DROP_STATE_ANIMATION = "onDropState";
            const string OVER_DROP_STATE_ANIMATION = "overDropState";
            const string IDLE_STATE_ANIMATION = "taskIconIdleState";
            const string DRAG_STATE_ANIMATION = "onDragState";

            /// <summary>
            /// Reward slots 1 and 2 show icon and amount for the first two rewards. Slots 3 and 4
            /// show rarity, icon and label for active resource drops found from the third reward
            /// on.
            /// </summary>
            const string TASK_ITEM_REWARD_ICON_1 = "task_item_reward1_icon";
            const string TASK_ITEM_REWARD_TEXT_1 = "task_item_reward1_text";
            const string TASK_ITEM_REWARD_ICON_2 = "task_item_reward2_icon";
            const string TASK_ITEM_REWARD_TEXT_2 = "task_item_reward2_text";
            const string TASK_ITEM_REWARD_ICON_3 = "task_item_reward3_icon";
            const string TASK_ITEM_REWARD_RARE_TEXT_3 = "task_item_reward3_rare_text";
            const string TASK_ITEM_REWARD_RARITY_IMAGE_3_PREFIX = "task_item_reward3_rarity_";
            const string TASK_ITEM_REWARD_CONTAINER_3 = "task_item_reward3_container";
            const string TASK_ITEM_REWARD_ICON_4 = "task_item_reward4_icon";
            const string TASK_ITEM_REWARD_RARE_TEXT_4 = "task_item_reward4_rare_text";
            const string TASK_ITEM_REWARD_RARITY_IMAGE_4_PREFIX = "task_item_reward4_rarity_";
            const string TASK_ITEM_REWARD_CONTAINER_4 = "task_item_reward4_container";

            //Guidance
            const string TASK_ITEM_VEIL = "task_item_veil";
            const string TASK_ITEM_QUEST_ACTIVE = "task_item_quest_active";
            const string TASK_ITEM_QUEST_SHOW = "task_item_quest_show";
            const string TASK_ITEM_TUTORIAL_TARGET = "tutorial_target";

            /// <summary>
            /// Suffixes added to the rarity image prefixes; ResetRewardIconStates hides all five,
            /// and SetResourceReward shows the one matching the reward's rarity.
            /// </summary>
            const string GUARANTEED_RARITY_STRING = "guaranteed";
            const string COMMON_RARITY_STRING = "common";
            const string UNCOMMON_RARITY_STRING = "uncommon";
            const string RARE_RARITY_STRING = "rare";
            const string EPIC_RARITY_STRING = "epic";


            //Locked Group
            const string TASK_ITEM_REQUIRES = "task_item_requires";
            const string TASK_ITEM_REQUIREMENT = "task_item_requirement";
            const string TASK_ITEM_REQUIREMENT_CONTAINER = "container";
            const string TASK_ITEM_REQUIREMENT_ICON = "icon";
            const string TASK_ITEM_REQUIREMENT_BUTTON = "button";
            const string TASK_ITEM_REQUIREMENT_CHECK = "check";
            const string TASK_ITEM_REQUIREMENT_TEXT = "text";
            const string TASK_ITEM_RETURN_FROM_TAPTIP_BUTTON = "task_item_return_button";

            const string TASK_ITEM_LOCKED_QUEST_ACTIVE = "task_locked_item_quest_active";
            const string TASK_ITEM_LOCKED_QUEST_SHOW = "task_locked_item_quest_show";

            //task taptip
            const string REQUIRES_STRING_UID = "character_moment_screen_requires";
            
            RequirementItem requirementOne, requirementTwo, requirementThree;
            Button returnButton;
            const string TASK_ITEM_REQUIREMENT_TITLE_TEXT = "task_item_requirement_title_text";
            const string TASK_ITEM_REQUIREMENT_INFO_TEXT = "task_item_requirement_info_text";
            const string TASK_ITEM_SHOW_BUTTON = "show_button";
            const string TASK_ITEM_SHOW_TEXT = "show_text";
            const string SHOW_ME_STRING_UID = "character_moment_screen_show_me";
            
            GameObject lockedQuestActiveContainer;
            
            /// <summary>
            /// Shared cursor over requirement sources, reset in PopulateLockedGroup and advanced by
            /// each RequirementItem.SetupData. The destination is used at most once, the partner at
            /// most once, and start conditions are taken in order.
            /// </summary>
            bool destinationReqSet = false;
            bool characterReqSet = false;
            int startConditionsIndex = 0;

            Text requirementTitle, requirementInfo, showMeText;
            Button showMeButton;
            Animator taskTaptipAnimator;
            Animator dragItemAnimator;
            bool isExterior = false;

            /// <summary>
            /// Event handler id for ENTITY_ADDED_TO_WORLD; 0 means no handler is registered, which
            /// keeps registration single and removal idempotent.
            /// </summary>
            int listenerEntityAddedToWorld = 0;
            int completeTime = 0;
            TaskItem taskItem;
            string characterUid;
            ReadOnlyCollection<string> characters;
            const string TASK_ITEM_PREFIX = "task_item_";

            /// <summary>
            /// Element id is TASK_ITEM_PREFIX plus the task uid. Time, characters and the exterior
            /// flag are copied from the task once, at construction.
            /// </summary>
            public UXTaskItem(string itemuid, ItemContainer uxItemContainer, CharacterTaskScreen currentTaskScreen, TaskItem task, string characterUid, bool showGoState)
                : base(TASK_ITEM_PREFIX + itemuid, itemuid, uxItemContainer, currentTaskScreen)
            {
                this.characterUid = characterUid;
                taskItem = task;
                isExterior = task.IsExterior;
                completeTime = taskItem.TaskTime;
                characters = taskItem.Characters;
                itemContainer = uxItemContainer;
            }

            /// Main Elements
            protected override string tapTipId { get { return "reward_taptip_button"; } }

            Image taskIcon;
            UXDragDropItem dragDropItem;
            private Image draggableTask;
            private AwesomeTweenVector3 draggableTaskTweener;
            GameObject dragParent;
            private Vector3 taskReturnPosition;
            private ItemContainer itemContainer;

            /// <summary>
            /// A single-character task needs an unlocked destination and an unlocked task. A
            /// multi-character task also needs the partner unlocked for this row's character.
            /// </summary>
            bool CanStart
            {
                get
                {
                    if (taskItem.Characters.Count == 1)
                    {
                        return taskItem.IsDestinationUnlocked() && taskItem.IsUnlocked;
                    }
                    return taskItem.IsPartnerUnlocked(characterUid) && taskItem.IsDestinationUnlocked() && taskItem.IsUnlocked;
                }
            }

            /// <summary>
            /// Guidance outranks the active flag, so a task with both shows only the "show"
            /// highlight. Each highlight picks its locked or unlocked variant from CanStart.
            /// </summary>
            void HighlightItem()
            {
                if (taskItem.GuidanceFlag)
                {
                    HighlightShowMe();
                }
                else if (taskItem.ActiveFlag)
                {
                    HighlightQuestActive();
                }
            }

            /// <summary>
            /// Turns all four highlight variants off; BuildMainElements and taptip clicks call it
            /// before a single highlight is reapplied, so at most one is visible.
            /// </summary>
            void DisableHighlightObjects()
            {
                Image activeElement;
                if (Container.TryGetSubElement(elementId, TASK_ITEM_QUEST_SHOW, out activeElement))
                {
                    activeElement.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement(elementId, TASK_ITEM_LOCKED_QUEST_SHOW, out activeElement))
                {
                    activeElement.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement(elementId, TASK_ITEM_QUEST_ACTIVE, out activeElement))
                {
                    activeElement.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement(elementId, TASK_ITEM_LOCKED_QUEST_ACTIVE, out activeElement))
                {
                    activeElement.gameObject.SetActive(false);
                }
            }

            void HighlightShowMe()
            {
                if (CanStart)
                {
                    Image activeElement;
                    if (Container.TryGetSubElement(elementId, TASK_ITEM_QUEST_SHOW, out activeElement))
                    {
                        activeElement.gameObject.SetActive(true);
                    }
                }
                else
                {
                    Image activeElement;
                    if (Container.TryGetSubElement(elementId, TASK_ITEM_LOCKED_QUEST_SHOW, out activeElement))
                    {
                        activeElement.gameObject.SetActive(true);
                    }
                }
            }

            void HighlightQuestActive()
            {
                if (CanStart)
                {
                    Image activeElement;
                    if (Container.TryGetSubElement(elementId, TASK_ITEM_QUEST_ACTIVE, out activeElement))
                    {
                        activeElement.gameObject.SetActive(true);
                    }
                }
                else
                {
                    Image activeElement;
                    if (Container.TryGetSubElement(elementId, TASK_ITEM_LOCKED_QUEST_ACTIVE, out activeElement))
                    {
                        activeElement.gameObject.SetActive(true);
                        // Remembered so a taptip click can hide this highlight and the return
                        // button can show it again.
                        lockedQuestActiveContainer = activeElement.gameObject;
                    }
                }
            }

            /// <summary>
            /// Also called again by OnRebuildListenerEvent after the destination appears, so each
            /// step sets both active states explicitly instead of assuming a fresh prefab.
            /// </summary>
            protected override void BuildMainElements()
            {
                Text titleText;
                if (Container.TryGetSubElement(elementId, TASK_ITEM_TITLE, out titleText))
                {
                    titleText.text = Item.Title;
                }

                if (Container.TryGetSubElement(elementId, TASK_ITEM_ICON, out taskIcon))
                {
                    if (string.IsNullOrEmpty(Item.Icon))
                    {
                        taskIcon.gameObject.SetActive(false);
                    }
                    else
                    {
                        LoadIcon(taskIcon, "UI/Textures/Icons/" + Item.Icon);
                    }
                }

                GameObject uncompleteGroup;
                Container.TryGetSubElement(elementId, TASK_ITEM_UNLOCKED_GROUP, out uncompleteGroup);

                GameObject lockedGroup;
                Container.TryGetSubElement(elementId, TASK_ITEM_LOCKED_GROUP, out lockedGroup);

                GameObject taskAnimatorObject;
                if (Container.TryGetSubElement(elementId, TASK_ITEM_ANIMATOR, out taskAnimatorObject))
                {
                    taskTaptipAnimator = taskAnimatorObject.GetComponent<Animator>();
                }

                if (CanStart)
                {
                    if (uncompleteGroup != null)
                    {
                        uncompleteGroup.SetActive(true);
                    }
                    if (lockedGroup != null)
                    {
                        lockedGroup.SetActive(false);
                    }

                    if (taskTaptipAnimator != null)
                    {
                        taskTaptipAnimator.Play("taskNormalState");
                    }

                    Text amountText;
                    if (Container.TryGetSubElement(elementId, TASK_ITEM_TIME_AMOUNT, out amountText))
                    {
                        amountText.text = Utilities.FormatTimeShort(completeTime);
                    }

                    SetAdditionalCharacterIcon();

                    // Rarity images are reset before rewards are filled so a rebuild does not
                    // leave the previous rarity visible next to the new one.
                    ResetRewardIconStates(TASK_ITEM_REWARD_RARITY_IMAGE_3_PREFIX);
                    ResetRewardIconStates(TASK_ITEM_REWARD_RARITY_IMAGE_4_PREFIX);
                    PopulateRewards();
                    SetupDragDrop();
                }
                else
                {
                    if (uncompleteGroup != null)
                    {
                        uncompleteGroup.SetActive(false);
                    }

                    if (lockedGroup != null)
                    {
                        lockedGroup.SetActive(true);
                    }

                    if (taskTaptipAnimator != null)
                    {
                        taskTaptipAnimator.Play("taskNormalLockedState");
                    }
                    PopulateLockedGroup();
                    // Only locked rows listen; an unlocked row has nothing to wait for.
                    AddRebuildListenersForCanStart();
                }

                // Runs after both branches, followed by disabling and then reapplying highlights,
                // so the final highlight matches the CanStart value just used.
                SetMomentIndicator();
                DisableHighlightObjects();
                HighlightItem();
            }

            /// <summary>
            /// Removes the world-event handler before unloading so the handler does not keep
            /// rebuilding a row that no longer exists.
            /// </summary>
            protected override void OnUnload()
            {
                RemoveRebuildListenersForCanStart();
                base.OnUnload();
            }

            /// <summary>
            /// Registers once, and only while the destination is still locked. The handler compares
            /// the string form of the event's first argument with the task's destination uid.
            /// </summary>
            void AddRebuildListenersForCanStart()
            {
                if (listenerEntityAddedToWorld == 0 && !taskItem.IsDestinationUnlocked())
                {
                    listenerEntityAddedToWorld = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_ADDED_TO_WORLD, delegate(object[] args)
                                                                                           {
                                                                                               if (args[0].ToString() == taskItem.Destination)
                                                                                               {
                                                                                                   OnRebuildListenerEvent();
                                                                                               }
                                                                                           });
                }
            }

            void RemoveRebuildListenersForCanStart()
            {
                if (listenerEntityAddedToWorld != 0)
                {
                    Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_ADDED_TO_WORLD, listenerEntityAddedToWorld);
                    listenerEntityAddedToWorld = 0;
                }
            }

            /// <summary>
            /// Rebuilds only when the task can now start. If the partner or the task itself is
            /// still locked, the handler stays registered for the next event.
            /// </summary>
            void OnRebuildListenerEvent()
            {
                if (CanStart)
                {
                    RemoveRebuildListenersForCanStart();
                    BuildMainElements();
                }
            }

            /// <summary>
            /// Hides the guaranteed, common, uncommon, rare and epic images for one prefix; missing
            /// elements are skipped.
            /// </summary>
            void ResetRewardIconStates(string prefix)
            {
                Image activeElement;
                if (Container.TryGetSubElement(elementId, prefix + GUARANTEED_RARITY_STRING, out activeElement))
                {
                    activeElement.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement(elementId, prefix + COMMON_RARITY_STRING, out activeElement))
                {
                    activeElement.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement(elementId, prefix + UNCOMMON_RARITY_STRING, out activeElement))
                {
                    activeElement.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement(elementId, prefix + RARE_RARITY_STRING, out activeElement))
                {
                    activeElement.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement(elementId, prefix + EPIC_RARITY_STRING, out activeElement))
                {
                    activeElement.gameObject.SetActive(false);
                }
            }

            /// <summary>
            /// Rewards 0 and 1 fill the fixed slots. From index 2, the first active resource drop
            /// fills slot 3 and the second fills slot 4, and the scan stops there. Example: [coins,
            /// xp, X inactive, Y, Z] puts Y in slot 3 and Z in slot 4. Both containers start
            /// hidden, so a task with no such drops shows neither.
            /// </summary>
            void PopulateRewards()
            {
                if (taskItem.Rewards != null && taskItem.Rewards.Count > 0)
                {
                    SetReward(taskItem.Rewards[0], TASK_ITEM_REWARD_ICON_1, TASK_ITEM_REWARD_TEXT_1);

                    if (taskItem.Rewards.Count > 1)
                    {
                        SetReward(taskItem.Rewards[1], TASK_ITEM_REWARD_ICON_2, TASK_ITEM_REWARD_TEXT_2);
                    }

                    GameObject rareDropContainer;
                    if (Container.TryGetSubElement(elementId, TASK_ITEM_REWARD_CONTAINER_3, out rareDropContainer))
                    {
                        rareDropContainer.SetActive(false);
                    }

                    GameObject epicDropContainer;
                    if (Container.TryGetSubElement(elementId, TASK_ITEM_REWARD_CONTAINER_4, out epicDropContainer))
                    {
                        epicDropContainer.SetActive(false);
                    }

                    if (taskItem.Rewards.Count > 2)
                    {
                        bool useFirst = false;
                        for (int i = 2; i < taskItem.Rewards.Count; ++i)
                        {
                            ResourceItem reward = GetActiveResourceReward(taskItem.Rewards[i]);

                            if (reward != null)
                            {
                                if (!useFirst)
                                {
                                    SetResourceReward(TASK_ITEM_REWARD_RARITY_IMAGE_3_PREFIX, TASK_ITEM_REWARD_RARE_TEXT_3, TASK_ITEM_REWARD_ICON_3, reward);
                                    if (rareDropContainer != null)
                                    {
                                        rareDropContainer.SetActive(true);
                                    }
                                    useFirst = true;
                                }
                                else
                                {
                                    SetResourceReward(TASK_ITEM_REWARD_RARITY_IMAGE_4_PREFIX, TASK_ITEM_REWARD_RARE_TEXT_4, TASK_ITEM_REWARD_ICON_4, reward);
                                    if (epicDropContainer != null)
                                    {
                                        epicDropContainer.SetActive(true);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Resets the shared cursor so the three slots are assigned in order 1, 2, 3. Example:
            /// a task with a destination, a partner and one start condition gets building, partner
            /// and scalar. Without a destination, slot 1 takes the partner and slot 2 takes the
            /// first start condition.
            /// </summary>
            void PopulateLockedGroup()
            {
                destinationReqSet = false;
                characterReqSet = false;
                startConditionsIndex = 0;
                Text lockedText;
                if (Container.TryGetSubElement(elementId, TASK_ITEM_REQUIRES, out lockedText))
                {
                    lockedText.text = Service.Get<StringData>().GetString(REQUIRES_STRING_UID);
                }

                Container.TryGetSubElement(elementId, TASK_ITEM_RETURN_FROM_TAPTIP_BUTTON, out returnButton);
                Container.TryGetSubElement(elementId, TASK_ITEM_SHOW_BUTTON, out showMeButton);
                if (Container.TryGetSubElement(elementId, TASK_ITEM_SHOW_TEXT, out showMeText))
                {
                    showMeText.text = Service.Get<StringData>().GetString(SHOW_ME_STRING_UID);
                }
                Container.TryGetSubElement(elementId, TASK_ITEM_REQUIREMENT_TITLE_TEXT, out requirementTitle);
                Container.TryGetSubElement(elementId, TASK_ITEM_REQUIREMENT_INFO_TEXT, out requirementInfo);

                SetupRequirementObject(1, out requirementOne);
                SetupRequirementObject(2, out requirementTwo);
                SetupRequirementObject(3, out requirementThree);
            }

            /// <summary>
            /// Looks up one slot's container, icon, button, check and text. Missing elements are
            /// only logged, but the RequirementItem constructor uses text, checkmark, icon and
            /// button directly, so each slot's elements must exist in the prefab. The animator
            /// comes from the icon when it exists.
            /// </summary>
            void SetupRequirementObject(int number, out RequirementItem requirement)
            {
                GameObject container;
                UnityEngine.Animator animator = null;
                Image icon;
                Button button;
                Image check;
                Text text;
                if (!Container.TryGetSubElement(elementId, FormatRequirementString(number, TASK_ITEM_REQUIREMENT_CONTAINER), out container))
                {
                    Log.Warning("Missing requirement element: {0}", TASK_ITEM_REQUIREMENT_CONTAINER);
                }
                if (Container.TryGetSubElement(elementId, FormatRequirementString(number, TASK_ITEM_REQUIREMENT_ICON), out icon))
                {
                    animator = icon.GetComponent<Animator>();
                }
                else
                {
                    Log.Warning("Missing requirement element: {0}", TASK_ITEM_REQUIREMENT_ICON);
                }

                if (!Container.TryGetSubElement(elementId, FormatRequirementString(number, TASK_ITEM_REQUIREMENT_BUTTON), out button))
                {
                    Log.Warning("Missing requirement element: {0}", TASK_ITEM_REQUIREMENT_BUTTON);
                }
                if (!Container.TryGetSubElement(elementId, FormatRequirementString(number, TASK_ITEM_REQUIREMENT_CHECK), out check))
                {
                    Log.Warning("Missing requirement element: {0}", TASK_ITEM_REQUIREMENT_CHECK);
                }
                if (!Container.TryGetSubElement(elementId, FormatRequirementString(number, TASK_ITEM_REQUIREMENT_TEXT), out text))
                {
                    Log.Warning("Missing requirement element: {0}", TASK_ITEM_REQUIREMENT_TEXT);
                }

                requirement = new RequirementItem(this, container, button, icon, check, text, animator, number);
            }

            /// <summary>
            /// Example: slot 2 with suffix "icon" gives "task_item_requirement2_icon".
            /// </summary>
            string FormatRequirementString(int number, string suffix)
            {
                return string.Format("{0}{1}_{2}", TASK_ITEM_REQUIREMENT, number, suffix);
            }

            /// <summary>
            /// Flips the clicked slot into its taptip. It hides the locked highlight, disables the
            /// slot button against repeat clicks, wires the return button to this slot, fills the
            /// title and description, and hides the other two slots. Slot numbers outside 1 to 3
            /// hide nothing.
            /// </summary>
            void OnTaptipClick(int number, Button button, string uid, RequirementType reqType = RequirementType.NONE)
            {
                AudioUtils.PlaySound("UI/Button");

                if (lockedQuestActiveContainer != null)
                {
                    lockedQuestActiveContainer.SetActive(false);
                }

                if (taskTaptipAnimator != null)
                {
                    taskTaptipAnimator.Play(GetAnimationString(number, true));
                }

                if (button != null)
                {
                    button.interactable = false;
                }

                SetReturnButtonOnClick(number, button);
                FillOutTaptipInfo(uid, reqType);
                DisableHighlightObjects();

                if (requirementOne != null && requirementTwo != null && requirementThree != null)
                {
                    switch (number)
                    {
                        case 1:
                            requirementTwo.Hide();
                            requirementThree.Hide();
                            break;
                        case 2:
                            requirementOne.Hide();
                            requirementThree.Hide();
                            break;
                        case 3:
                            requirementOne.Hide();
                            requirementTwo.Hide();
                            break;
                        default:
                            break;
                    }
                }
            }

            /// <summary>
            /// Clears earlier listeners so the return button only undoes the latest taptip. On
            /// return it plays the slot's return clip, re-enables the slot button, drops the
            /// show-me listeners, shows all three slots (Show skips disabled ones) and reapplies
            /// the highlight.
            /// </summary>
            void SetReturnButtonOnClick(int number, Button button)
            {
                AudioUtils.PlaySound("UI/Button");
                if (returnButton != null)
                {
                    returnButton.onClick.RemoveAllListeners();
                    AddListener(returnButton.onClick, () =>
                    {
                        if (button == null)
                            return;

                        AudioUtils.PlaySound("UI/Button");

                        if (lockedQuestActiveContainer != null)
                        {
                            lockedQuestActiveContainer.SetActive(true);
                        }

                        taskTaptipAnimator.Play(GetAnimationString(number, false));

                        if (button != null)
                        {
                            button.interactable = true;
                        }

                        if (showMeButton != null)
                        {
                            showMeButton.onClick.RemoveAllListeners();
                        }

                        requirementOne.Show();
                        requirementTwo.Show();
                        requirementThree.Show();
                        HighlightItem();
                    });
                }
            }

            /// <summary>
            /// SCALAR, LEVEL, BUILDING, CHARACTER and OUTFIT have keys except SCALAR; SCALAR and
            /// NONE fall to default and produce an empty description.
            /// </summary>
            string GetRequirementDescription(RequirementType reqType)
            {
                string output = string.Empty;

                switch (reqType)
                {
                    case RequirementType.BUILDING:
                        output = Service.Get<StringData>().GetString(STRING_MOMENT_REQUIREMENT_BUILDING);
                        break;
                    case RequirementType.CHARACTER:
                        output = Service.Get<StringData>().GetString(STRING_MOMENT_REQUIREMENT_CHAR);
                        break;
                    case RequirementType.LEVEL:
                        output = Service.Get<StringData>().GetString(STRING_MOMENT_REQUIREMENT_CHAR_LEVEL);
                        break;
                    case RequirementType.OUTFIT:
                        output = Service.Get<StringData>().GetString(STRING_MOMENT_REQUIREMENT_OUTFIT);
                        break;
                    default:
                        break;
                }

                return output;
            }


            /// <summary>
            /// The title is the item's Title, or the character's Name for characters; an unknown
            /// uid leaves title and description empty. The show-me button is hidden when the
            /// requirement is the screen's own character. Otherwise it closes the screen with true,
            /// starts guidance toward the requirement and logs the action.
            /// </summary>
            void FillOutTaptipInfo(string uid, RequirementType reqType = RequirementType.NONE)
            {
                string name = string.Empty;
                string info = string.Empty;

                BaseItem item;
                Service.Get<GameData>().TryGetItem(uid, out item);
                GameItem gameItem = item as GameItem;
                if (gameItem != null)
                {
                    name = gameItem.Title;
                    info = GetRequirementDescription(reqType);
                    CharacterItem characterItem = gameItem as CharacterItem;

                    if (characterItem != null)
                    {
                        name = characterItem.Name;
                    }
                }

                if (requirementTitle != null)
                {
                    requirementTitle.text = name;
                }

                if (requirementInfo != null)
                {
                    requirementInfo.text = info;
                }

                string cgUid = string.Empty;
                int unlockLevel = 0;

                CharacterItem characterWhoOwnsTask;
                if (Service.Get<GameData>().TryGetItem(characterUid, out characterWhoOwnsTask))
                {
                    // The content group and unlock level of the row's character are only read for
                    // the analytics event sent from the show-me button.
                    cgUid = characterWhoOwnsTask.GetEventOrContentGroup;
                    unlockLevel = characterWhoOwnsTask.ContentGroupUnlockLevel;
                }

                if (uid == screen.ownerCharacterUid)
                {
                    showMeButton.gameObject.SetActive(false);
                }
                else
                {
                    showMeButton.gameObject.SetActive(true);
                    AddListener(showMeButton.onClick, () =>
                    {
                        AudioUtils.PlaySound("UI/Button");
                        screen.Close(true);
                        GuidanceUtil.ResourceShowMe(uid, taskItem.Uid);
                        Service.Get<BI>().SendShowMeButtonAction("task_" + characterUid, taskItem.Uid, uid, cgUid, unlockLevel.ToString());
                    });
                }
            }

            /// <summary>
            /// Example: slot 2 with animateTo true gives "task2FlipToTaptip", and false gives
            /// "task2ReturnFromTaptip".
            /// </summary>
            string GetAnimationString(int number, bool animateTo)
            {
                string returnString = "task" + number;

                if (animateTo)
                {
                    returnString = returnString + "FlipToTaptip";
                }
                else
                {
                    returnString = returnString + "ReturnFromTaptip";
                }

                return returnString;
            }

            /// <summary>
            /// Hides the friend icon, then for a multi-character task loads the icon of the task
            /// outfit at the same index as the other character. Example: characters [A, B] with
            /// characterUid "A" loads Outfits[1]. Rows without the friend element are skipped.
            /// </summary>
            void SetAdditionalCharacterIcon()
            {
                Image activeElement;
                if (!Container.TryGetSubElement(elementId, TASK_ITEM_FRIEND_ICON, out activeElement))
                {
                    return;
                }

                activeElement.gameObject.SetActive(false);

                if (characters.Count > 1)
                {
                    foreach (var uid in characters)
                    {
                        if (!characterUid.Contains(uid))
                        {
                            CharacterItem character;
                            Service.Get<GameData>().TryGetItem(uid, out character);

                            if (character != null)
                            {
                                int index = characters.IndexOf(uid);
                                if (!string.IsNullOrEmpty(character.Icon))
                                {
                                    BaseItem outfit;
                                    Service.Get<GameData>().TryGetItem(taskItem.Outfits[index], out outfit);
                                    GameItem gameItem = outfit as GameItem;
                                    LoadIcon(activeElement, "UI/Textures/character_icons/" + gameItem.Icon);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Parses the reward string into amount, uid and operation. It returns the matching
            /// ResourceItem only when it is an active drop; unknown uids, non-game items,
            /// non-resources and inactive drops all give null.
            /// </summary>
            ResourceItem GetActiveResourceReward(string rewardString)
            {
                int amount;
                string uid;
                GameData.ScalarOperation operation;
                GameData.ParseReward(rewardString, out amount, out uid, out operation);

                BaseItem baseItem;
                Service.Get<GameData>().TryGetItem(uid, out baseItem);

                if (baseItem == null)
                {
                    return null;
                }

                GameItem gameItem = baseItem as GameItem;

                if (gameItem == null)
                {
                    return null;
                }

                ResourceItem resourceReward = gameItem as ResourceItem;

                if (resourceReward != null && !resourceReward.IsActiveDrop())
                {
                    return null;
                }

                return resourceReward;
            }

            /// <summary>
            /// Parses the reward, then sets the slot's icon, hidden when the item has none, and its
            /// amount text. An unknown or non-game item leaves the slot untouched.
            /// </summary>
            void SetReward(string rewardString, string iconString, string amountString)
            {
                int amount;
                string uid;
                GameData.ScalarOperation operation;
                GameData.ParseReward(rewardString, out amount, out uid, out operation);

                BaseItem baseItem;
                Service.Get<GameData>().TryGetItem(uid, out baseItem);

                if (baseItem == null)
                {
                    return;
                }

                GameItem gameItem = baseItem as GameItem;

                if (gameItem == null)
                {
                    return;
                }

                Image resourceIcon;
                if (Container.TryGetSubElement(elementId, iconString, out resourceIcon))
                {
                    if (string.IsNullOrEmpty(gameItem.Icon))
                    {
                        resourceIcon.gameObject.SetActive(false);
                    }
                    else
                    {
                        LoadIcon(resourceIcon, "UI/Textures/Icons/" + gameItem.Icon);
                    }
                }

                Text resourceAmountText;
                if (Container.TryGetSubElement(elementId, amountString, out resourceAmountText))
                {
                    resourceAmountText.text = amount.ToString();
                    resourceAmountText.gameObject.SetActive(true);
                }
            }

            /// <summary>
            /// The rarity string selects both the image suffix and the label. Example: "rare" with
            /// the slot 3 prefix shows "task_item_reward3_rarity_rare" and the
            /// "normalized_drop_rare" string, coloured by the UXSettings colour for "rare".
            /// </summary>
            void SetResourceReward(string rarityImageString, string rarityTextString, string iconString, ResourceItem reward)
            {
                string rarity = reward.GetRarity();

                Image resourceRarityImage;
                if (Container.TryGetSubElement(elementId, rarityImageString + rarity, out resourceRarityImage))
                {
                    resourceRarityImage.gameObject.SetActive(true);
                }

                Text resourceRarityText;
                if (Container.TryGetSubElement(elementId, rarityTextString, out resourceRarityText))
                {
                    resourceRarityText.color = Service.Get<UXSettings>().GetColor(rarity);
                    resourceRarityText.text = Service.Get<StringData>().GetString("normalized_drop_" + rarity);
                }

                Image resourceIcon;
                if (Container.TryGetSubElement(elementId, iconString, out resourceIcon))
                {
                    if (string.IsNullOrEmpty(reward.Icon))
                    {
                        resourceIcon.gameObject.SetActive(false);
                    }
                    else
                    {
                        LoadIcon(resourceIcon, "UI/Textures/Icons/" + reward.Icon);
                    }
                }
            }

            /// <summary>
            /// Hides the indicator first, then shows it with its particles and the gold movie icon
            /// only for exterior tasks. The same element is fetched once as a GameObject and once
            /// as an Image.
            /// </summary>
            void SetMomentIndicator()
            {
                GameObject indicatorRoot;
                if (Container.TryGetSubElement(elementId, EPIC_MOMENT_INDICATOR, out indicatorRoot))
                {
                    indicatorRoot.SetActive(false);
                }

                Image epicMomentImage;
                if (Container.TryGetSubElement(elementId, EPIC_MOMENT_INDICATOR, out epicMomentImage) && isExterior)
                {
                    if (indicatorRoot != null)
                    {
                        indicatorRoot.SetActive(true);
                    }
                    GameObject epicMomentParticle;
                    if (Container.TryGetSubElement(elementId, EPIC_MOMENT_PARTICLES, out epicMomentParticle))
                    {
                        epicMomentParticle.SetActive(true);
                    }

                    LoadIcon(epicMomentImage, "UI/Textures/Icons/" + EPIC_MOMENT_MOVIE_ICON);
                }
            }

            /// <summary>
            /// The draggable Image and the drag component come from the same element name.
            /// dragParent records the circle's original parent so a failed drop can put it back.
            /// </summary>
            void SetupDragDrop()
            {
                GameObject dragItemAnimationObject;
                if (Container.TryGetSubElement(elementId, TASK_ITEM_DRAG_ANIMATOR, out dragItemAnimationObject))
                {
                    dragItemAnimator = dragItemAnimationObject.GetComponent<Animator>();
                }

                if (Container.TryGetSubElement(elementId, TASK_DRAGGABLE, out draggableTask))
                {
                    dragParent = draggableTask.transform.parent.gameObject;
                }

                if (Container.TryGetSubElement(elementId, TASK_ITEM_DRAG, out dragDropItem))
                {
                    dragDropItem.OnDragStart = DragDropStartHandler;
                    dragDropItem.OnDragRelease = DragDropReleaseHandler;
                    dragDropItem.OnDragMove = OnDragMove;
                }
            }

            /// <summary>
            /// Starts a drag: plays the tap clip, shows the drop target, hides the tutorial arrow,
            /// attaches the particles and lifts the circle into the container. Scrolling is
            /// disabled so the drag does not scroll the list.
            /// </summary>
            bool DragDropStartHandler(UXDragDropItem item)
            {
                if (dragItemAnimator != null)
                {
                    dragItemAnimator.Play(TAP_STATE_ANIMATION);
                }
                screen.dropTarget.GetComponent<Image>().enabled = true;

                
                GamePlayer player = Service.Get<GamePlayer>();
                if (player != null)
                {
                    TutorialModule tutorialModule = player.GetModule<TutorialModule>();
                    if (tutorialModule != null)
                    {
                        tutorialModule.HideTutorialArrow();
                    }
                }

                screen.SetParticleParent(item.gameObject);
                if (draggableTask != null)
                {
                    // SetParent with true keeps the world position so the circle does not jump;
                    // the local position recorded next is in container space, which is the space
                    // the return tween animates in.
                    draggableTask.transform.SetParent(itemContainer.gameObject.transform, true);
                    taskReturnPosition = draggableTask.transform.localPosition;
                }

                itemContainer.EnableScrolling = false;

                return true;
            }

            /// <summary>
            /// Uses the name of the hovered object: over the drop target it enlarges the area and
            /// plays the over-drop clip, and elsewhere it shrinks it and plays the drag clip.
            /// Frames with nothing under the pointer change nothing.
            /// </summary>
            bool OnDragMove(UXDragDropItem uxDropItem, PointerEventData eventData)
            {
                if (eventData.pointerEnter != null)
                {
                    if (screen.IsPointerEventOnTarget(eventData.pointerEnter.name))
                    {
                        screen.EnlargeDropArea();
                        if (dragItemAnimator != null)
                        {
                            dragItemAnimator.Play(OVER_DROP_STATE_ANIMATION);
                        }
                    }
                    else
                    {
                        screen.ShrinkDropArea();
                        if (dragItemAnimator != null)
                        {
                            dragItemAnimator.Play(DRAG_STATE_ANIMATION);
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// A drop on the target hides the circle, plays the drop clip and sound, and calls
            /// StartTask, which closes the screen on every path. Any other drop tweens the circle
            /// back over 0.2 s and restores its parent, scale and the list's scrolling when the
            /// tween ends. The drop target image is hidden in both cases.
            /// </summary>
            bool DragDropReleaseHandler(UXDragDropItem uxDropItem, GameObject surface)
            {
                screen.TurnOffParticles();

                if (screen.IsSurfaceOnTarget(surface))
                {
                    if (draggableTask != null)
                    {
                        draggableTask.gameObject.SetActive(false);
                    }
                    if (dragItemAnimator != null)
                    {
                        dragItemAnimator.Play(DROP_STATE_ANIMATION);
                    }

                    if (screen.audioManager != null)
                    {
                        screen.audioManager.PlaySound("UI/DropTaskOntoCharacter");
                    }
                    screen.StartTask(taskItem, characterUid);
                }
                else
                {
                    if (draggableTask != null)
                    {
                        // An earlier return tween still running is cleared so two tweens do not
                        // write the position at once.
                        if (draggableTaskTweener != null)
                        {
                            draggableTaskTweener.Clear();
                        }
                        draggableTaskTweener = AwesomeTweenVector3.Create(draggableTask.gameObject, taskReturnPosition, 0.2f,
                            AwesomeTweenVector3.Method.EaseOut, delegate
                            {
                                return draggableTask.transform.localPosition;
                            }, delegate(Vector3 val)
                            {
                                draggableTask.transform.localPosition = val;
                            },
                            delegate
                            {
                                draggableTask.transform.SetParent(dragParent.transform, true);
                                draggableTask.transform.localScale = Vector3.one;
                                itemContainer.EnableScrolling = true;
                            });
                    }
                    if (dragItemAnimator != null)
                    {
                        dragItemAnimator.Play(IDLE_STATE_ANIMATION);
                    }
                }
                screen.dropTarget.GetComponent<Image>().enabled = false;

                return true;
            }

            /// <summary>
            /// Prefers the row's "tutorial_target" element. Without it, it points at the task icon
            /// when there is one, and then calls the base with no target as well.
            /// </summary>
            public override void ShowTutorialArrow(GameObject shroudTarget = null)
            {
                GameObject tutorialElement;
                if (Container.TryGetSubElement(elementId, TASK_ITEM_TUTORIAL_TARGET, out tutorialElement))
                {
                    base.ShowTutorialArrow(tutorialElement);
                }
                else
                {
                    if(taskIcon != null)
                    {
                        base.ShowTutorialArrow(taskIcon.gameObject);
                    }
                    base.ShowTutorialArrow();
                }
            }

            /// <summary>
            /// When this container is the tutorial scroll view, only the row for the tutorial uid
            /// is shown; otherwise every row is shown.
            /// </summary>
            public override bool ShouldShow()
            {
                if (screen.IsScrollViewTutorialTarget(Container.name))
                {
                    return screen.IsScrollViewTutorialUid(Item.Uid);
                }
                return true;
            }

            public override bool ShouldShowTutorialArrow()
            {
                return screen.IsScrollViewTutorialUid(Item.Uid);
            }

            /// <summary>
            /// Row order comes from TaskItem.CompareTo; any item that is not a task row sorts after
            /// this one.
            /// </summary>
            public override int CompareTo(IContainerItem other)
            {
                UXTaskItem otherTask = other as UXTaskItem;

                if (otherTask == null)
                {
                    return -1;
                }

                return taskItem.CompareTo(otherTask.taskItem);
            }

            /// <summary>
            /// One requirement slot of a locked row. It takes the next source from the parent's
            /// shared cursor (destination, partner, then start conditions) and shows either a
            /// checkmark when the requirement is met or a button that opens its taptip.
            /// </summary>
            private class RequirementItem
            {
                 UXTaskItem parent;

                 bool hasRequirement = false;

                 const string CHARACTER_LVL_STRING_UID = "character_task_screen_lvl_text";

                public string uid = string.Empty;
                public int order = 0;
                public string outfitUid = string.Empty;
                int amountNeeded = 0;
                public GameObject container;
                public Image icon;
                public Button button;
                public Image checkmark;
                public Text text;
                public Animator animator;

                bool active = true;
                RequirementType itemReqType = RequirementType.NONE;

                /// <summary>
                /// Hides text, check and icon and resets the button before SetupData chooses the
                /// source. A slot that stays active shows its container: a met requirement gets the
                /// checkmark and its animator stops, and an unmet one gets the taptip button. A
                /// slot that SetupData disabled stays hidden.
                /// </summary>
                public RequirementItem(UXTaskItem parent, GameObject container, Button button, Image icon, Image checkmark, Text text, Animator animator, int order)
                {
                    this.parent = parent;
                    this.container = container;
                    this.button = button;
                    this.icon = icon;
                    this.order = order;
                    this.checkmark = checkmark;
                    this.text = text;
                    this.animator = animator;

                    text.gameObject.SetActive(false);
                    checkmark.gameObject.SetActive(false);
                    icon.gameObject.SetActive(false);
                    this.button.onClick.RemoveAllListeners();
                    this.button.interactable = true;
                    this.button.gameObject.SetActive(true);
                    SetupData();

                    if (active)
                    {
                        container.SetActive(true);

                        if (hasRequirement)
                        {
                            this.checkmark.gameObject.SetActive(true);
                            animator.enabled = false;
                        }
                        else
                        {
                            SetupButton();
                        }
                    }
                }

                /// <summary>
                /// Takes the first unused source. The destination is taken only by the first slot
                /// that runs, and its flag is set even when the task has no destination, so the
                /// next check moves on. Next comes the first task character that is not the
                /// screen's owner, then the next start condition. The chosen uid then decides the
                /// icon, or the slot is disabled.
                /// </summary>
                void SetupData()
                {
                    string folder = string.Empty;
                    bool dataAssigned = false;
                    if (!parent.destinationReqSet)
                    {
                        if (!string.IsNullOrEmpty(parent.taskItem.Destination) && !dataAssigned)
                        {
                            uid = parent.taskItem.Destination;
                            folder = "UI/Textures/Icons/";
                            DetermineHasRequirement(RequirementType.BUILDING);
                            dataAssigned = true;
                            itemReqType = RequirementType.BUILDING;
                        }
                        parent.destinationReqSet = true;
                    }

                    if (!parent.characterReqSet && !dataAssigned)
                    {
                        if (parent.taskItem.Characters.Count > 1)
                        {
                            for (int i = 0; i < parent.taskItem.Characters.Count; ++i)
                            {
                                if (parent.taskItem.Characters[i] != parent.screen.ownerCharacterUid)
                                {
                                    uid = parent.taskItem.Characters[i];
                                    outfitUid = parent.taskItem.Outfits[i];
                                    folder = "UI/Textures/character_icons/";
                                    DetermineHasRequirement(RequirementType.OUTFIT);
                                    
                                    dataAssigned = true;

                                    // Partner outfits whose uid ends in "_default" are described
                                    // as a character requirement, others as an outfit requirement;
                                    // the met check above uses the OUTFIT rule in both cases.
                                    if(outfitUid.FastEndsWith("_default"))
                                    {
                                        itemReqType = RequirementType.CHARACTER;
                                    }
                                    else
                                    {
                                        itemReqType = RequirementType.OUTFIT;
                                    }
                                    break;
                                }
                            }
                        }
                        parent.characterReqSet = true;
                    }

                    if (!dataAssigned)
                    {
                        if (parent.startConditionsIndex < parent.taskItem.StartConditions.Count)
                        {
                            string scalar;
                            GameData.ScalarOperation operation;
                            // Start conditions use the reward string format: the parsed amount
                            // becomes amountNeeded and the uid becomes the scalar to compare
                            // against.
                            GameData.ParseReward(parent.taskItem.StartConditions[parent.startConditionsIndex],
                                                 out amountNeeded, out scalar, out operation);
                            uid = scalar;
                            parent.startConditionsIndex = parent.startConditionsIndex + 1;
                            DetermineHasRequirement(RequirementType.SCALAR);
                            dataAssigned = true;
                            itemReqType = RequirementType.SCALAR;
                        }
                    }

                    // An icon source is chosen in order: the partner's outfit icon, then the
                    // item's own icon. A known item without either disables the slot, and so does
                    // an empty uid.
                    if (!string.IsNullOrEmpty(uid))
                    {
                        BaseItem item;
                        Service.Get<GameData>().TryGetItem(uid, out item);
                        GameItem gameItem = item as GameItem;

                        if (gameItem != null)
                        {
                            if (!string.IsNullOrEmpty(outfitUid))
                            {
                                BaseItem outfit;
                                if (Service.Get<GameData>().TryGetItem(outfitUid, out outfit))
                                {
                                    GameItem outfitGameItem = outfit as GameItem;
                                    parent.LoadIcon(icon, folder + outfitGameItem.Icon);
                                }
                            }
                            else if (!string.IsNullOrEmpty(gameItem.Icon))
                            {
                                parent.LoadIcon(icon, folder + gameItem.Icon);
                            }
                            else
                            {
                                Disable();
                            }
                        }
                        else if (uid.FastEndsWith("_level"))
                        {
                            itemReqType = RequirementType.LEVEL;
                            //remove the _level extension
                            uid = uid.Substring(0, uid.Length - 6);
                            if (Service.Get<GameData>().TryGetItem(uid, out item))
                            {
                                gameItem = item as GameItem;
                                if (gameItem != null && !string.IsNullOrEmpty(gameItem.Icon))
                                {
                                    folder = "UI/Textures/character_icons/";
                                    parent.LoadIcon(icon, folder + gameItem.Icon);
                                    text.text = Service.Get<StringData>().GetString(CHARACTER_LVL_STRING_UID) + amountNeeded;
                                    text.gameObject.SetActive(true);
                                }
                                else
                                {
                                    Disable();
                                }
                            }
                        }
                    }
                    else
                    {
                        Disable();
                    }
                }

                /// <summary>
                /// Buildings and characters are met when an unlocked entity with that uid exists in
                /// the location. Scalars are met when the player's value reaches amountNeeded.
                /// Outfits need the partner's entity unlocked and the outfit scalar at least
                /// MAX_TANDEM_MOMENT_CHARS. hasRequirement is only ever set to true here.
                /// </summary>
                void DetermineHasRequirement(RequirementType type)
                {
                    switch (type)
                    {
                        case RequirementType.CHARACTER:
                        case RequirementType.BUILDING:
                            if (Service.Get<Location>().GetFirstUnlockedEntity(uid) != null)
                            {
                                hasRequirement = true;
                            }
                            break;
                        case RequirementType.SCALAR:
                            if (Service.Get<PlayerData>().GetScalar(uid) >= amountNeeded)
                            {
                                hasRequirement = true;
                            }
                            break;
                        case RequirementType.OUTFIT:
                            if(Service.Get<Location>().GetFirstUnlockedEntity(uid) != null && 
                                Service.Get<PlayerData>().GetScalar(outfitUid) >= CharacterTaskScreen.MAX_TANDEM_MOMENT_CHARS)
                            {
                                hasRequirement = true;
                            }
                            break;
                    }
                }

                /// <summary>
                /// The delegate reads order, button, uid and itemReqType when clicked, so it uses
                /// the values SetupData left on this slot.
                /// </summary>
                void SetupButton()
                {
                    parent.AddListener(button.onClick, delegate
                    {
                        parent.OnTaptipClick(order, button, uid, itemReqType);
                    });
                }

                /// <summary>
                /// Show and Hide do nothing for disabled slots, so a return from a taptip cannot
                /// reveal a slot that has no requirement.
                /// </summary>
                public void Show()
                {
                    if (active)
                    {
                        container.SetActive(true);
                    }
                }

                public void Hide()
                {
                    if (active)
                    {
                        container.SetActive(false);
                    }
                }

                void Disable()
                {
                    container.SetActive(false);
                    button.gameObject.SetActive(false);
                    active = false;
                }
            }
        }
        #endregion

        #region Outfit items
        /// <summary>
        /// One outfit tab in the outfit grid. A click calls the screen's SelectOutfit. Tabs for
        /// unowned outfits show a lock, and a tab plays an alert animation when an active quest
        /// step refers to its outfit.
        /// </summary>
        private class UXOutfitItem : ContainerItem<CharacterTaskScreen>
        {
            const string OUTFIT_ITEM_ICON = "outfit_item_icon";
            const string OUTFIT_ITEM_UNSELECTED = "outfit_item_unselected";
            const string OUTFIT_ITEM_LOCK_ICON = "outfit_lock_icon";
            const string OUTFIT_ITEM_BUTTON = "outfit_item_button";

            protected override string tapTipId { get { return "outfit_taptip_button"; } }
            public OutfitItem.Instance OutfitItem { get; private set; }

            QuestItem questItem;

            bool initiallySelected;
            Image unselected;
            Button selectButton;
            Animator outfitHighlightAnimator;

            /// <summary>
            /// Element id is "outfit_item_" plus the outfit uid; the instance is kept as OutfitItem
            /// and its item as Item.
            /// </summary>
            public UXOutfitItem(OutfitItem.Instance itemInstance, ItemContainer itemContainer, CharacterTaskScreen currentTaskScreen, bool selected)
                : base("outfit_item_" + itemInstance.Item.Uid, itemContainer, currentTaskScreen)
            {
                OutfitItem = itemInstance;
                Item = itemInstance.Item;
                initiallySelected = selected;
            }

            /// <summary>
            /// Uses GetSubElement rather than TryGetSubElement, so icon, unselected overlay, button
            /// and lock must all exist. The icon is hidden when Item.Icon is empty and otherwise
            /// loaded from the low-res portrait. A tab marked as initially selected selects itself
            /// without animation.
            /// </summary>
            protected override void BuildMainElements()
            {
                OutfitItem item = (OutfitItem)Item;
                //Build the outfit elements
                Image icon = Container.GetSubElement<Image>(elementId, OUTFIT_ITEM_ICON);

                if (string.IsNullOrEmpty(Item.Icon))
                {
                    icon.gameObject.SetActive(false);
                }
                else
                {
                    LoadIcon(icon, "UI/Textures/ui_character/" + item.LowResPortrait);
                }

                unselected = Container.GetSubElement<Image>(elementId, OUTFIT_ITEM_UNSELECTED);
                unselected.gameObject.SetActive(true);

                selectButton = Container.GetSubElement<Button>(elementId, OUTFIT_ITEM_BUTTON);
                // Listener is added on each build, and selecting an already selected tab is a
                // no-op in the screen's SelectOutfit.
                selectButton.onClick.AddListener(delegate
                                                 {
                                                     screen.SelectOutfit(this);
                                                 });

                Image lockImage = Container.GetSubElement<Image>(elementId, OUTFIT_ITEM_LOCK_ICON);
                lockImage.gameObject.SetActive(!item.IsOwned);

                if (initiallySelected)
                {
                    screen.SelectOutfit(this, false);
                }

                HighLightOutfitTab();
            }

            /// <summary>
            /// Hides the unselected overlay; the click sound plays here, so the initial selection
            /// made during build also plays it.
            /// </summary>
            public void SelectOutfit()
            {
                AudioUtils.PlaySound("UI/Button");
                unselected.gameObject.SetActive(false);
            }

            public void DeselectOutfit()
            {
                unselected.gameObject.SetActive(true);
            }

            /// <summary>
            /// Outfits that are not owned and belong to an expired event are hidden; otherwise a
            /// tab is shown only when its outfit has unlock requirements.
            /// </summary>
            public override bool ShouldShow()
            {
                if (OutfitItem.Item.NotOwnedAndForExpiredEvent)
                {
                    return false;
                }
                return OutfitItem.Item.HasUnlockRequirements;
            }

            /// <summary>
            /// Plays "outfitTabAlert" when any step key of an active quest equals this outfit's
            /// uid, and "outfitTabIdle" otherwise. A null ActiveQuests, or a quest with null Steps
            /// met before a match, returns without playing either clip.
            /// </summary>
            public void HighLightOutfitTab()
            {
                outfitHighlightAnimator = unselected.GetComponent<Animator>();
                if (outfitHighlightAnimator == null)
                {
                    Log.Error("CharacterTaskScreen: Could not find animator for object {0}", outfitHighlightAnimator);
                    return;
                }

                GamePlayer player = Service.Get<GamePlayer>();
                if (player != null)
                {
                    QuestModule questModule = player.GetModule<QuestModule>();
                    if (questModule != null)
                    {
                        if (questModule.ActiveQuests == null){ return; }
    
                        foreach (var quest in questModule.ActiveQuests.Values)
                        {
                            if (quest.Steps == null){ return; }
                            for (int i = 0; i < quest.Steps.Count; ++i)
                            {
                                if (quest.Steps[i].Key == Item.Uid)
                                {
                                    outfitHighlightAnimator.Play("outfitTabAlert");
                                    return;
                                }
                            }
                        }
                    }
                }

                outfitHighlightAnimator.Play("outfitTabIdle");
            }
        }

        /// <summary>
        /// Kind of a requirement slot. It selects both the met check in DetermineHasRequirement and
        /// the description in GetRequirementDescription; NONE is the default when a slot has no
        /// source.
        /// </summary>
        public enum RequirementType
        {
            SCALAR,
            LEVEL,
            CHARACTER,
            BUILDING,
            OUTFIT,
            NONE
        }
        #endregion
    }
}
