/*
 * Screen that hosts an AssetViewer, which it creates in its constructor and passes itself to. On
 * load it prepares the task grid, wires the select button, and calls the viewer through
 * UpdateControls whenever the screen is open, loaded and visible. The select button opens an
 * EntityBrowserScreen, routes created entities to the viewer, and closes this screen; when the
 * browser closes, Show opens a fresh one. Grid clicks go to the viewer, which calls back into the
 * highlight methods here to color the animation buttons.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX.Elements.Container;
using Princess.Game.World;
using Princess.Game.Player.Module;
using Princess.Utils;
using Princess.Utils.Diagnostics;

using Princess.Game.World.Module;

namespace Princess.Game.UX.Screens
{
    public class AssetViewerScreen : ScreenBase
    {
        /// <summary>
        /// Loaded as a resource, because LoadAsResource returns true.
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/util/ui_asset_viewer";
        private const string SELECT_ASSET_BUTTON = "select_asset_button";
        private const string ASSET_CONTROLS = "asset_controls";

        // Animation Controls
        public const string IDLE_BUTTON = "idle_button";
        public const string IDLE_ACTIVE_BUTTON = "idle_active_button";
        public const string WALK_BUTTON = "walk_button";
        public const string WAVE_BUTTON = "wave_button";
        public const string LEVEL_UP_BUTTON = "level_up_button";
        public const string TASK_IN_BUTTON = "task_in_button";
        public const string TASK_LOOP_BUTTON = "task_loop_button";
        public const string TASK_OUT_BUTTON = "task_out_button";

        // Task Item Grid Contents
        private const string ITEM_GRID = "grid";
        /// <summary>
        /// Prefix passed to each ExtendedContainerItem created for the task grid.
        /// </summary>
        private const string GRID_ITEM_PREFIX = "grid_item_";

        // Outfit Grid Contents
        private const string OUTFIT_GRID = "grid_outfit";
        private const string GRID_OUTFIT_PREFIX = "grid_outfit_";

        // Screen Variables
        private static AssetViewerScreen screenInstance = null;
        private ItemContainer taskItemContainer;
        private ItemContainer outfitItemContainer;
        /// <summary>
        /// When a grid item matches this task, the grid scrolls to it and the field is cleared, so
        /// the scroll happens only once.
        /// </summary>
        private TaskItem scrollToTaskTarget = null;
        private OutfitItem scrollToOutfitTarget = null;

        private AssetViewer assetViewer;
        private GameObject assetControls;

        public AssetViewerScreen() : base(PREFAB_PATH, true)
        {
            // The viewer exists before the screen loads, but it only touches UI elements after the
            // IsLoaded checks.
            assetViewer = new AssetViewer(this);
        }
        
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
                return "AnimationViewerScreen";
            }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            get
            {
                return Princess.Game.UX.ScreenQueueOrder.HUD_BUTTON_SCREEN;
            }
        }

        protected override bool LoadAsResource
        {
            get
            {
                return true;
            }
        }

        // Screen Setup ==========================================================================
        protected override void OnScreenLoaded()
        {
            // The task grid is ready before the base load runs, and the controls are refreshed
            // after it.
            LoadTaskGrid();

            AddOnClickActionToButton(SELECT_ASSET_BUTTON, OnSelectEntityButtonClick, true);

            base.OnScreenLoaded();
            UpdateControls();
        }

        public override void RefreshView()
        {
            UpdateControls();
        }
        
        private void UpdateControls()
        {
            // Refresh calls are ignored after the screen closes and while it is hidden or not
            // loaded.
            if (!IsClosed && IsLoaded && Visible)
            {
                assetViewer.UpdateAssetControls();
            }
        }

        public void SetAssetControlsActive(bool isActive)
        {
            // The element is looked up once and cached. If it is missing, the call logs and
            // returns without resetting the highlights.
            if (assetControls == null && !TryGetElement(ASSET_CONTROLS, out assetControls))
            {
                Log.Error("ASSET_CONTROLS not found!");
                return;
            }
            assetControls.SetActive(isActive);

            // Reset button highlights
            if (isActive)
            {
                UpdateButtonOverrideHighlight(IDLE_BUTTON, false);
                UpdateButtonOverrideHighlight(IDLE_ACTIVE_BUTTON, false);
                UpdateButtonOverrideHighlight(WALK_BUTTON, false);
                UpdateButtonOverrideHighlight(TASK_IN_BUTTON, false);
                UpdateButtonOverrideHighlight(TASK_LOOP_BUTTON, false);
                UpdateButtonOverrideHighlight(TASK_OUT_BUTTON, false);
            }
        }

        private void SetButtonColor(string buttonName, Color color)
        {
            Image image;
            if (!TryGetElement<Image>(buttonName, out image))
            {
                Log.Error("Button not found: " + buttonName);
                return;
            }
            image.color = color;
        }
        
        // Callbacks ==========================================================================
        private void OnSelectEntityButtonClick()
        {
            // Does nothing if an entity browser is already open.
            if(Service.Get<ScreenManager>().GetScreen<EntityBrowserScreen>() != null) {
                return;
            }

            // Uses the registered EntityBrowserScreen service if there is one, and otherwise
            // creates a new browser.
            EntityBrowserScreen entityBrowser = Service.Get<EntityBrowserScreen>();
            if (entityBrowser == null)
            {
                entityBrowser = new EntityBrowserScreen();
            }
            entityBrowser.Load();
            // The handlers are added each time the browser opens from this button.
            entityBrowser.OnEntityCreatedEvent += assetViewer.OnTargetEntityCreated;
            entityBrowser.OnModalResultEvent += OnEntityBrowserClose;

            // The viewer closes while the browser is up. Because AssetViewer keeps its target in
            // static fields, the new screen opened by Show still sees the entity the browser
            // created.
            if (screenInstance != null)
            {
                screenInstance.Close();
                screenInstance = null;
            }
        }

        private void OnEntityBrowserClose(object result, object cookie)
        {
            Show();
        }

        // Show Screen ==========================================================================
        public static void Show()
        {

            if (screenInstance != null)
            {
                // Only one screen opened through Show stays open at a time.
                screenInstance.Close();
            }

            screenInstance = new AssetViewerScreen();
            screenInstance.Load();
        }

        // Task Item Grid Functions ==========================================================================
        private void LoadTaskGrid()
        {
            // Start runs before Clear. LoadTaskGridItems calls this method and then clears the
            // grid again.
            taskItemContainer = GetElement<ItemContainer>(ITEM_GRID);
            taskItemContainer.Start();
            taskItemContainer.Clear();
        }

        public void LoadTaskGridItems(Entity targetEntity)
        {
            LoadTaskGrid();
            taskItemContainer.Clear();

            GameData gameData = Service.Get<GameData>();
            // Missing game data is only logged, and execution continues.
            if (gameData == null)
            {
                Log.Error("Missing game data");
            }

            foreach (TaskItem taskItem in Service.Get<GameData>().GetItemsByType<TaskItem>())
            {
                // Can't use tasks for testing which don't involve the test character
                foreach (string characterUid in taskItem.Characters)
                {
                    // Lists only exterior tasks whose Characters include the target. The check
                    // runs for each listed UID, so a UID that appears twice adds two items.
                    if (taskItem.IsExterior && characterUid == targetEntity.UID)
                    {
                        // The last argument marks the item that matches the pending scroll target.
                        ExtendedContainerItem<AssetViewerScreen> gridItem = new ExtendedContainerItem<AssetViewerScreen>(GRID_ITEM_PREFIX, taskItem.Uid, taskItemContainer, this, OnTaskItemClicked, scrollToTaskTarget == taskItem);
                        taskItemContainer.AddItem(gridItem);
                        if (scrollToTaskTarget == taskItem && scrollToTaskTarget != null)
                        {
                            scrollToTaskTarget = null;
                            taskItemContainer.Layout.ScrollTarget = gridItem;
                        }
                    }
                }
            }
            // Fits the grid once, after every item has been added.
            taskItemContainer.FitContents();
        }
        
        private void OnTaskItemClicked(GameItem item)
        {
            // Any clicked item that is not a TaskItem is logged and ignored.
            TaskItem chosenItem = item as TaskItem;
            if (chosenItem == null) {
                Log.Error("Empty task sent on item click");
                return;
            }

            if (assetViewer != null) {
                assetViewer.CreateEntitiesForTask(chosenItem);
            }
        }

        // Outfit Grid Functions ==========================================================================
        private void LoadOutfitGrid()
        {
            outfitItemContainer = GetElement<ItemContainer>(OUTFIT_GRID);
            outfitItemContainer.Start();
            outfitItemContainer.Clear();
        }

        public void LoadOutfitGridItems(Entity targetEntity)
        {
            LoadOutfitGrid();
            outfitItemContainer.Clear();

            GameData gameData = Service.Get<GameData>();
            if (gameData == null)
            {
                Log.Error("Missing game data");
            }

            foreach (OutfitItem outfitItem in Service.Get<GameData>().GetItemsByType<OutfitItem>())
            {
                // Can't use outfits for testing which don't involve the test character
                if (outfitItem.Character == targetEntity.UID)
                {
                    ExtendedContainerItem<AssetViewerScreen> outfitGridItem = new ExtendedContainerItem<AssetViewerScreen>(GRID_OUTFIT_PREFIX, outfitItem.Uid, outfitItemContainer, this, OnOutfitItemClicked, scrollToOutfitTarget == outfitItem);
                    outfitItemContainer.AddItem(outfitGridItem);
                    if (scrollToOutfitTarget == outfitItem && scrollToOutfitTarget != null)
                    {
                        scrollToOutfitTarget = null;
                        outfitItemContainer.Layout.ScrollTarget = outfitGridItem;
                    }
                }
            }
            outfitItemContainer.FitContents();
        }

        private void OnOutfitItemClicked(GameItem item)
        {
            OutfitItem chosenItem = item as OutfitItem;
            if (chosenItem == null)
            {
                Log.Error("Empty outfit sent on item click");
                return;
            }

            if (assetViewer != null)
            {
                assetViewer.SetOutfit(chosenItem);
            }
        }

        // Button Highlight Functions ==========================================================================
        public void UpdateButtonOverrideHighlight(string buttonName, bool isHighlighted)
        {
            // Green means the staged task has that animation, and blue means it does not or has
            // not been checked.
            if (isHighlighted)
            {
                SetButtonColor(buttonName, Color.green);
            }
            else
            {                
                SetButtonColor(buttonName, Color.blue);
            }
        }        
    }
}
