/*
 * Controls which facade an entity's model uses. The active facade uid lives on the item instance
 * taken from the entity's state machine. It is set to the item's default facade on attach, written
 * out on save, and replayed on load through InitCurrentFacade. ChangeFacade handles a live switch:
 * it checks that the facade exists and is owned, reports the change to BI, resets the state
 * machine, swaps the prefab and plays a placement effect. InitCurrentFacade does the same
 * validation and prefab swap without the reporting, reset or effect. SelectNextFacade cycles
 * through the instance's facade list.
 */
using System;

using Boomlagoon.JSON;

using Princess.Game.Asset;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Utils;
using Princess.Utils.Diagnostics;

using UnityEngine;

namespace Princess.Game.World.Module
{
    /// <summary>
    /// Exposes facade manipulation as well as the active facade.
    /// </summary>
    public class EntityBuildingModule : Utils.Module<Entity>, Utils.IDebugGUI, Utils.IPersistable
    {
        #region Properties
        /// <summary>
        /// Shared with the state machine module, so reads and writes of ActiveFacade go to that
        /// item instance rather than to this module.
        /// </summary>
        private EntityItem.Instance ItemInstance;

        /// <summary>
        /// Holds the uid being switched to only while ChangeFacade runs. GetCurrentFacadeIcon
        /// prefers it over ActiveFacade whenever it is non-empty.
        /// </summary>
        private string pendingFacadeUid = string.Empty;

        // Utils.Module<Entity>
        public override string PersistenceName { get { return "currentFacade"; } }

        public string EntityUid
        {
            get { return Owner.Item.Uid; }
        }

        public EntityItem Item
        {
            get { return ItemInstance.Item; }
        }

        public string ActiveFacade
        {
            get { return ItemInstance.ActiveFacade; }
            set { ItemInstance.ActiveFacade = value; }
        }

        #endregion

        #region Utils.Module<Entity>
        public override void Attach()
        {
            if (Owner.StateMachine == null)
            {
                Log.Error("Missing state machine module for entity: " + EntityUid);
            }
            else
            {
                ItemInstance = Owner.StateMachine.ItemInstance;
            }

            // Every attach starts from the default facade. A saved facade is applied afterwards by
            // IPersistable.Load.
            ActiveFacade = Item.DefaultFacade;
        }

        public override void Detach()
        {
            // Module<Entity>.Detach()
            base.Detach();
        }
        #endregion

        #region IDebugGUI
        string IDebugGUI.DisplayName { get { return "Building Module"; } }

        void IDebugGUI.DrawGUI()
        {
            Utils.GUI.DebugGUI.Field("ActiveFacade", ActiveFacade);
        }
        #endregion

        #region IPersistable
        void IPersistable.Load(JSONObject json)
        {
            // An empty or missing saved value leaves the default facade in place.
            string entityState = json[PersistenceName].Str;
            if (string.IsNullOrEmpty(entityState) == false)
            {
                InitCurrentFacade(entityState);
            }
        }

        void IPersistable.Save(JSONObject json)
        {
            // See Entity.Save for PersistenceName
            json[PersistenceName] = ActiveFacade;
        }

        void IPersistable.Init()
        {
        }
        #endregion

        #region Public methods
        public void ChangeFacade(string selectedFacade)
        {
            if (ActiveFacade == selectedFacade)
            {
                // no-op
                return;
            }
            BI bi = Utils.Service.Get<BI>();
            string assetName = "Art/Prefab/Entity/";
            // The entity item's own uid stands for its default facade. That art comes from the
            // entity item itself rather than from a FacadeItem.
            if (selectedFacade == Item.Uid)
            {
                // swapping to default facade
                assetName += Item.InWorldArt;

                if (bi != null)
                {
                    bi.SendFacadeChangedAction(Item.Uid, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString());
                }
                    
            }
            else
            {
                // swapping to other facades
                FacadeItem facade;
                // An unknown or unowned facade is rejected before anything changes, so
                // ActiveFacade and the prefab stay as they were.
                if (!Service.Get<GameData>().TryGetItem(selectedFacade, out facade))
                {
                    Log.Error("EntityBuildingModule cannot find facade item with uid: {0}", selectedFacade);
                    return;
                }
                if (!facade.IsOwned)
                {
                    Log.Error("EntityBuildingModule is trying to swap to a locked facade: {0}", selectedFacade);
                    return;
                }
                assetName += facade.InWorldArt;

                if (bi != null)
                {
                    bi.SendFacadeChangedAction(facade.Uid, facade.GetEventOrContentGroup, facade.ContentGroupUnlockLevel.ToString());
                }
            }

            //Need to set the ActiveFacade as the OnSceneObjectReady callback will fail/do nothing ActiveFacade setting is not done by then.
            pendingFacadeUid = selectedFacade;
            ActiveFacade = selectedFacade;

            // Pop-up the state machine in order to resume from the same state after the SwapPrefab is done.
            if (Owner.StateMachine != null)
            {
                Owner.StateMachine.Reset();
            }

            // The asset path is "Art/Prefab/Entity/" followed by the chosen art name, from the
            // entity item or from the facade item.
            Owner.SwapPrefab(assetName, true, null);

            EntityPlacementEffectsModule effectsModule = Owner.GetModule<EntityPlacementEffectsModule>();
            if (effectsModule != null)
            {
                effectsModule.CreateBuildingFacadeChangeEffect();
            }

            //need to show building or else can get into a state where the building gets hidden if using the in-store buildings facade page
            Owner.ShowBuilding();

            // Cleared once the swap, effect and show calls have run. After that, the icon lookup
            // goes back to ActiveFacade.
            pendingFacadeUid = string.Empty;
        }

        public void InitCurrentFacade(string currentFacade)
        {
            // Used when restoring saved state. It applies the same validation and asset path as
            // ChangeFacade, but sends no BI event and does no state machine reset, placement
            // effect or ShowBuilding call.
            if (ActiveFacade == currentFacade)
            {
                // no-op
                return;
            }

            string assetName = "Art/Prefab/Entity/";
            if (currentFacade == Item.Uid)
            {
                // swapping to default facade
                assetName += Item.InWorldArt;
            }
            else
            {
                // swapping to other facades
                FacadeItem facade;
                if (!Service.Get<GameData>().TryGetItem(currentFacade, out facade))
                {
                    Log.Error("EntityBuildingModule::InitCurrentFacade cannot find facade item with uid: {0}", currentFacade);
                    return;
                }
                if (!facade.IsOwned)
                {
                    Log.Error("EntityBuildingModule::InitCurrentFacade is trying to swap to a locked facade: {0}", currentFacade);
                    return;
                }
                assetName += facade.InWorldArt;
            }
            ActiveFacade = currentFacade;

            Owner.SwapPrefab(assetName, true, null);
        }
        public string GetCurrentFacadeIcon()
        {
            FacadeItem facade;
            GameData data = Utils.Service.Get<GameData>();
            if (data == null)
            {
                Log.Error("GameData Null in EntityBuildingModule");
                return string.Empty;
            }
            if (!data.TryGetItem(string.IsNullOrEmpty(pendingFacadeUid) ? ActiveFacade : pendingFacadeUid, out facade))
            {
                Log.Error("EntityBuildingModule::GetCurrentFacadeIcon cannot find facade item with uid: {0}", string.IsNullOrEmpty(pendingFacadeUid) ? ActiveFacade : pendingFacadeUid);
                return string.Empty;
            }
            return facade.Icon;
        }

        /// <summary>
        /// Linear search of the instance's facade list. It returns the first entry whose item uid
        /// matches; otherwise it returns false with a null instance.
        /// </summary>
        public bool TryGetFacade(string facadeUid, out FacadeItem.Instance facadeInstance)
        {
            facadeInstance = null;
            for (int idx = 0; idx < ItemInstance.Facades.Count; idx++)
            {
                FacadeItem.Instance currentFacadeInstance = ItemInstance.Facades[idx];

                if (currentFacadeInstance.Item.Uid == facadeUid)
                {
                    facadeInstance = currentFacadeInstance;
                    return true;
                }
            }

            return false;
        }

        public void SelectNextFacade()
        {
            if (ItemInstance == null || ItemInstance.Facades == null)
            {
                return;
            }

            // With fewer than two facades there is nothing to cycle to, so the active facade is
            // left alone.
            if (ItemInstance.Facades.Count < 2)
            {
                return;
            }

            // If ActiveFacade is not found in the list, the index stays 0, so the facade at index
            // 1 is chosen next.
            int currentFacadeIdx = 0;
            for (int idx = 0; idx < ItemInstance.Facades.Count; idx++)
            {
                if (ItemInstance.Facades[idx].Item.Uid == ActiveFacade)
                {
                    currentFacadeIdx = idx;
                    break;
                }
            }

            //get next idx and loop around
            int nextIdx = (currentFacadeIdx + 1);
            // Wraps to the start of the list. With 3 facades and the active one at index 2, (2 +
            // 1) % 3 gives 0.
            nextIdx %= ItemInstance.Facades.Count;
            ChangeFacade(ItemInstance.Facades[nextIdx].Item.Uid);
        }
        #endregion
    }
}
