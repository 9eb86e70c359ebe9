/*
 * Presents a browsable grid of placeable entities, with a row of content-group tabs that filter
 * it, and places the chosen entity in the world. OnScreenLoaded registers a tap handler that
 * closes the screen, builds the tab row with an 'all' tab first, fills the item grid and hides the
 * HUD on the next frame. Close removes that tap handler. Each grid entry decides its own
 * visibility in ShouldShow from the shared filter field, which ToggleContentGroupFilter changes
 * before refitting the grid behind a tab animation. Clicking an entry asks Location to create the
 * entity at the camera's aim tile and raises OnEntityCreatedEvent from the creation callback.
 */
namespace Princess.Game.UX.Screens {
    using Game;
    using Game.Cameras;
    using Game.Data;
    using Game.Data.Items;
    using Game.Data.Tables;
    using Game.Events;
    using Game.Player;
    using Game.UX.Elements.Container;
    using Game.World;
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;
    using Utils;

    public class EntityBrowserScreen : ClosableScreen {
        private const string PREFAB_PATH = "UI/Prefab/util/ui_entity_browser";
        private const string ITEM_PREFIX = "market_item_";
        private const string ITEM_GRID = "grid";
        private const string ITEM_GRID_TEMPLATE = "grid_item_template";
        private const string CONTENT_GROUP_ITEM_GRID = "ip_grid";
        private const string CONTENT_GROUP_ITEM_GRID_TEMPLATE = "ip_grid_item_template";
        private const string TAB_ANIMATOR_GAME_OBJECT = "main_panel";

        /// <summary>
        /// Handler id returned by AddEventHandler; Close needs it to remove the tap handler.
        /// </summary>
        private int inputTapEvent;
        private ItemContainer itemGrid;
        private ItemContainer contentGroupItemGrid;
        /// <summary>
        /// When this matches an entity during LoadGridItems, that entry becomes the layout's scroll
        /// target and the field is cleared, so it affects one load only.
        /// </summary>
        private EntityItem scrollToTarget;
        /// <summary>
        /// Holds either "all" or a content group uid; every EntityContainerItem.ShouldShow reads
        /// it.
        /// </summary>
        private string filter = "all";
        private Animator tabSelectionAnimator;

        public delegate void OnEntityCreated( Entity createdEntity );
        /// <summary>
        /// Raised from Location's creation callback, not at the moment of the click.
        /// </summary>
        public event OnEntityCreated OnEntityCreatedEvent;

        public EntityBrowserScreen() : base( PREFAB_PATH, true ) { }

        protected override DepthLayer Layer {
            get {
                return DepthLayer.WINDOW;
            }
        }

        public override string ScreenTypeName {
            get {
                return "EntityBrowserScreen";
            }
        }

        public override ScreenQueueOrder ScreenQueueOrder {
            get {
                return ScreenQueueOrder.HUD_BUTTON_SCREEN;
            }
        }

        /// <summary>
        /// This Screen is always loaded as a resource
        /// </summary>
        protected override bool LoadAsResource {
            get {
                return true;
            }
        }

        protected override void OnScreenLoaded() {
            // Any tap on the game world closes the browser with a false result.
            this.inputTapEvent = Service.Get<GameEvents>().AddEventHandler( GameEventType.INPUT_TAP_GAME, ( object[] args ) => {
                this.Close( false );
            } );
            base.OnScreenLoaded();

            SetupTabAnimator();
            SetupMarketHud();
            SetupContentGroupGrid();
            LoadGrid();
            LoadGridItems();

            // Deferred by one frame; the HUD is looked up then and skipped if absent.
            Service.Get<GameEvents>().RunNextFrame( () => {
                HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
                if( hud != null ) {
                    hud.HideHud();
                }
            } );
        }

        private void LoadShroud() {
            Button shroud = this.GetElement<Button>( "shroud_bg" );
            shroud.onClick.AddListener( this.OnShroudClicked );
            shroud.gameObject.SetActive( true );
        }

        /// <summary>
        /// Closes the browser and opens the asset viewer in its place.
        /// </summary>
        private void OnShroudClicked() {
            this.Close( false );
            AssetViewerScreen.Show();
        }

        private void SetupTabAnimator() {
            GameObject tabAnimatorGameObject = this.GetElement( TAB_ANIMATOR_GAME_OBJECT );
            if( tabAnimatorGameObject != null ) {
                this.tabSelectionAnimator = tabAnimatorGameObject.GetComponent<Animator>();
            }
        }

        private void SetupMarketHud() {
            GameData gameData = Service.Get<GameData>();
            PlayerData playerData = Service.Get<PlayerData>();

            if( gameData == null || playerData == null ) {
                return;
            }
        }

        private void SetupContentGroupGrid() {
            this.contentGroupItemGrid = this.GetElement<ItemContainer>( CONTENT_GROUP_ITEM_GRID );
            this.contentGroupItemGrid.Start();
            this.contentGroupItemGrid.Clear();

            LoadContentGroupGridItems();
        }

        /// <summary>
        /// The 'all' tab is added first, so it heads the row. Standard groups follow in the order
        /// GetAllViewableItems returns them, and each is loaded with a running index that starts at
        /// 0. A null result leaves only the 'all' tab.
        /// </summary>
        private void LoadContentGroupGridItems() {
            int index = 0;

            //SPECIAL 'ALL'CONTENT GROUP
            UXAllContentGroupsItem uiAllGroup = new UXAllContentGroupsItem( this.contentGroupItemGrid, this );
            this.contentGroupItemGrid.AddItem( uiAllGroup, true );
            uiAllGroup.Load( 0 );
            uiAllGroup.Visible = true;

            //STANDARD CONTENT GROUPS
            IEnumerable<ContentGroupItem> cgItems = ContentGroupTable.GetAllViewableItems();
            if( cgItems != null ) {
                foreach( ContentGroupItem cgItem in cgItems ) {
                    UXContentGroupItem contentGroupItem = new UXContentGroupItem( this.contentGroupItemGrid, this, cgItem.Uid );
                    this.contentGroupItemGrid.AddItem( contentGroupItem, true );
                    contentGroupItem.Load( index++ );
                    contentGroupItem.Visible = true;
                }
            }
        }

        private void LoadGrid() {
            itemGrid = this.GetElement<ItemContainer>( ITEM_GRID );
            itemGrid.Start();
            itemGrid.Clear();
        }

        /// <summary>
        /// Indices 0 and 1 are ignored, so the grid scrolls only for index 2 or higher: Scroll(1)
        /// does nothing, while Scroll(5) forwards 5 to the grid.
        /// </summary>
        private void Scroll( int index ) {
            if( index <= 1 ) {
                return;
            }

            itemGrid.Scroll( index );
        }
        /// <summary>
        /// Grid entry for one entity; its visibility is computed from the screen's current filter
        /// and tutorial state.
        /// </summary>
        class EntityContainerItem : ExtendedContainerItem<EntityBrowserScreen> {
            public EntityContainerItem( string prefix, string itemUid, ItemContainer owner, EntityBrowserScreen screen, OnItemClicked OnItemClickedCallback = null, bool showMe = false ) : base( prefix, itemUid, owner, screen, OnItemClickedCallback, showMe ) { }

            /// <summary>
            /// Hidden when the item is missing or is a capped market item. In a tutorial-targeted
            /// scroll view, only the tutorial uid shows, whatever the filter. Otherwise the entry
            /// shows when the filter is "all" or equals the item's ContentGroup; for example,
            /// filter "g1" hides an item in group "g2".
            /// </summary>
            public override bool ShouldShow() {
                if( Item == null ) {
                    return false;
                }

                if( Item is IMarketItem marketItem && marketItem.IsCapped ) {
                    return false;
                }

                if( this.screen.IsScrollViewTutorialTarget( this.Container.name ) ) {
                    if( !this.screen.IsScrollViewTutorialUid( Item.Uid ) ) {
                        return false;
                    }

                    return true;
                }

                return this.screen.filter == "all" || this.screen.filter == Item.ContentGroup;
            }
        }

        private void LoadGridItems() {
            itemGrid.Clear();

            GameData gameData = Service.Get<GameData>();
            if( gameData == null ) {
                return;
            }

            // The items are copied into a list and sorted by Uid with the culture-sensitive
            // String.CompareTo, so grid order does not follow GameData's order.
            List<EntityItem> items = new List<EntityItem>( gameData.GetItemsAs<EntityItem>() );
            items.Sort( ( EntityItem a, EntityItem b ) => {
                return a.Uid.CompareTo( b.Uid );
            } );

            foreach( EntityItem item in items ) {
                // Only the decor, buildable and landmark entity types plus characters are listed,
                // and any of them that has a construction state is skipped.
                if( item.EntityType == "et_decor" || item.EntityType == "et_buildable" || item.EntityType == "et_landmark" || item is CharacterItem ) {
                    if( item.HasConstructionState ) {
                        continue;
                    }

                    // The showMe flag is true only for the entity stored in scrollToTarget.
                    EntityContainerItem cItem = new EntityContainerItem( EntityBrowserScreen.ITEM_PREFIX, item.Uid, itemGrid, this, this.OnItemClicked, this.scrollToTarget == item );
                    this.itemGrid.AddItem( cItem );

                    // The null check keeps a null target from counting as a match. Once an entry
                    // matches, the field is cleared so a later load does not scroll to it again.
                    if( this.scrollToTarget == item && this.scrollToTarget != null ) {
                        this.scrollToTarget = null;
                        this.itemGrid.Layout.ScrollTarget = cItem;
                    }
                }
            }

            // Lays out the grid once, after all entries have been added.
            this.itemGrid.FitContents( true );
        }

        public override void Close( object modalResult ) {
            // Removing the handler first keeps the tap handler from outliving the screen.
            Service.Get<GameEvents>().RemoveEventHandler( GameEventType.INPUT_TAP_GAME, this.inputTapEvent );
            base.Close( modalResult );
        }

        /// <summary>
        /// Only a toggle's 'on' event changes the filter; the 'off' event from the tab being left
        /// is ignored. The filter is stored before the animator check, and the refit below runs
        /// only when an animator exists. After the hide animation plays, the code waits for the
        /// length of the controller's third clip, then refits the grid, scrolls it to the top and
        /// plays the reveal animation.
        /// </summary>
        private void ToggleContentGroupFilter( string toggledFilter, bool value ) {
            if( !value ) {
                return;
            }

            this.filter = toggledFilter;

            if( this.tabSelectionAnimator == null ) {
                return;
            }

            this.tabSelectionAnimator.Play( "marketFilterHideIp" );
            AnimationClip clip = this.tabSelectionAnimator.runtimeAnimatorController.animationClips[2];
            Service.Get<GameEvents>().StartTimedEvent( Utilities.GetAnimationClipLength( clip ), () => {
                this.itemGrid.FitContents( false );
                this.itemGrid.Scroll( 0 );
                this.tabSelectionAnimator.Play( "marketFilterToIp" );
            } );
        }

        /// <summary>
        /// Items that are not an EntityItem are ignored. The entity is created at the tile under
        /// the location camera's aim target, and tutorialSegmentCompleted is set before the screen
        /// closes with a true result.
        /// </summary>
        private void OnItemClicked( GameItem item ) {
            EntityItem eItem = item as EntityItem;
            if( eItem == null ) {
                return;
            }

            LocationCamera locCam = Service.Get<LocationCamera>();
            Service.Get<Location>().CreateEntityFromMarketplace( eItem.Uid, GameWorld.GetTilePosition( locCam.AimTarget ),
            ( Entity createdEntity ) => {
                if( this.OnEntityCreatedEvent != null ) {
                    this.OnEntityCreatedEvent( createdEntity );
                }
            } );

            this.tutorialSegmentCompleted = true;
            this.Close( true );
        }

        /// <summary>
        /// Tab for one content group. Its Toggle and its second image come from the same ITEM_ICON
        /// sub-element, and switching it on sets the filter to the group's uid.
        /// </summary>
        private class UXContentGroupItem : ContainerItem<EntityBrowserScreen> {
            protected const string ITEM_IMAGE = "ip_tab_image";
            protected const string ITEM_ICON = "ip_tab_icon";
            protected const string ALL_TAB_ICON_PATH = "ip_tab_all_icon";
            protected Image icon1 = null;
            protected Image icon2 = null;

            /// <summary>
            /// Name-only form, used by the 'all' tab, which has no group uid.
            /// </summary>
            public UXContentGroupItem( string name, ItemContainer uxItemGrid, EntityBrowserScreen screen ) : base( name, uxItemGrid, screen ) { }
            /// <summary>
            /// The element name is "content_grid_item_" followed by the uid.
            /// </summary>
            public UXContentGroupItem( ItemContainer uxItemGrid, EntityBrowserScreen screen, string uid ) : base( "content_grid_item_" + uid, uid, uxItemGrid, screen ) { }

            protected override void BuildMainElements() {
                ContentGroupItem cg = (ContentGroupItem)this.Item;

                Toggle itemButton = this.Container.GetSubElement<Toggle>( this.elementId, EntityBrowserScreen.UXContentGroupItem.ITEM_ICON );
                this.AddListener<bool>( itemButton.onValueChanged, ( bool val ) => {
                    this.screen.ToggleContentGroupFilter( cg.Uid, val );
                } );

                this.icon1 = this.Container.GetSubElement<Image>( this.elementId, EntityBrowserScreen.UXContentGroupItem.ITEM_IMAGE );
                this.icon2 = this.Container.GetSubElement<Image>( this.elementId, EntityBrowserScreen.UXContentGroupItem.ITEM_ICON );

                // When the group's Icon is non-empty, both images load the group's MarketTabIcon
                // texture; otherwise both images are disabled.
                if( !string.IsNullOrEmpty( cg.Icon ) ) {
                    this.LoadIcon( this.icon1, "UI/Textures/ipTabs/" + cg.MarketTabIcon );
                    this.LoadIcon( this.icon2, "UI/Textures/ipTabs/" + cg.MarketTabIcon );
                }
                else {
                    this.icon1.enabled = false;
                    this.icon2.enabled = false;
                }
            }

            /// <summary>
            /// Drops the image references so that an unloaded tab holds none.
            /// </summary>
            protected override void OnUnload() {
                this.icon1 = null;
                this.icon2 = null;
            }
        }

        private class UXAllContentGroupsItem : EntityBrowserScreen.UXContentGroupItem {
            public UXAllContentGroupsItem( ItemContainer uxItemGrid, EntityBrowserScreen screen ) : base( "content_grid_item_all", uxItemGrid, screen ) { }

            protected override void BuildMainElements() {
                Toggle itemButton = this.Container.GetSubElement<Toggle>( this.elementId, EntityBrowserScreen.UXContentGroupItem.ITEM_ICON );
                // Set before the listener is attached, so this initial 'on' does not call
                // ToggleContentGroupFilter. It matches the filter field's starting value "all".
                itemButton.isOn = true; //ON by default
                this.AddListener<bool>( itemButton.onValueChanged, ( bool val ) => {
                    this.screen.ToggleContentGroupFilter( "all", val );
                } );

                this.icon1 = this.Container.GetSubElement<Image>( this.elementId, EntityBrowserScreen.UXContentGroupItem.ITEM_IMAGE );
                this.icon2 = this.Container.GetSubElement<Image>( this.elementId, EntityBrowserScreen.UXContentGroupItem.ITEM_ICON );

                this.LoadIcon( this.icon1, "UI/Textures/ipTabs/" + ALL_TAB_ICON_PATH );
                this.LoadIcon( this.icon2, "UI/Textures/ipTabs/" + ALL_TAB_ICON_PATH );
            }
        }
    }
}
