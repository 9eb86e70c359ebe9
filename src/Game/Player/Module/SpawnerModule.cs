/*
 * Spawns and respawns a configured entity type across the location's unlocked chunks while a
 * spawner duration item is active. Once the tutorial is complete, LoadingComplete waits for the
 * first LOCATION_LOADED, reads the chunk list, clears spawnables that do not belong to the active
 * spawner and calls GenerateSpawnables. When the stored end time has passed, GenerateSpawnables
 * replaces the existing spawnables with a capped batch and stores a new end time, then arms a
 * timer that calls it again. A second timer spreads each batch out at one entity per second.
 * Detach removes any pending handler and stops both timers.
 */
using System;
using System.Collections.Generic;
using Princess.Utils;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Game.World.State;
using Princess.Game.UX.Screens;
using Princess.Game.BILogging;
using Log = Princess.Utils.Diagnostics.Log;

namespace Princess.Game.Player.Module
{
	public class SpawnerModule : DurationItemModule
	{
		/// <summary>
		/// Passed unchanged to EntityChunkModule.GetRandomTile when a tile is picked.
		/// </summary>
		private const int MAX_PATH_WEIGHT = 23;
		
		private int locationLoadedCallbackId;
		
		private TimedEvent respawnTimedEvent;
		private TimedEvent spawnSingleTimedEvent;
		
		/// <summary>
		/// Lower bound on the respawn delay; the delay itself is replaced from the spawner's item
		/// when the location loads.
		/// </summary>
		private int minRespawnDelay = 60;
		private int respawnDelayInSeconds = 60*60;
		
		private List<EntityChunkModule> unlockedChunkList = new List<EntityChunkModule>();
		
		private Location location;
		private GamePlayer gamePlayer;
		private GameEvents gameEvents;

		private int minCap;
		/// <summary>
		/// minCap is left at 0, so the cap read from the spawner is clamped to the range 0 to 50.
		/// </summary>
		private int maxCap = 50;
		private int cap;
		
		private string entityUid;

		public SpawnerModule() {}
		
		#region Accessors
		
		/// <summary>
		/// Keys the end time by the spawner instance's Uid, so a new spawner starts with no stored
		/// time, which counts as due.
		/// </summary>
		private string spawnEndTimeScalar { get { return "SpawnDate-" + (activeDurationInstance == null ? string.Empty : activeDurationInstance.Uid); } } 
		
		public SpawnerItem.Instance ActiveSpawner
		{
			get { return activeDurationInstance as SpawnerItem.Instance; }
		}

		public static SpawnerModule GlobalSpawnerModule
		{
			get
			{
				GamePlayer gamePlayer = Service.Get<GamePlayer>();
				if (gamePlayer == null)
				{
					return null;
				}
				return gamePlayer.GetModule<SpawnerModule>();
			}
		}
		
		public static SpawnerItem.Instance GlobalActiveSpawner { get { SpawnerModule spawnerModule = GlobalSpawnerModule; return spawnerModule == null ? null : spawnerModule.ActiveSpawner; } } 
		
		public override string PersistenceName { get { return "spawner"; } }
		
		public bool ActiveSpawnerExists { get { return ActiveSpawner != null && ActiveSpawner.IsAvailableToPlayer; } }

		#endregion
		
		#region Item Management
		protected override DurationItem.Instance CreateItemInstance(DurationItem item)
		{
			var spawnerItem = item as SpawnerItem;
			return new SpawnerItem.Instance(spawnerItem);
		}
		
		protected override DurationItem FindAnyActiveItem()
		{
			return SearchDataForActiveItem<SpawnerItem>();
		}
		
		public override void ShowInfoScreen()
		{
		}
		#endregion
		
		#region Service Management
		public override void Detach()
		{
			// A nonzero id means the LOCATION_LOADED handler has not yet run and removed itself.
			if (gameEvents != null && locationLoadedCallbackId != 0)
			{
				gameEvents.RemoveEventHandler(GameEventType.LOCATION_LOADED, locationLoadedCallbackId);
			}

			StopSpawnTimer();
			StopSingleSpawnTimer();

			base.Detach();
		}
		#endregion

		#region Loading
		protected override void LoadingComplete()
		{
			PlayerData playerData = Service.Get<PlayerData>();
			// Returns before base.LoadingComplete while the tutorial is incomplete, so no handler
			// is registered and nothing spawns in that session.
			if ((playerData != null) && !playerData.TutorialComplete())
			{
				return;
			}
			base.LoadingComplete();

			gameEvents = Service.Get<GameEvents>();
			if (gameEvents == null)
			{
				Log.Error("Missing game events");
				return;
			}

			// The handler removes itself at its end, but the early return for an empty entity uid
			// leaves it registered for the next LOCATION_LOADED.
			locationLoadedCallbackId = gameEvents.AddEventHandler(GameEventType.LOCATION_LOADED, delegate(object[] args)
			{
				location = Service.Get<Location>();

				if (location != null)
				{
					unlockedChunkList = location.GetAvailableUnlockedChunks();
				}

				// Runs before the active-spawner check, so when no spawner is active every
				// spawnable entity in the location is removed.
				RemoveInactiveSpawnables();
				
				if (ActiveSpawnerExists)
				{
					// A lifespan of 30 seconds gives a 60-second delay, and a cap of 80 is clamped
					// to 50.
					respawnDelayInSeconds = UnityEngine.Mathf.Max(ActiveSpawner.SpawnableControllerItem.SpawnableLifespanInSeconds, minRespawnDelay);
					cap = UnityEngine.Mathf.Clamp(ActiveSpawner.SpawnableControllerItem.SpawnableCap, minCap, maxCap);
					entityUid = ActiveSpawner.SpawnableControllerItem.SpawnableEntityUid;

					if (string.IsNullOrEmpty(entityUid))
					{
						Log.Error("No SpawnableEntityUid defined for spawner tied to timestamp {0}", activeDurationInstance.StartTime);
						return;
					}
					GenerateSpawnables();
				}

				gameEvents.RemoveEventHandler(GameEventType.LOCATION_LOADED, locationLoadedCallbackId);
				locationLoadedCallbackId = 0;
			});
		}
		#endregion

		#region Spawning
		private int GetSpawnEndTime()
		{
			if (activeDurationInstance == null)
			{
				return 0;
			}
			
			PlayerData playerData = Service.Get<PlayerData>();
			if (playerData == null)
			{
				Log.Error("GetLastSpawnDate : missing player data");
				return 0;
			}

			return playerData.GetScalar(spawnEndTimeScalar);
		}

		public void SetSpawnEndTime()
		{
			if (activeDurationInstance == null)
			{
				return;
			}

			PlayerData playerData = Service.Get<PlayerData>();
			if (playerData == null)
			{
				Log.Error("SetLastSpawnDate : missing player data");
				return;
			}
			
			// Stores server time plus the respawn delay in epoch seconds; IsTimeToRespawn and
			// SecondsUntilRespawn read this value back.
			int dateNow = DateUtils.GetSecondsFromEpoch(DateUtils.GetServerDateTime().AddSeconds(respawnDelayInSeconds));
			playerData.SetScalar(spawnEndTimeScalar, dateNow);
		}

		public bool IsTimeToRespawn 
		{ 
			get 
			{
				if (activeDurationInstance == null)
				{
					return false;
				}

				int endTime = GetSpawnEndTime();
				int timeSinceEpochNow = DateUtils.GetSecondsFromEpoch(DateUtils.GetServerDateTime());
				// A stored 0 means no time has been recorded, and it is treated as due.
				return endTime == 0 || endTime <= timeSinceEpochNow;
			} 
		}
		
		public float SecondsUntilRespawn 
		{ 
			get
			{
				// When a respawn is already due, the full delay is returned. GenerateSpawnables
				// stores a fresh end time before arming the timer, so the next cycle lands about
				// one delay later.
				if (IsTimeToRespawn)
				{
					return respawnDelayInSeconds;
				}
				else
				{
					int endTime = GetSpawnEndTime();
					int timeSinceEpochNow = DateUtils.GetSecondsFromEpoch(DateUtils.GetServerDateTime());
					return endTime - timeSinceEpochNow;
				}
			}
		}
		
		void StartSpawnTimer()
		{
			// Kill any existing spawn timers first
			if (respawnTimedEvent != null)
			{
				StopSpawnTimer();
			}
			
			if (gameEvents != null)
			{
				// The timer calls GenerateSpawnables, which arms this timer again, so the cycle
				// repeats until Detach or until the spawner stops being valid.
				respawnTimedEvent = gameEvents.StartTimedEvent(SecondsUntilRespawn, () => {
					GenerateSpawnables();
				});
			}
		}
		
		void StopSpawnTimer()
		{
			if (respawnTimedEvent != null && gameEvents != null)
			{
				gameEvents.StopTimedEvent(respawnTimedEvent);
				respawnTimedEvent = null;
			}
		}

		void StartSingleSpawnTimer(int amount)
		{			
			// Kill any existing spawn timers first
			if (spawnSingleTimedEvent != null)
			{
				StopSingleSpawnTimer();
			}
			
			if (gameEvents != null)
			{
				spawnSingleTimedEvent = gameEvents.StartTimedEvent(1, () => {
					SpawnMultipleStaggered(amount);
				});
			}
		}
		
		void StopSingleSpawnTimer()
		{
			if (spawnSingleTimedEvent != null && gameEvents != null)
			{
				gameEvents.StopTimedEvent(spawnSingleTimedEvent);
				spawnSingleTimedEvent = null;
			}
		}

		public void GenerateSpawnables()
		{
			if (	activeDurationInstance == null || 
					!ActiveSpawnerExists || 
					ActiveSpawner.SpawnableControllerItem == null || 
					String.IsNullOrEmpty(entityUid))
			{
				Log.Error("Attempting to GenerateSpawnables for invalid spawner instance {0}", activeDurationInstance == null ? string.Empty : activeDurationInstance.Uid);
				return;
			}

			// When a respawn is not yet due, the existing spawnables stay and only the timer is
			// armed for the remaining seconds.
			if (IsTimeToRespawn)
			{
				// Old entities of this type are destroyed first, so each batch replaces the
				// previous one rather than adding to it.
				RemoveSpawnables(entityUid);
				SpawnMultipleStaggered(cap);
				SpawnableBIAction(cap);
				SetSpawnEndTime();
			}
			StartSpawnTimer();
		}
		
		/// <summary>
		/// Tries chunks in random order without repeats until one spawn succeeds, then schedules
		/// the remaining amount-1 one second later. A cap of 5 places one entity now and four more
		/// at one-second steps.
		/// </summary>
		void SpawnMultipleStaggered(int amount)
		{
			int totalChunks = unlockedChunkList.Count;
            if (unlockedChunkList == null || totalChunks == 0)
            {
          		Log.Warning("Spawner module found no unlocked chunks, aborting.");
                return;
            }
            List<int> chunkIndexes = new List<int>();
			int i;
			for (i = 0; i < totalChunks; i++)
			{
				chunkIndexes.Add(i);
			}
			int rand = 0;
			for (i = 0; i < totalChunks; i++)
			{
				rand = chunkIndexes[UnityEngine.Random.Range(0, chunkIndexes.Count)];
				if (!SpawnSingle(entityUid, rand))
				{
					// A failed chunk is dropped from the candidates. If every chunk fails, this
					// step and all the remaining ones in the chain are abandoned.
					chunkIndexes.Remove(rand);
					if (chunkIndexes.Count <= 0)
					{
						Log.Warning("SpawnMultipleStaggered could not find sufficient safe space to spawn all {0} spawnables and is aborting the process.", cap);
						return;
					}
				}
				else
				{
					break;
				}
			}
		
			if (amount > 1)
			{
				StartSingleSpawnTimer(amount-1);
			}
		}
		
		/// <summary>
		/// Fails without creating anything when there is no location or no tile was found in the
		/// chosen chunk; otherwise it creates the entity under a fresh server id.
		/// </summary>
		bool SpawnSingle(string spawnableUid, int chunkIndex = 0)
		{
			if (location == null)
			{
				return false;
			}

			UnityEngine.Vector2 randTile = UnityEngine.Vector2.zero;
			if(!FindSafeSpawn(out randTile, chunkIndex))
			{
				return false;
			}

			long serverId = location.GetServerEntityIdForNewEntity();

			location.CreateEntity(serverId, spawnableUid, randTile, 0, (Entity newEntity) => {
			}, CreateEntityFlags.None);

			return true;
		}

		void SpawnSingleRandom(string spawnableUid)
        {
			if (unlockedChunkList == null || unlockedChunkList.Count == 0)
            {
                Log.Warning("Spawner module found no unlocked chunks, aborting.");
                return;
            }
			
			// Picks one chunk uniformly and makes a single attempt, with no retry on another
			// chunk.
			int randChunk = UnityEngine.Random.Range(0, unlockedChunkList.Count);
			SpawnSingle(spawnableUid, randChunk);
		}

		void SpawnableBIAction(int count)
		{
			BI bi = Service.Get<BI>();
			GameData gameData = Service.Get<GameData>();
			if (bi != null && gameData != null)
			{
				SpawnableItem item;
				if (gameData.TryGetItem<SpawnableItem>(entityUid, out item))
				{
					if (item != null)
					{
						bi.SendSpawnEventClearableAction(entityUid, item.GetEventOrContentGroup, item.ContentGroupUnlockLevel.ToString(), count.ToString());
					}
				}
			}
		}
		
		bool FindSafeSpawn(out UnityEngine.Vector2 randTile, int chunkIndex)
        {
			randTile = UnityEngine.Vector2.zero;
            if (unlockedChunkList == null || unlockedChunkList.Count == 0)
            {
                Log.Warning("Spawner module found no unlocked chunks, aborting.");
                return false;
            }
			// An index past the end of the list is rejected with a warning instead of throwing.
			if (chunkIndex >= unlockedChunkList.Count)
            {
                Log.Warning("Spawner module attempted to spawn on invalid chunk");
                return false;
            }

			if (unlockedChunkList[chunkIndex].GetRandomTile(out randTile, MAX_PATH_WEIGHT))
			{
				return true;
			}
			return false;
		}
		
		void RemoveSpawnables(string spawnableUid)
		{
			if (location == null)
			{
				return;
			}

			HashSet<int> entitySet = location.GetEntities(spawnableUid);
			if (entitySet == null)
			{
				return;
			}
			List<Entity> removeList = new List<Entity>();

			// Only entities whose item is a SpawnableItem are collected; ids with no entity are
			// skipped.
			foreach(int entityId in entitySet)
			{
				Entity entity = location.GetEntity(entityId);
				if (entity == null)
				{
					continue;
				}
				if (!(entity.Item is SpawnableItem))
				{
					Log.Warning("SpawnerModule attempted to remove non-spawnable entity {0}", spawnableUid);
					continue;
				}
				removeList.Add(entity);
			}
			
			// Destruction happens after the loop, so the set is never enumerated while entities
			// are being destroyed.
			for (int i=0;i<removeList.Count;i++)
			{
				removeList[i].Destroy(false);
			}
		}

		void RemoveInactiveSpawnables()
		{
			if (location == null)
			{
				return;
			}

			IEnumerable<KeyValuePair<int, Entity>> entitySet = location.GetEntities<SpawnableItem>();
			if (entitySet == null)
			{
				return;
			}
			List<Entity> removeList = new List<Entity>();

			foreach(KeyValuePair<int, Entity> pair in entitySet)
			{
				Entity entity = pair.Value;
				// Entities with the active spawner's own entity uid are kept; all others,
				// including leftovers from an earlier spawner, are destroyed.
				if (ActiveSpawnerExists && ActiveSpawner.SpawnableControllerItem != null && entity.Item.Uid == ActiveSpawner.SpawnableControllerItem.SpawnableEntityUid)
				{
					continue;
				}
				removeList.Add(entity);
			}
			
			for (int i=0;i<removeList.Count;i++)
			{
				removeList[i].Destroy(false);
			}
		}
		
		#endregion
	}
}
