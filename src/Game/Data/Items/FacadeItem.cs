/*
 * Defines a catalog item for an alternate look of a world entity, built from a data row, and a
 * per-player Instance that decides how that look becomes owned. The item holds the target entity
 * uid, an optional sequence, four base resource costs and unlock requirement strings, and its
 * ownership is a player scalar keyed by the item's Uid. Instance multiplies the base costs by the
 * graduation table for the item's relative unlock level. It then either marks the facade owned at
 * once, waits for the unlock requirements, or waits for the scalar to reach Owned. When the scalar
 * reaches Owned it reports analytics, fires FACADE_CRAFTED, applies the facade to the entity in
 * the world and takes the scaled cost.
 */
using Princess.Game.BILogging;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Utils;
using Diagnostics = Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Princess.Game.Data.Items
{
    public class FacadeItem : GameItem
    {
        /// <summary>
        /// Base cost strings in tier order common, uncommon, rare, epic; GetScaledCost pairs each
        /// index with the same index of GraduationItem.CharacterUnlockCost.
        /// </summary>
        protected List<string> resourceCost;

        private SequenceItem sequence;

        /// <summary>
        /// Raw value from the row; a zero or negative value makes UiZoomValue fall back to the
        /// cheat setting.
        /// </summary>
        private float uiZoomValue;

        /// <summary>
        /// Reads the row columns and resolves the target entity once; FacadeEntityItem stays null
        /// if GameData is not registered or has no item for the entity uid at construction time.
        /// </summary>
        public FacadeItem(Row row, Catalog catalog) : base(row, catalog)
        {
            this.Entity = row.TryGetString("entity");

            string sequenceUid = row.TryGetString("sequence");
            if (!string.IsNullOrEmpty(sequenceUid))
            {
                Sheet sequenceSheet = catalog.GetSheet("Sequence");
                // The sequence row is looked up by uid in the "Sequence" sheet and built with this
                // item's EventUid, which the base constructor has already set.
                this.sequence = new SequenceItem(sequenceSheet.GetRow(sequenceUid), catalog, EventUid);
            }

            this.InWorldArt = row.TryGetString("inWorldArt");
            this.UnlockRequirements = row.TryGetArrayOfStrings("unlockRequirements");

            // Base prices
            this.resourceCost = new List<string>();
            // Insertion order fixes the tier index, so the four Add calls must keep this order to
            // line up with the graduation multipliers.
            this.resourceCost.Add(row.TryGetString("commonCost"));
            this.resourceCost.Add(row.TryGetString("uncommonCost"));
            this.resourceCost.Add(row.TryGetString("rareCost"));
            this.resourceCost.Add(row.TryGetString("epicCost"));

            this.uiZoomValue = row.TryGetFloat("uiZoomValue");

            // Try and get entityItem from the Uid
            GameData gameData = Service.Get<GameData>();
            EntityItem entityItem;
            // The cached FacadeEntityItem is used by ContentGroup, IsDefaultFacade and
            // EntityItemUid; ParentEntityItem looks the entity up again on every call instead.
            if (gameData != null && gameData.TryGetItem(this.Entity, out entityItem) && entityItem != null)
            {
                this.FacadeEntityItem = entityItem;
            }

        }

        /// <summary>
        /// Returns a read-only view over the list, so callers cannot change the stored costs.
        /// </summary>
        public ReadOnlyCollection<string> ResourceCost { get { return this.resourceCost.AsReadOnly(); } }

        public string InWorldArt { get; private set; }

        public string Entity { get; private set; }

        public EntityItem FacadeEntityItem { get; private set; }

        public SequenceItem Sequence { get { return this.sequence; } }

        public List<string> UnlockRequirements { get; private set; }

        /// <summary>
        /// A stored value above zero wins; for example 0 or a missing column returns
        /// Cheats.LocationCameraUIBuildingZoomValue.
        /// </summary>
        public float UiZoomValue
        {
            get
            {
                // default to UI zoom value if not set
                if (uiZoomValue > 0f)
                    return uiZoomValue;
                else
                    return Cheats.LocationCameraUIBuildingZoomValue;
            }
        }

        /// <summary>
        /// Owned means the player scalar is at least FacadeState.Owned (2), so a scalar of 0 or 1
        /// reads as not owned.
        /// </summary>
        public bool IsOwned { get { return Service.Get<PlayerData>().GetScalar(Uid) >= (int)FacadeState.Owned; } }

        /// <summary>
        /// Takes the content group from the target entity and ignores the contentGroup column read
        /// by the base constructor; it logs an error and returns an empty string when the entity
        /// uid is empty, and returns an empty string when the entity was not resolved.
        /// </summary>
        public override string ContentGroup
        {
            get
            {
                if (string.IsNullOrEmpty(Entity))
                {
                    Diagnostics.Log.Error("Outfit {0} has no character", Uid);
                    return string.Empty;
                }

                if (FacadeEntityItem != null)
                {
                    return FacadeEntityItem.ContentGroup;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// True only for an event facade whose event is not the active world event and that the
        /// player does not yet own.
        /// </summary>
        public bool NotOwnedAndForExpiredEvent { get { return !this.IsOwned && this.IsInactiveEventItem; } }

        /// <summary>
        /// Despite the name, this is true when the player already holds every string in
        /// UnlockRequirements, as judged by PlayerData.Has on the whole list.
        /// </summary>
        public virtual bool HasUnlockRequirements
        {
            get
            {
                if (!Service.Get<PlayerData>().Has(this.UnlockRequirements))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// True when the target entity names this item's Uid as its default facade; an unresolved
        /// entity gives false.
        /// </summary>
        public virtual bool IsDefaultFacade
        {
            get
            {
                if (FacadeEntityItem != null)
                {
                    return FacadeEntityItem.DefaultFacade == Uid;
                }
                return false;
            }
        }

        public string EntityItemUid
        {
            get
            {
                if (FacadeEntityItem != null)
                {
                    return FacadeEntityItem.Uid;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike FacadeEntityItem, this queries GameData on each access, so it reflects data
        /// loaded after construction; it returns null and logs when GameData is missing.
        /// </summary>
        public EntityItem ParentEntityItem
        {
            get
            {
                GameData gameData = Service.Get<GameData>();
                if (gameData == null)
                {
                    Diagnostics.Log.Error("Missing game data");
                    return null;
                }

                return gameData.GetItem<EntityItem>(Entity);
            }
        }

        /// <summary>
        /// Guides the player to the parent entity, then opens the facade selection screen for that
        /// entity with this facade preselected, but only when at least one copy is in the world and
        /// this facade is not the one already shown.
        /// </summary>
        public override void GuideTo(bool simulateClick)
        {
            if (ParentEntityItem == null)
            {
                Diagnostics.Log.Error("Missing entity: " + ParentEntityItem);
                return;
            }

            Location location = Service.Get<Location>();
            if (location == null)
            {
                Diagnostics.Log.Error("Missing location");
                return;
            }

            string activeUid = string.Empty;
            // Reads the facade currently applied on the first world copy of the entity; activeUid
            // stays empty when any link in the chain is null.
            Entity worldEntity = location.GetFirstEntity(ParentEntityItem.Uid);
            if (worldEntity != null &&
                worldEntity.StateMachine != null &&
                worldEntity.StateMachine.ItemInstance != null &&
                worldEntity.StateMachine.ItemInstance.ActiveFacadeItem != null)
            {
                activeUid = worldEntity.StateMachine.ItemInstance.ActiveFacadeItem.Uid;
            }

            simulateClick = false;

            ParentEntityItem.GuideTo(simulateClick);

            // Example: with two copies placed and the first one showing another facade, activeUid
            // differs from Uid and the screen opens for that first copy.
            if (ParentEntityItem.AmountInWorld >= 1 && activeUid != this.Uid)
            {
                FacadeSelectionScreen screen = new FacadeSelectionScreen(worldEntity, this.Uid);
                screen.Load();
            }
        }

        /// <summary>
        /// Per-player state for one facade: the scaled cost and the listener ids registered while
        /// the facade is not owned.
        /// </summary>
        public class Instance
        {
            protected int facadeCraftedListenerId;
            protected int entityListenerId;
            /// <summary>
            /// Set once SpendResources succeeds, so the crafted callback takes the cost at most
            /// once for this Instance even if it runs again.
            /// </summary>
            private bool resourcesSpent;
            protected List<int> scalarListenerIds = new List<int>();
            /// <summary>
            /// Scaled cost strings built by GetScaledCost; the constructor replaces this initial
            /// empty list.
            /// </summary>
            protected List<string> scaledCost = new List<string>(4);

            /// <summary>
            /// The scaled cost must be computed before SetupListeners, which reads scaledCost to
            /// decide whether the facade is free.
            /// </summary>
            public Instance(FacadeItem item, int contentGroupUnlockLevel)
            {
                Item = item;

                scaledCost = GetScaledCost(Item.RelativeUnlockLevel);

                SetupListeners();
            }

            public FacadeItem Item { get; private set; }

            public IEnumerable<string> ScaledCost { get { return scaledCost; } }

            /// <summary>
            /// Finds the graduation row for the relative unlock level and builds one
            /// "multiplier*cost" string per tier, stopping at the shorter of the two lists.
            /// </summary>
            protected List<string> GetScaledCost(int relativeUnlockLevel)
            {
                GraduationItem graduationItem;
                GameData gameData = Service.Get<GameData>();
                if(gameData != null)
                {
                    gameData.TryGetGraduationItem(relativeUnlockLevel, Item.UnlockLevel, Item.IsActiveEventItem, out graduationItem);

                    if(graduationItem != null)
                    {
                        ReadOnlyCollection<int> graduationCost = graduationItem.CharacterUnlockCost;
                        List<string> retval = new List<string>(graduationCost.Count);
                        for (int i = 0; i < UnityEngine.Mathf.Min(graduationCost.Count, Item.ResourceCost.Count); i++)
                        {
                            // Example: a graduation multiplier of 5 and a base cost entry "r" give
                            // "5*r"; a multiplier of 0 gives "0*r", which SetupListeners treats as
                            // free.
                            retval.Add(string.Format("{0}*{1}", graduationCost[i], Item.ResourceCost[i]));
                        }
                        return retval;
                    }
                }
                // Without GameData or a graduation row the result is a single empty entry rather
                // than an empty list, so the Count == 0 test in SetupListeners does not treat it
                // as free.
                return new List<string>{string.Empty};
            }

            /// <summary>
            /// Chooses one of three paths for an unowned facade: mark it owned, wait for the owned
            /// scalar, or wait for the unlock requirements; owned facades and facades of inactive
            /// events register nothing.
            /// </summary>
            protected void SetupListeners()
            {
                if (Item.IsOwned || Item.IsInactiveEventItem)
                    return;

                // A default facade, an empty cost list or a first cost starting with "0" sets the
                // scalar to Owned directly, before any crafted listener exists, so this Instance
                // takes no resources and fires no FACADE_CRAFTED for it.
                PlayerData playerData = Service.Get<PlayerData>();
                // For default outfits or if there is no cost to unlock it
                if (Item.IsDefaultFacade || scaledCost.Count == 0 || scaledCost[0].FastStartsWith("0"))
                {
                    // unlock the default outfit
                    playerData.SetScalar(Item.Uid, (int)FacadeState.Owned);
                }
                else
                {
                    // Requirements are already met, so only the change of the owned scalar needs
                    // watching.
                    if (Item.HasUnlockRequirements)
                    {
                        SetupFacadeCraftedListener();
                    }
                    else
                    {
                        // Requirements are still missing, so this watches the missing parts until
                        // UpdateUnlockRequirements finds them all held.
                        SetupUnlockListeners();
                    }
                }
            }

            /// <summary>
            /// Craftable only when every unlock requirement is held, the facade is not an unowned
            /// item of an expired event, and the player holds the whole scaled cost.
            /// </summary>
            public bool CanCraft()
            {
                // If there are no unlock parts then the player does not have enough
                // unlock parts
                if (!Item.HasUnlockRequirements)
                {
                    return false;
                }

                if (Item.NotOwnedAndForExpiredEvent)
                {
                    return false;
                }

                // If there aren't enough resources to combine for this outfit
                if (!Service.Get<PlayerData>().Has(ScaledCost))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Raises the owned scalar to FacadeState.Owned and reports the currency action to
            /// analytics; it does not deduct the cost itself, which is done by the crafted listener
            /// when one is registered.
            /// </summary>
            public bool CraftFacade()
            {
                PlayerData playerData = Service.Get<PlayerData>();

                if (playerData == null)
                {
                    return false;
                }

                // Adds the difference to Owned so the scalar ends at exactly 2 whatever it held;
                // for example 0 becomes 0 + (2 - 0) = 2.
                playerData.ModifyScalar(Item.Uid, (int)FacadeState.Owned - playerData.GetScalar(Item.Uid), null, true);

                BI bi = Service.Get<BI>();
                if (bi != null)
                {
                    bi.SendInAppCurrencyActionMultiple(ScaledCost, Item.Uid, 1, Item.ContentGroup, "facade_crafting");
                }

                return true;
            }

            /// <summary>
            /// Runs on each watched part change or entity creation, and does nothing until every
            /// requirement is held; then it drops the part listeners and the entity handler and
            /// switches to the crafted listener.
            /// </summary>
            protected virtual void UpdateUnlockRequirements()
            {
                if (!Item.HasUnlockRequirements)
                {
                    return;
                }

                // Part listeners are removed before the crafted listener is set up, so part
                // changes no longer re-run this check.
                foreach (int listenerId in scalarListenerIds)
                {
                    Service.Get<PlayerData>().UnregisterScalarUpdate(listenerId);
                }

                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_CREATED, entityListenerId);

                SetupFacadeCraftedListener();
                SendFacadeAvailableBICall();
            }

            protected virtual void SendFacadeAvailableBICall()
            {
                BI bi = Service.Get<BI>();
                if (bi != null)
                {
                    bi.SendFacadeAvailableAction(Item.Uid, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString());
                }
            }

            /// <summary>
            /// Watches this facade's scalar; when it reaches Owned the callback reports the
            /// acquisition, fires FACADE_CRAFTED, unregisters itself, applies the facade to the
            /// first world copy of the entity and spends the scaled cost.
            /// </summary>
            protected virtual void SetupFacadeCraftedListener()
            {
                PlayerData player = Service.Get<PlayerData>();

                if (player != null)
                {
                    // The id is stored in a field so the callback can unregister itself through
                    // it.
                    facadeCraftedListenerId = player.RegisterScalarUpdate(Item.Uid, (newValue, oldValue, updateUid, bindId) =>
                    {
                        int value = System.Convert.ToInt32(newValue);

                        if (value >= (int)FacadeState.Owned)
                        {
                            BI bi = Service.Get<BI>();
                            if (bi != null)
                            {
                                bi.SendFacadeAcquiredAction(Item.Uid, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString());
                            }

                            GameEvents gameEvents = Service.Get<GameEvents>();
                            if (gameEvents != null)
                            {
                                gameEvents.FireEvent(GameEventType.FACADE_CRAFTED, Item.Uid);
                            }

                            if (player != null)
                            {
                                player.UnregisterScalarUpdate(facadeCraftedListenerId);
                            }

                            Location location = Service.Get<Location>();
                            // The facade is applied only when a Location exists and the entity uid
                            // resolved; with several copies in the world only the first one
                            // returned by GetFirstEntity changes.
                            if (location != null && !string.IsNullOrEmpty(Item.EntityItemUid))
                            {
                                Entity entity = location.GetFirstEntity(Item.EntityItemUid);
                                if (entity != null)
                                {
                                    EntityBuildingModule module = entity.GetModule<EntityBuildingModule>();
                                    if (module != null)
                                    {
                                        module.ChangeFacade(Item.Uid);
                                    }
                                }
                            }

                            // If SpendResources fails because GameData is missing, resourcesSpent
                            // stays false and a later owned update tries again.
                            if (!resourcesSpent)
                            {
                                resourcesSpent = SpendResources();
                            }
                        }
                    });

                    // Registers the scaled cost as resources needed for this facade, alongside the
                    // owned scalar listener.
                    player.AddNeededResourceDrops(ScaledCost, Item.Uid);
                }
            }

            /// <summary>
            /// Takes the scaled cost through GameData.TakeRewards and reports success; returns
            /// false without spending when GameData is missing.
            /// </summary>
            private bool SpendResources()
            {
                GameData gameData = Service.Get<GameData>();
                if (gameData == null)
                {
                    return false;
                }

                gameData.TakeRewards(ScaledCost, true);    

                return true;
            }

            /// <summary>
            /// Registers a scalar listener for each requirement the player does not hold yet, plus
            /// an ENTITY_CREATED handler, and each one calls UpdateUnlockRequirements.
            /// </summary>
            private void SetupUnlockListeners()
            {
                // Register an update every time a neccessary part for craft is picked up
                PlayerData playerData = Service.Get<PlayerData>();
                foreach (string uid in Item.UnlockRequirements)
                {
                    if (playerData.Has(uid))
                    {
                    }
                    else
                    {
                        int value;
                        string partUid;
                        GameData.ScalarOperation operation;
                        // Requirement strings are reward expressions, so the scalar uid to watch
                        // is taken from the parsed reward rather than from the raw string.
                        GameData.ParseReward(uid, out value, out partUid, out operation);
                        scalarListenerIds.Add(playerData.RegisterScalarUpdate(partUid,
                            (newValue, oldValue, updateUid, bindId) =>
                            {
                                UpdateUnlockRequirements();
                            }));
                    }
                }

                // The handler id is kept so UpdateUnlockRequirements can remove it once the
                // requirements are met.
                entityListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_CREATED, (object[] args) =>
                {
                    UpdateUnlockRequirements();
                });
            }
        }

        /// <summary>
        /// Values of the facade's player scalar; IsOwned compares with &gt;=, so any value of 2 or
        /// more counts as owned.
        /// </summary>
        public enum FacadeState
        {
            Locked = 0,
            Owned = 2
        }
    }
}
