/*
 * Loads a placeable entity's settings from one catalog row and serves them to the marketplace
 * through IMarketItem. Cost, construction time and lock state come from live services (GameData
 * graduation items, PlayerData scalars, storage and the world Location), so they are recomputed on
 * every read rather than cached. Marketplace ordering rebuilds the bit flags in SortFlags just
 * before comparing. Init must run after construction to translate the pathing footprint. The
 * nested Instance keeps per-placement runtime state: the active facade, the running sequence and
 * the construction indicator's removal callback.
 */
using System.Collections.Generic;
using Princess.Game.UX.Screens;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;
using Princess.Game.BILogging;
using Princess.Game.World.Module;
using Princess.Game.World.EntityStates;
using UnityEngine;
using System;
using System.Collections.ObjectModel;

namespace Princess.Game.Data.Items
{
    public class EntityItem : GameItem, IMarketItem
    {
        #region Fields

        /// <summary>
        /// Bit 0 is never used. In CompareTo the combined integer is compared as a weight, so Event
        /// (16) outranks ContentGroupUnlocked (8), Unlocked (4) and NotStored (2) together: an
        /// active event item that is locked and not stored scores 16+2=18 and sorts ahead of an
        /// unlocked, content-group-unlocked, not-stored item at 8+4+2=14.
        /// </summary>
        [Flags]
        public enum EntityItemFlags
        {
            None = 0,
            NotStored = 1 << 1,
            Unlocked = 1 << 2,
            ContentGroupUnlocked = 1 << 3,
            Event = 1 << 4
        }

        /// <summary>
        /// Public and mutable, and only meaningful right after InitializeMarketplaceSortFlags has
        /// rebuilt it from current state.
        /// </summary>
        public Utils.BitFlags SortFlags;

        /// <summary>
        /// Raw reward strings from the row; Price parses only the first entry, and Cost returns
        /// this list whenever no graduation cost applies.
        /// </summary>
        private List<string> cost;
        private List<string> sellPrice;
        private string uiTab;
        private SequenceItem sequence;
        private List<string> placementRewards;
        /// <summary>
        /// Raw row values; Init turns them into the PathingFootprint byte array.
        /// </summary>
        private List<string> pathingFootprint;

        #endregion

        #region Construction and Initialization

        /// <summary>
        /// Every column is read with a TryGet call, so absent columns fall back to whatever
        /// defaults those helpers return. CharacterReward and CharacterIcon both read the
        /// "characterReward" column and so hold the same value.
        /// </summary>
        public EntityItem(Row row, Catalog catalog)
            : base(row, catalog)
        {
            InWorldArt = row.TryGetString("inWorldArt");
            InWorldArtAlternate = row.TryGetString("inWorldArtAlternate");
            PlaceArt = row.TryGetString("placementArt");
            BuildingSound = row.TryGetString("buildingSoundPrefab");
            cost = row.TryGetArrayOfStrings("cost");
            PremiumItem = row.TryGetBool("premiumItem"); 
            sellPrice = row.TryGetArrayOfStrings("sellPrice");
            this.uiTab = row.TryGetString("uiTab");
            CharacterReward = row.TryGetString("characterReward");
            placementRewards = row.TryGetArrayOfStrings("placementRewards");
            pathingFootprint = row.TryGetArrayOfStrings("pathingFootprint");
            FinalStateUid = row.TryGetString("finalStateUid");
            ConstructStateUid = row.TryGetString("constructStateUid");
            SelectSound = row.TryGetString("selectSound");
            AmbientSound = row.TryGetString("ambientSound");
            CharacterIcon = row.TryGetString("characterReward");
            this.HiddenUnlessStored = row.TryGetBool("hiddenUnlessStored");

            // The sequence is built only when the row names one, from the "Sequence" sheet, and it
            // is handed this item as its owner; otherwise the field stays null and Sequence can
            // still supply a facade's sequence.
            string sequenceUid = row.TryGetString("sequence");
            if (!string.IsNullOrEmpty(sequenceUid))
            {
                Sheet sequenceSheet = catalog.GetSheet("Sequence");
                sequence = new SequenceItem(sequenceSheet.GetRow(sequenceUid), catalog, EventUid, this);
            }

            string rawFootprint = row.TryGetString("footprint");

            if (!string.IsNullOrEmpty(rawFootprint))
            {
                // This is a little bit more forgiving to mistakes, 3X3, 03X03, 3x3, etc would all work
                string[] splitFootPrint = rawFootprint.Split('x', 'X');
                // "3x3" splits into ["3","3"] and gives Vector2(3, 3), and "03X03" also gives (3,
                // 3) because int.Parse drops the leading zeros. A value with no x or X throws
                // IndexOutOfRangeException, and non-numeric parts throw FormatException.
                Footprint = new Vector2(int.Parse(splitFootPrint[0]), int.Parse(splitFootPrint[1]));
            }

            // Zero or less means no cap; see IsPlacementCapped.
            PlacementCap = row.TryGetInt("placementCap");
            DefaultFacade = row.TryGetString("defaultFacade");
            WeightedRewardUid = row.TryGetString("weightedReward"); 
        }

        #endregion

        #region IMarketItem implementation

        /// <summary>
        /// Premium items always use the row's cost. Other items look up a graduation item from
        /// their relative unlock level, unlock level and active-event state and take the cost list
        /// that matches their entity type. An entity type outside the four checked here, or a
        /// failed lookup, falls back to the row cost.
        /// </summary>
        ReadOnlyCollection<string> IMarketItem.Cost
        {
            get
            {
                if (!PremiumItem)
                {
                    GraduationItem graduationItem = null;

                    GameData data = Service.Get<GameData>();
                    // Without a GameData service the graduation item stays null and the row cost
                    // is returned.
                    if (data != null)
                    {
                        data.TryGetGraduationItem(RelativeUnlockLevel, UnlockLevel, IsActiveEventItem, out graduationItem);
                    }

                    if (graduationItem != null)
                    {
                        // Decor and clearable entities share the graduation item's decor cost.
                        if (EntityType == "et_decor" || EntityType == "et_clearable")
                        {
                            return graduationItem.DecorCost;
                        }
                        else if (EntityType == "et_buildable")
                        {
                            return graduationItem.BuildableCost;
                        }
                        else if (EntityType == "et_landmark")
                        {
                            return graduationItem.LandmarkCost;
                        }
                    }
                }
                return cost.AsReadOnly();
            }
        }

        ReadOnlyCollection<string> IMarketItem.SellPrice
        {
            get
            {
                return sellPrice.AsReadOnly();
            }
        }

        string IMarketItem.UiTab
        {
            get
            {
                return uiTab;
            }
        }

        bool IMarketItem.CanBuy()
        {
            return CanBuyFromMarket();
        }

        void IMarketItem.Buy()
        {
            BuyFromMarket();
        }

        bool IMarketItem.CanSell()
        {
            return CanSellToMarket();
        }

        void IMarketItem.Sell()
        {
            SellToMarket();
        }

        int IMarketItem.UnlockLevel
        {
            get
            {
                return UnlockLevel;
            }
        }

        bool IMarketItem.IsContentGroupUnlocked
        {
            get
            {
                return IsContentGroupUnlocked;
            }
        }

        int IMarketItem.ContentGroupUnlockLevel
        {
            get
            {
                return ContentGroupUnlockLevel;
            }
        }

        int IMarketItem.RelativeUnlockLevel
        {
            get
            {
                return RelativeUnlockLevel;
            }
        }

        /// <summary>
        /// Stored items are never locked. Event items are locked while their event is inactive or
        /// the required phase is still locked. Other items compare a level with the player's
        /// "level" scalar, and which level they use depends on whether they have a content group
        /// and a positive relative unlock level.
        /// </summary>
        bool IMarketItem.IsLocked
        {
            get
            {
                // if the item is already stored, you can't lock any more than you can already own it
                if (InStorage)
                {
                    return false;
                }

                int playerLevel = Service.Get<PlayerData>().GetScalar("level");
                if (IsEventItem)
                {
                    if (!IsAssociatedEventActive)
                    {
                        return true;
                    }
                    else
                    {
                        return !IsRequiredEventPhaseUnlocked;
                    }
                }
                else // not an event
                {
                    if (string.IsNullOrEmpty(ContentGroup))
                    {
                        // no content group uses the player level
                        return ((IMarketItem)this).UnlockLevel > playerLevel;
                    }
                    else if (RelativeUnlockLevel > 0) // this logic make sure non-graded content does not take up market spots that might have graded content
                    {
                        // Graded content-group items are gated on the relative level instead of
                        // UnlockLevel.
                        return RelativeUnlockLevel > playerLevel;
                    }
                    else // is content group, but not graded, always unlocked
                    {
                        // This branch reports locked, so content-group items with no positive
                        // relative unlock level are always treated as locked.
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Parses only the first entry of the row's own cost list, not the graduation-derived Cost,
        /// and returns just the amount, dropping the currency and the operation. An empty cost list
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        int IMarketItem.Price
        {
            get
            {
                int amount;
                string currencyUid;
                GameData.ScalarOperation op;
                GameData.ParseReward(cost[0], out amount, out currencyUid, out op);
                return amount;
            }
        }

        bool IMarketItem.IsCapped
        {
            get
            {
                return IsPlacementCapped();
            }
        }
        string IMarketItem.EventUid
        {
            get
            {
                return this.EventUid;
            }
        }

        bool IMarketItem.IsEventItem
        {
            get
            {
                return IsEventItem;
            }
        }

        bool IMarketItem.IsAssociatedEventActive
        {
            get
            {
                return IsAssociatedEventActive;
            }
        }

        string IMarketItem.EventPhaseUid
        {
            get
            {
                return EventPhaseUid;
            }
        }

        bool IMarketItem.IsRequiredEventPhaseUnlocked
        {
            get
            {
                return IsRequiredEventPhaseUnlocked;
            }
        }

        bool IMarketItem.IsHidden
        {
            get
            {
                // An item flagged HiddenUnlessStored stays hidden in the market until one sits in
                // storage, and it becomes hidden again once storage is empty.
                return IsHidden || (HiddenUnlessStored && !InStorage);
            }
        }

        bool IMarketItem.InStorage
        {
            get
            {
                return InStorage;
            }
        }

        /// <summary>
        /// The other item is cast to EntityItem, so passing any other IMarketItem yields null and a
        /// NullReferenceException when its flags are initialised. Both items' SortFlags are rebuilt
        /// on every comparison, so a sort reflects current lock, storage and event state.
        /// </summary>
        int IMarketItem.CompareTo(IMarketItem that) {

            EntityItem thisItem = this;
            EntityItem thatItem = that as EntityItem;

            thisItem.InitializeMarketplaceSortFlags();
            thatItem.InitializeMarketplaceSortFlags();

            // The subtraction is reversed so that a higher flag total sorts first. Ties then go to
            // the lower relative unlock level, then the lower content-group unlock level, then the
            // title ignoring case.
            int flagCompare = thatItem.SortFlags.GetInt() - thisItem.SortFlags.GetInt();
            if (flagCompare != 0)
            {
                return flagCompare;
            }

            int unlockCompare = RelativeUnlockLevel - that.RelativeUnlockLevel;
            if (unlockCompare != 0)
            {
                return unlockCompare;
            }

            int contentGroupCompare = ContentGroupUnlockLevel - that.ContentGroupUnlockLevel;
            if (contentGroupCompare != 0)
            {
                return contentGroupCompare;
            }

            return string.Compare(Title, that.Title, System.StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region Branching Events

        /// <summary>
        /// True when this row is an intermediate construction state that points to a different
        /// final item.
        /// </summary>
        public bool HasConstructionState
        {
            get 
            {
                return !string.IsNullOrEmpty(FinalStateUid) && FinalStateUid != Uid;
            }
        }

        /// <summary>
        /// The graduation item's construction time, or 0 when GameData or a matching graduation
        /// item is missing.
        /// </summary>
        public float RelativeConstructionTime
        {
            get
            {
                GameData data = Service.Get<GameData>();
                if (data != null)
                {
                    GraduationItem graduation;
                    data.TryGetGraduationItem(RelativeUnlockLevel, UnlockLevel, IsActiveEventItem, out graduation);
                    if (graduation != null)
                    {
                        return graduation.ConstructionTime;
                    }
                }
                return 0f;
            }
        }

        /// <summary>
        /// This property and the three that follow each read or write one EntityItemFlags bit in
        /// SortFlags and leave the other bits unchanged.
        /// </summary>
        public bool EventFlag 
        {
            get
            {
                return SortFlags.IsSetInt((int)EntityItemFlags.Event);
            }
            set
            {
                SortFlags.SetValueInt(value, (int)EntityItemFlags.Event);
            }
        }

        public bool NotStoredFlag
        {
            get
            {
                return SortFlags.IsSetInt((int)EntityItemFlags.NotStored);
            }
            set
            {
                SortFlags.SetValueInt(value, (int)EntityItemFlags.NotStored);
            }
        }

        public bool UnlockedFlag
        {
            get
            {
                return SortFlags.IsSetInt((int)EntityItemFlags.Unlocked);
            }
            set
            {
                SortFlags.SetValueInt(value, (int)EntityItemFlags.Unlocked);
            }
        }

        public bool ContentGroupUnlockedFlag
        {
            get
            {
                return SortFlags.IsSetInt((int)EntityItemFlags.ContentGroupUnlocked);
            }
            set
            {
                SortFlags.SetValueInt(value, (int)EntityItemFlags.ContentGroupUnlocked);
            }
        }

        /// <summary>
        /// Must be called before reading SortFlags, because nothing else refreshes it. Unlocked
        /// goes through IsLocked, so this reads PlayerData unless the item is in storage.
        /// </summary>
        public void InitializeMarketplaceSortFlags()
        {
            EventFlag = IsActiveEventItem;
            NotStoredFlag = !InStorage;
            UnlockedFlag = !(this as IMarketItem).IsLocked;
            ContentGroupUnlockedFlag = IsContentGroupUnlocked;
        }

        public string StorageUid
        {
            get
            {
                // A construction-state item is counted in storage under its final item's uid.
                return HasConstructionState ? FinalStateUid : Uid;
            }
        }

        /// <summary>
        /// Example: with a cap of 3, one item in storage plus two in the world gives 3, so the item
        /// is capped.
        /// </summary>
        public bool IsPlacementCapped()
        {
            if (PlacementCap <= 0)
            {
                return false;
            }
            else
            {
                return TotalAmountOwned >= PlacementCap;
            }
        }

        public int TotalAmountOwned
        {
            get
            {
                // A missing player or storage module counts as zero stored, so only the world
                // amount remains.
                int storedAmount = 0;

                GamePlayer player = Service.Get<GamePlayer>();
                if (player != null)
                {
                    StorageModule storage = player.GetModule<StorageModule>();
                    if (storage != null)
                    {
                        storedAmount = storage.CountInStorage(this);
                    }
                }

                return storedAmount + AmountInWorld;
            }
        }

        /// <summary>
        /// How many of this are currently placed in the world.
        /// </summary>
        public int AmountInWorld
        {
            get
            {
                Location location = Service.Get<Location>();
                if (location != null)
                {
                    return location.EntityAmountInWorld(this);
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns the first phase of the globally active event whose featured reward is this
        /// item's uid; null when no event is active or no phase matches.
        /// </summary>
        public WorldEventPhaseItem GetPhaseRewardedIn()
        {
            if (WorldEventModule.GlobalActiveEvent != null)
            {
                for (int i = 0; i < WorldEventModule.GlobalActiveEvent.EventItem.EventPhases.Count; i++)
                {
                    if (WorldEventModule.GlobalActiveEvent.EventItem.EventPhases[i].FeaturedReward == Uid)
                    {
                        return WorldEventModule.GlobalActiveEvent.EventItem.EventPhases[i];
                    }
                }
            }

            return null;
        }

        #endregion
        #region Properties

        public virtual string InWorldArt { get; private set; }

        public string InWorldArtAlternate { get; private set; }

        public bool HasAlternateArt
        {
            get
            {
                return !string.IsNullOrEmpty(InWorldArtAlternate);
            }
        }

        public virtual string BuildingSound { get; private set; }

        public string PlaceArt { get; private set; }

        public Vector2 Footprint { get; private set; }

        public string CharacterReward { get; private set; }

        public string SelectSound { get; protected set; }

        public string AmbientSound { get; private set; }

        public string ConstructStateUid { get; private set; }

        public ReadOnlyCollection<string> PlacementRewards
        {
            get
            {
                // Each read wraps the live list in a new read-only view, so later changes to the
                // list show through the view.
                return new ReadOnlyCollection<string>(placementRewards);
            }
        }


        public bool PremiumItem { get; private set; }

        /// <summary>
        /// When DefaultFacade names a facade that GameData can resolve and that facade has a
        /// sequence, that sequence replaces the one built from the row.
        /// </summary>
        public SequenceItem Sequence
        {
            get
            {
                GameData data = Service.Get<GameData>();
                if (data == null)
                {
                    Log.Error("Missing game data");
                    return sequence;
                }

                FacadeItem defaultFacade = null;
                if (!string.IsNullOrEmpty(DefaultFacade) &&
                    data.TryGetItem<FacadeItem>(DefaultFacade, out defaultFacade) &&
                    defaultFacade.Sequence != null)
                {
                    return defaultFacade.Sequence;
                }

                return sequence;
            }
        }

        public int PlacementCap { get; private set; }

        public string FinalStateUid { get; private set; }

        public string CharacterIcon { get; private set; }

        public bool HiddenUnlessStored { get; private set; }

        /// <summary>
        /// Stays unset until Init translates a non-empty pathingFootprint list.
        /// </summary>
        public byte[] PathingFootprint { get; private set; }

        public List<string> RawPathingFootprint
        {
            get
            {
                // Returns the backing list itself, not a copy, so changes made by callers alter
                // what Init translates.
                return pathingFootprint;
            }
        }

        public string DefaultFacade { get; private set; }

        public string WeightedRewardUid { get; private set; }
        #endregion

        #region Methods

        /// <summary>
        /// The translation runs after base.Init; an empty list leaves PathingFootprint unset.
        /// </summary>
        public override void Init()
        {
            base.Init();

            if (pathingFootprint.Count > 0)
            {
                PathingFootprint = PathTypeManager.TranslatePath(pathingFootprint);
            }
        }

        /// <summary>
        /// True only when PlayerData is available, the item has alternate art, its content group
        /// resolves and names an AlternateArtEnable scalar, and that scalar is nonzero for the
        /// player.
        /// </summary>
        public bool AlternateArtEnabled
        {
            get
            {
                if (!Service.IsSet<PlayerData>())
                {
                    return false;
                }

                if (HasAlternateArt && !string.IsNullOrEmpty(ContentGroup))
                {
                    ContentGroupItem content = Service.Get<GameData>().GetItem<ContentGroupItem>(ContentGroup);
                    if (content != null && !string.IsNullOrEmpty(content.AlternateArtEnable))
                    {
                        return Service.Get<PlayerData>().GetScalar(content.AlternateArtEnable) != 0;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Does this entity have a weighted reward
        /// </summary>
        public bool HasWeightedReward
        {
            get
            {
                return WeightedRewardItem != null;
            }
        }

        /// <summary>
        /// The item containing the weights and time bounds for production of the weighted reward
        /// </summary>
        public WeightedRewardItem WeightedRewardItem
        {
            get
            {
                if (string.IsNullOrEmpty(WeightedRewardUid))
                {
                    return null;
                }

                GameData gameData = Service.Get<GameData>();
                if (gameData == null)
                {
                    return null;
                }

                // Resolved from GameData on every read, so HasWeightedReward also performs a
                // lookup each time it is read.
                return gameData.GetItem<WeightedRewardItem>(WeightedRewardUid);
            }
        }

        /// <summary>
        /// Checks the final state item's CharacterReward, not this item's own, so a
        /// construction-state row reports the reward of the building it becomes. Without a
        /// FinalStateUid, or if GameData or the final item cannot be resolved, it returns false.
        /// </summary>
        public bool HasCharacterReward()
        {
            if (!string.IsNullOrEmpty(FinalStateUid))
            {
                GameData data = Service.Get<GameData>();
                if (data != null)
                {
                    EntityItem finalItem = data.GetItem<EntityItem>(FinalStateUid);
                    if (finalItem != null)
                    {
                        return !string.IsNullOrEmpty(finalItem.CharacterReward);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Points the player at this item. If enough are already placed it focuses one in the
        /// world; otherwise it opens either the event info screen or the marketplace. Focusing an
        /// entity that is ready to collect turns off the simulated click.
        /// </summary>
        public override void GuideTo(bool simulateClick = true)
        {
            Location location = Service.Get<Location>();
            if (location == null)
            {
                Log.Error("Missing location");
                return;
            }

            // if the user already has these in the world, send them there instead
            Entity firstEntity = location.GetFirstEntity(Uid);

            // Read once and passed to every focus call below.
            bool disableCollect = Service.Get<PlayerData>().GetScalar("suppress_building_collect_indicators") != 0;

            // The shortcut applies only when exactly one is needed and one with this uid already
            // exists.
            if (firstEntity != null && GuidanceUtil.AmountNeeded == 1)
            {
                if (firstEntity.IsReadyToCollect)
                {
                    simulateClick = false;
                }
                GuidanceUtil.FocusOnEntityInWorld(firstEntity, simulateClick, disableCollect);
                return;
            }

            //People should probably not use this method when they are looking for buildings instead of decorations but still might
            int missingAmount = 0;
            // Sums the placed entities under both the final uid and the construction-state uid, so
            // buildings that are still under construction count toward the amount needed.
            missingAmount += location.GetNumberOfEntities(Uid);
            if(!string.IsNullOrEmpty(ConstructStateUid))
            {
                missingAmount += location.GetNumberOfEntities(ConstructStateUid);
            }
            // Example: AmountNeeded 2 with one placed under Uid and none under ConstructStateUid
            // gives 1 < 2, so the player is sent to acquire another.
            if (missingAmount < GuidanceUtil.AmountNeeded)
            {
                WorldEventPhaseItem phaseReward = GetPhaseRewardedIn();
                if (!InStorage)
                {
                    // An item that is not in storage goes to the event info screen when its event
                    // phase is locked or an active phase features it as a reward.
                    if (!IsRequiredEventPhaseUnlocked || phaseReward != null)
                    {
                        WorldEventInfoScreen eventInfo = new WorldEventInfoScreen(WorldEventModule.GlobalActiveEvent, phaseReward, true);
                        eventInfo.Load();
                        return;
                    }
                }

                //Default to final state in case the player doesn't have any since buildings seem to use final state over construction state
                EntityItem entity = this;
                if(!string.IsNullOrEmpty(ConstructStateUid))
                {
                    // With a construction state, the marketplace opens on the construction-state
                    // item rather than on this one.
                    entity = Service.Get<GameData>().GetItem<EntityItem>(ConstructStateUid);
                }
                MarketplaceScreen.CreateOrShowMarketplaceScreen(entity);
                return;
            }

            // Enough are placed, so a construction-state entity is preferred, and the first entity
            // under this uid is used only when none exists.
            Entity entityToFocusOn = location.GetFirstEntity(ConstructStateUid);
            if (entityToFocusOn != null)
            {
                if (entityToFocusOn.IsReadyToCollect)
                {
                    simulateClick = false;
                }
                GuidanceUtil.FocusOnEntityInWorld(entityToFocusOn, simulateClick, disableCollect);
            }
            else if (firstEntity != null)
            {
                if (firstEntity.IsReadyToCollect)
                {
                    simulateClick = false;
                }
                GuidanceUtil.FocusOnEntityInWorld(firstEntity, simulateClick, disableCollect);
            }
        }

        string IMarketItem.Uid
        {
            get
            {
                return Uid;
            }
        }

        string IMarketItem.Title
        {
            get
            {
                return Title;
            }
        }

        string IMarketItem.Description
        {
            get
            {
                return Description;
            }
        }

        string IMarketItem.Icon
        {
            get
            {
                return Icon;
            }
        }
        #endregion

        #region Embedded Types

        /// <summary>
        /// An Instance of a asset for the world.
        /// </summary>
        public class Instance
        {
            #region Fields

            /// <summary>
            /// Replaced by UpdateSequenceInstance and nulled by ClearSequence;
            /// ConstructionStateUid, SequenceInstance and CurrentSequenceStep all read this same
            /// field.
            /// </summary>
            SequenceItem.Instance sequenceInstance;
            List<FacadeItem.Instance> facades = new List<FacadeItem.Instance>();
            /// <summary>
            /// Removal callback for the construction indicator; non-null means one is currently
            /// shown, which blocks creating a second.
            /// </summary>
            System.Action buildingConstructionIndicatorRemovalCallback;

            #endregion

            #region Construction & Deconstruction

            /// <summary>
            /// Item is set first because ActiveSequence reads it. The sequence is built while
            /// ActiveFacade is still null, so it comes from Item.Sequence, and the facade list is
            /// built last.
            /// </summary>
            public Instance(EntityItem item)
            {
                Item = item;
                UpdateSequenceInstance();
                ActiveFacade = Item.DefaultFacade;
                SetupFacades();
            }
            #endregion

            #region Properties

            public EntityItem Item { get; private set; }

            public string ActiveFacade
            {
                get;
                set;
            }

            public ReadOnlyCollection<FacadeItem.Instance> Facades
            {
                get
                {
                    return facades.AsReadOnly();
                }
            }

            /// <summary>
            /// True when at least one facade has unlock requirements, is not owned and is not an
            /// inactive event item.
            /// </summary>
            public bool HasUnOwnedFacade
            {
                get
                {
                    bool UnOwned = false;
                    for (int i = 0; i < facades.Count; i++)
                    {
                        if (facades[i].Item.HasUnlockRequirements &&
                            !facades[i].Item.IsOwned && !facades[i].Item.IsInactiveEventItem)
                        {
                            UnOwned = true;
                        }
                    }
                    return UnOwned;
                }
            }

            public SequenceItem ActiveSequence
            {
                get
                {
                    if (Item == null)
                    {
                        Log.Error("Missing Item");
                        return null;
                    }

                    // When an active facade resolves, its sequence is used even if that sequence
                    // is null.
                    return ActiveFacadeItem == null ? Item.Sequence : ActiveFacadeItem.Sequence;
                }
            }

            public FacadeItem ActiveFacadeItem
            {
                get
                {
                    GameData data = Service.Get<GameData>();
                    if (data == null)
                    {
                        Log.Error("Missing game data");
                        return null;
                    }
                    // Looked up in GameData on every read, so changing ActiveFacade takes effect
                    // at once here, but the running sequence stays as it is until
                    // UpdateSequenceInstance is called.
                    return string.IsNullOrEmpty(ActiveFacade) ? null :
                        data.GetItem<FacadeItem>(ActiveFacade);
                }
            }

            public SequenceItem.Instance ConstructionStateUid
            {
                get
                {
                    return sequenceInstance;
                }
            }

            public bool HasSequence
            {
                get
                {
                    return sequenceInstance != null && sequenceInstance.CurrentStep != null;
                }
            }

            /// <summary>
            /// Replaces any running sequence with a fresh instance, discarding its progress. When
            /// ActiveSequence is null the previous instance is kept.
            /// </summary>
            public void UpdateSequenceInstance()
            {
                if (ActiveSequence != null)
                {
                    sequenceInstance = new SequenceItem.Instance(ActiveSequence, Item.HasConstructionState, Item.RelativeConstructionTime);
                }
            }

            public SequenceItem.Instance SequenceInstance
            {
                get
                {
                    return sequenceInstance;
                }
            }

            public SequenceStepItem.Instance CurrentSequenceStep
            {
                get
                {
                    // Throws NullReferenceException when there is no sequence instance, for
                    // example after ClearSequence; check HasSequence first.
                    return sequenceInstance.CurrentStep;
                }
            }

            public void OnStateChange(object sender, OnEntityStateChangeEventArgs args)
            {
                // Leaving the Collect state ends the current sequence step for the owning entity.
                if (args.previousState == EntityState.Collect)
                {
                    sequenceInstance.EndStep(args.owner);
                }
                // Entering Collect on a building through payment sends a speed-up event with the
                // uid, event or content group, and content-group unlock level.
                if (args.currentState == EntityState.Collect && args.owner.IsBuilding && args.payToAdvance)
                {
                    Service.Get<BI>().SendEntitySpeedUpAction(Item.Uid, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString());
                }
            }

            public void ClearSequence()
            {
                sequenceInstance = null;
            }

            /// <summary>
            /// Sets up all the facades
            /// </summary>
            void SetupFacades()
            {
                GameData data = Service.Get<GameData>();
                if (data == null)
                {
                    Log.Error("Missing game data");
                    return;
                }
                if (Item == null)
                {
                    Log.Error("Missing Item");
                    return;
                }

                if (string.IsNullOrEmpty(Item.DefaultFacade))
                {
                    return;
                }

                FacadeItem base_item = data.GetItem<FacadeItem>(Item.DefaultFacade);
                facades.Add(new FacadeItem.Instance(base_item, Item.RelativeUnlockLevel));

                IEnumerable<FacadeItem> items = Service.Get<GameData>().GetItemsByType<FacadeItem>();
                foreach (FacadeItem item in items)
                {
                    if (item.Entity == Item.Uid && item.Uid != Item.DefaultFacade)
                    {
                        facades.Add(new FacadeItem.Instance(item, Item.RelativeUnlockLevel));
                    }
                }
            }

            public int VisibleFacadeCount
            {
                get
                {
                    int visibleCount = 0;
                    if (facades != null)
                    {
                        FacadeItem.Instance facade = null;

                        for (int j = 0; j < facades.Count; j++)
                        {
                            facade = facades[j];
                            if (facade != null && facade.Item.IsHidden == false)
                            {
                                //Store is hidden until level reqs are satisfied currently but as part of graduations this might not be true
                                if (facade.Item.IsOwned || (!facade.Item.IsInactiveEventItem && facade.Item.HasUnlockRequirements))
                                {
                                    visibleCount++;
                                }
                            }
                        }
                    }
                    return visibleCount;
                }
            }

            /// <summary>
            /// Only one indicator is kept at a time. It is attached to the first world entity with
            /// this uid, which need not be the entity that owns this instance, and the construction
            /// time is truncated to an int, so 90.7 becomes 90.
            /// </summary>
            public void CreateBuildingConstructionIndicator()
            {
                if (buildingConstructionIndicatorRemovalCallback == null)
                {
                    Entity entity = Service.Get<Location>().GetFirstEntity(Item.Uid);
                    if (entity != null)
                    {
                        int relativeGradConstTime = (int)entity.Item.RelativeConstructionTime;

                        EntityIndicatorModule module = entity.GetModule<EntityIndicatorModule>();
                        if (module != null)
                        {
                            buildingConstructionIndicatorRemovalCallback = module.AddIndicator(EntityIndicatorModule.IndicatorState.BuildingConstruction, relativeGradConstTime);
                        }
                    }
                }
            }

            /// <summary>
            /// Does nothing unless an indicator was created. If the entity is no longer found, the
            /// callback stays set and the indicator is left in place.
            /// </summary>
            public void ReplaceBuildingConstructionIndicator()
            {
                if (buildingConstructionIndicatorRemovalCallback == null)
                {
                    return;
                }

                Entity entity = Service.Get<Location>().GetFirstEntity(Item.Uid);
                if (entity != null)
                {
                    //Clear the construction indicator which removes it
                    buildingConstructionIndicatorRemovalCallback(); 
                    buildingConstructionIndicatorRemovalCallback = null;

                    //Add the pending collection indicator for a second. Note duration doesn't matter because the collection indicator will always overwrite it.
                    EntityIndicatorModule module = entity.GetModule<EntityIndicatorModule>();
                    if (module != null)
                    {
                        module.AddIndicator(EntityIndicatorModule.IndicatorState.MomentComplete);
                    }
                }
            }

            #endregion
        }

        #endregion
    }
}
