/*
 * Keeps the player's storage counts in player scalars: one per entity item under its StorageUid,
 * plus a "storage_count" total capped by the StorageCap of the graduation item for the player's
 * level. Attach waits for LOADING_PLAYER_SCALARS_READY before taking PlayerData and
 * resynchronising the total; until then every count reads 0 and storing is refused. PutInStorage
 * and RemoveFromStorage change both scalars together and fire game events and BI actions, while
 * server deltas arriving through IServerAPI only add to the total. Nothing is written through
 * IPersistable; all state lives in the scalars.
 */
using System.Collections;
using System.Collections.Generic;

using Boomlagoon.JSON;

using Princess.Datastore;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Editor;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.UX.Screens;
using Princess.Game.Vehicles;
using Princess.Game.World;
using Princess.Game.World.State;
using Princess.Utils;
using Log = Princess.Utils.Diagnostics.Log;

namespace Princess.Game.Player.Module
{	
	public class StorageModule : Module<GamePlayer>, IPersistable
	{
        public static string STORAGE_CAP_CONSTANT_UID = "STORAGE_CAP";

        private PlayerData playerData;
		private int playerScalarsLoadedCallbackId = 0;

		public StorageModule()
		{}

        #region IPersistable
        void IPersistable.Load(JSONObject json) { }
        void IPersistable.Save(JSONObject json) { }
        void IPersistable.Init() { }

        #endregion

        /// <summary>
        /// Returns 0 when player data, game data or a graduation item for the current "level"
        /// scalar is missing.
        /// </summary>
        public int StorageCap
        {
            get
            {
				GraduationItem graduation = null;
				if (playerData == null)
				{
	                return 0;
				}
				
				GameData gameData = Service.Get<GameData>();
				if (gameData == null)	
				{
					return 0;
				}
				
				int level = playerData.GetScalar("level");
				
				gameData.TryGetGraduationItem(level, 0, false, out graduation);
				if (graduation == null)
				{
	                return 0;
				}
				
				return graduation.StorageCap;
            }
        }

        /// <summary>
        /// Without player data this reports full, so PutInStorage refuses to store. A cap of 0 also
        /// counts as full even when nothing is stored.
        /// </summary>
        public bool IsAtOrAboveStorageCap
        {
            get 
            {
                if (playerData != null)
                {
                    return playerData.GetScalar("storage_count") >= StorageCap;
                }
                return true;
            }
        }

		// IModule
		public override string PersistenceName { get { return "storage"; } }
		
		public override void Attach()
		{
			GameEvents gameEvents = Service.Get<GameEvents>();
			if (gameEvents == null)
			{
				Log.Error("Missing game events");
				return;
			}

			// The handler removes itself after its first call, and playerData stays null until it
			// runs.
			playerScalarsLoadedCallbackId = gameEvents.AddEventHandler(GameEventType.LOADING_PLAYER_SCALARS_READY, delegate(object[] args) {
				playerData = Service.Get<PlayerData>();
                SyncCountInStorage();
				gameEvents.RemoveEventHandler(GameEventType.LOADING_PLAYER_SCALARS_READY, playerScalarsLoadedCallbackId);
				playerScalarsLoadedCallbackId = 0;
			});

			RegisterServerAPICallbacks();
		}

		private void RegisterServerAPICallbacks()
		{
			IServerAPI serverAPI = Service.Get<IServerAPI>();

			if (serverAPI != null)
			{
				// Method-group delegates for the same method on the same instance compare equal,
				// so the -= in UnRegisterServerAPICallbacks removes this subscription.
				serverAPI.OnDeltaProcessedEvent += new DeltaProcessedEvent(OnDeltaProcessed);
			}
		}

		private void UnRegisterServerAPICallbacks()
		{
			IServerAPI serverAPI = Service.Get<IServerAPI>();
			
			if (serverAPI != null)
			{
				serverAPI.OnDeltaProcessedEvent -= new DeltaProcessedEvent(OnDeltaProcessed);
			}
		}

		public override void Detach()
		{
			GameEvents gameEvents = Service.Get<GameEvents>();
			// A nonzero id means the scalars never became ready, so the one-shot handler is still
			// registered.
			if ((gameEvents != null) && (playerScalarsLoadedCallbackId != 0))
			{
				gameEvents.RemoveEventHandler(GameEventType.LOADING_PLAYER_SCALARS_READY, playerScalarsLoadedCallbackId);
			}

			UnRegisterServerAPICallbacks();

			base.Detach();
		}

        /// <summary>
        /// Rebuilds the total by summing the per-item counts of every entity item without a
        /// construction state, and writes it only when it differs. With items stored 2 and 3
        /// against a total of 4, the total is set to 5.
        /// </summary>
        public void SyncCountInStorage()
        {
            int actualCountInStorage = GetTotalStored();
            int totalCountNow = 0;
            GameData gameData = Service.Get<GameData>();
            if (gameData != null)
            {
                IEnumerable<EntityItem> entityItems = gameData.GetItemsByType<EntityItem>();
                foreach (EntityItem entityItem in entityItems)
                {
                    if (!entityItem.HasConstructionState)
                    {
                        totalCountNow += CountInStorage(entityItem);
                    }
                }
				

				if (actualCountInStorage != totalCountNow)
				{
					if (playerData != null)
					{
						playerData.SetScalar("storage_count", totalCountNow, null, true, true);
					}
				}
    		}
        }

		public bool PutInStorage(EntityItem entityItem)
		{
			if (entityItem == null)
			{
				return false;
			}
			if (playerData == null)
			{
				return false;
			}

			if (IsAtOrAboveStorageCap)
			{
				return false;
			}
			
			// Both scalars move by one together, which keeps the total equal to the sum that
			// SyncCountInStorage checks.
			playerData.ModifyScalar(entityItem.StorageUid, 1);
			playerData.ModifyScalar("storage_count", 1);

			GameEvents gameEvents = Service.Get<GameEvents>(); 
			if (gameEvents != null)
			{
				gameEvents.FireEvent(GameEventType.ENTITY_STORED, entityItem.Uid);
			}
			BI bi = Service.Get<BI>();
			if (bi != null)
			{
				// The count sent is the per-item count after the increment.
				bi.SendStoreEntityAction(entityItem.StorageUid, entityItem.GetEventOrContentGroup, entityItem.ContentGroupUnlockLevel.ToString(), CountInStorage(entityItem).ToString());
			}
			return true;
		}

        /// <summary>
        /// Only the total changes here; no per-item scalar is touched and no event is fired.
        /// </summary>
        public void RewardedIntoStorage(EntityItem entityItem, int count)
        {
			if (playerData != null)
			{
				playerData.ModifyScalar("storage_count", count);
			}
        }

		public bool IsInStorage(EntityItem entityItem)
		{
			return CountInStorage(entityItem) > 0;
		}

		public int CountInStorage(EntityItem entityItem)
		{
			if (entityItem == null)
			{
				return 0;
			}
			if (playerData == null)
			{
				return 0;
			}
			return playerData.GetScalar(entityItem.StorageUid);
		}
		
		public void RemoveFromStorage(EntityItem entityItem)
		{
			if (entityItem == null)
			{
				return;
			}
			if (playerData == null)
			{
				return;
			}
			// Refuses to go below zero, so removing an item that is not stored changes nothing.
			if (CountInStorage(entityItem) <= 0)
			{
				return;
			}
			
			playerData.ModifyScalar(entityItem.StorageUid, -1);
			playerData.ModifyScalar("storage_count", -1);

			GameEvents gameEvents = Service.Get<GameEvents>();
			// Without GameEvents the scalars have already changed, but neither the event nor the
			// BI action is sent.
			if (gameEvents == null)
			{
				return;
			}
			gameEvents.FireEvent(GameEventType.ENTITY_PULLED_FROM_STORAGE, entityItem.Uid);
			BI bi = Service.Get<BI>();
			if (bi != null)
			{
				bi.SendUnStoreEntityAction(entityItem.StorageUid, entityItem.GetEventOrContentGroup, entityItem.ContentGroupUnlockLevel.ToString(), CountInStorage(entityItem).ToString());
			}
		}

		public int GetTotalStored()
		{
			if (playerData == null) 
			{
				return 0;
			}

			return playerData.GetScalar("storage_count");
		}

		/// <summary>
		/// Take the given entity to Storage from Edit Mode.  Show a warning UI first if the entity this player is interracting with is busy.
		/// </summary>
		/// <param name="entity">The entity to store</param>
		public void StoreFromEditMode(Entity entity)
		{
			GamePlayer player = Owner;
			// Edit mode is ended first. The entity is destroyed only when PutInStorage succeeds,
			// so when storage is full the entity stays in the world.
			player.EndEditMode(false, true);
			// Entities with active tasks or a locked reward character are not stored; the busy
			// screen is shown instead.
			if ((entity.ActiveTasks.Count > 0) || (entity.RewardCharacterLocked))
			{
				EntityBusyStorageScreen screen = new EntityBusyStorageScreen(entity);
				screen.Load();
			}
			else
			{
				if (PutInStorage(entity.Item)) 
				{
					entity.Destroy(false);
				}
			}
		}

		/// <summary>
		/// Handles server deltas: when the uid names an EntityItem, count is added to the total
		/// through RewardedIntoStorage; other uids are ignored.
		/// </summary>
		public void OnDeltaProcessed(string uid, int count)
		{
            EntityItem entityItem =  null;
            GameData gameData = Service.Get<GameData>();
            if (gameData != null && gameData.TryGetItem<EntityItem>(uid, out entityItem))
			{
				if (entityItem != null)
				{
					RewardedIntoStorage(entityItem, count);
				}
			}
		}
	}
}
