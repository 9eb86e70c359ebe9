using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Boomlagoon.JSON;

using Princess.Game.Asset;
using Princess.Game.Cameras;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.Player;
using Princess.Game.World.EntityStates;
using Princess.Game.World.Module;
using Princess.Game.World.Visibility;

using Princess.Plugin.MoPub;

using Princess.Utils;
using Princess.Utils.GUI;
using Princess.Utils.Json;
using Princess.Utils.IDUtil;
using Princess.Utils.Diagnostics;

using BI = Princess.Game.BILogging.BI;

namespace Princess.Game.World
{
	/// <summary>
	/// A container for entities.
	/// </summary>
	public partial class Location : System.IDisposable, IPathFinder, IWorldCollision, IDebugGUI, IPersistable, IJsonSerializable
	{
		// maps server instance ids with client ids
		private Dictionary<long, int> entitiesByServerInstanceId = new Dictionary<long, int>();

		private MultiValueDictionary<string, int> entitiesByUid = new MultiValueDictionary<string, int>();
		private Dictionary<System.Type, Dictionary<int, Entity> > entitiesByTypeList = new Dictionary<System.Type, Dictionary<int, Entity> >();

		/// <summary>
		/// These views index the dictionaries created in the constructor. They throw if a type was
		/// never registered.
		/// </summary>
		private Dictionary<int, Entity> entityList { get { return entitiesByTypeList[typeof(Princess.Game.Data.Items.EntityItem)]; } }
		private Dictionary<int, Entity> chunkList { get { return entitiesByTypeList[typeof(Princess.Game.Data.Items.ChunkItem)]; } }
		private Dictionary<int, Entity> characterList { get { return entitiesByTypeList[typeof(Princess.Game.Data.Items.CharacterItem)]; } }
		private Dictionary<int, Entity> spawnableList { get { return entitiesByTypeList[typeof(Princess.Game.Data.Items.SpawnableItem)]; } }

		//daily challenge entity references
		public Entity DailyChallengeEntity { get; private set; }

		//pathing
		private TerrainVisuals terrainVisuals;

		//pathfinding
		private PathFind pathFinder;

		// culling for object visibility
		private Visibility.VisibilityManager visibility;
		public int ResourceImpact { get { return visibility != null ? (int)visibility.TotalResourceImpact : 0; } }
		public bool ForceVisibleOnCreate { get; set; }

		// the scene transforms
		private GameObject worldGob;
		private GameObject entitiesGob;
		private GameObject chunksGob;
		private GameObject skirt;
		private GameObject tilesGob;

		// persistence
		private const string PERSIST_KEY_KEY = "key";
		private const string PERSIST_KEY_CHUNKS = "chunks";
		private const string PERSIST_KEY_ENTITIES = "entities";
		private const string PERSIST_KEY_NEXTID = "nextId";
		protected JSONArray jsonEntityArray;
		protected JSONArray jsonChunkArray;

		// camera
		private JSONObject cameraData;

		// daily challenge
		private JSONObject dailyChallengeData;

		public bool IsCurrentLocation;
		private int loadingStage = 0;
		private int chunkUnlockedHandlerKey = 0;
		private int loadingStages = 3;
		public string GroundSkirtPrefab = string.Empty;

		// server identifier
		public const long INVALID_SERVER_ENTITY_ID = 0;
		private long nextServerEntityId = 1000; //ids are given out before entity creation

		// location map boundaries
		private Bounds worldBounds;
		private Vector2 tileBoundsMin;
		private Vector2 tileBoundsMax;

		//chunk info
		public const int MAX_CHUNK_SIZE = 16;
		IntVector2 chunkOrigin;
		private int numChunksPerRow = 0;
		private EntityChunkModule[] chunksByTile = new EntityChunkModule[0];

		#region DebugGUI
		private bool debugShowCollision;
		private List<JSONObject> jsonSlipstreamList = new List<JSONObject>();

		public bool DebugShowCollision
		{
			get { return debugShowCollision; }
			set
			{
				if (value != debugShowCollision)
				{
					debugShowCollision = value;
					ToggleShowCollision(value);
				}
			}
		}

		private void ToggleShowCollision(bool show)
		{
			foreach (var pair in entityList)
			{
				pair.Value.ToggleShowCollision(show);
			}
		}

		#endregion

		#region IPersistable Methods

		// IPersistable Implementation
		void IPersistable.Load(JSONObject json)
		{
			Name = (string)json[PERSIST_KEY_KEY];

			// queue all the entities list to be loaded
			jsonEntityArray = (JSONArray)json[PERSIST_KEY_ENTITIES];
			jsonChunkArray = (JSONArray)json[PERSIST_KEY_CHUNKS];

			// The restored counter continues numbering, so ids handed out after a load do not
			// repeat earlier saved ids.
			nextServerEntityId = (long)json[PERSIST_KEY_NEXTID];
		}

		void IPersistable.Save(JSONObject json)
		{
			json[PERSIST_KEY_KEY] = Name;

			JSONArray jsonChunks = new JSONArray();
			foreach (KeyValuePair<int, Entity> entityPair in chunkList)
			{
				JSONObject iteratorJsonObj = new JSONObject();
				((IPersistable)entityPair.Value).Save(iteratorJsonObj);
				jsonChunks.Add(iteratorJsonObj);
			}
			json[PERSIST_KEY_CHUNKS] = jsonChunks;

			JSONArray jsonEntities = new JSONArray();
			foreach (KeyValuePair<int, Entity> entityPair in entityList)
			{
				//Ignore entities flagged as chunks.  Those are saved separately above.
				if (entityPair.Value.IsChunk) continue;

				//do not save entities that have no server instance
				if (entityPair.Value.ServerInstanceId <= 0)
				{
					Log.Warning("Entity {0} attempted to save with server ID 0", entityPair.Value.UID);
					continue;
				}

				EntityPlacementModule placementModule = entityPair.Value.GetModule<EntityPlacementModule>();
				// An entity still being placed that will be bought on placement is not saved yet.
				if (placementModule != null && placementModule.PlacementModeActive && placementModule.PurchaseOnPlace)
					continue;

				JSONObject iteratorJsonObj = new JSONObject();
				((IPersistable)entityPair.Value).Save(iteratorJsonObj);
				jsonEntities.Add(iteratorJsonObj);
			}
			json[PERSIST_KEY_ENTITIES] = jsonEntities;
			// Stored as a double because JSON numbers are doubles. Load casts it back to long.
			json[PERSIST_KEY_NEXTID] = (double)nextServerEntityId;
		}

		void IPersistable.Init()
		{
			// NOOP
		}

		#endregion

		#region IJsonSerializable Methods

		/// <summary>
		/// Reads the location's base data: "key" (name), "chunks", "entities" and "nextId" (used
		/// only where no saved player data was loaded through IPersistable.Load), "camera"
		/// {target, distance, fov}, "dailyChallenge" (entity JSON), "skirt" (prefab name) and
		/// "slipstream" (entities created when none with their uid exists yet).
		/// </summary>
		void IJsonSerializable.FromJson(JSONObject json)
		{
			if (json.ContainsKey(PERSIST_KEY_KEY))
			{
				Name = (string)json[PERSIST_KEY_KEY];
			}

			if (jsonChunkArray == null && jsonEntityArray == null && json.ContainsKey(PERSIST_KEY_NEXTID))
			{
				nextServerEntityId = (long)json[PERSIST_KEY_NEXTID];
			}
			if (jsonChunkArray == null)
			{
				jsonChunkArray = (JSONArray)json[PERSIST_KEY_CHUNKS];
			}
			if (jsonEntityArray == null)
			{
				jsonEntityArray = (JSONArray)json[PERSIST_KEY_ENTITIES];
			}

			cameraData = (JSONObject)json["camera"];
			dailyChallengeData = (JSONObject)json["dailyChallenge"];
			GroundSkirtPrefab = json.ContainsKey("skirt") ? (string)json["skirt"] : string.Empty;

			jsonSlipstreamList.Clear();
			JSONArray slipstream = (JSONArray)json["slipstream"];
			if (slipstream != null)
			{
				foreach (JSONValue value in slipstream)
				{
					jsonSlipstreamList.Add((JSONObject)value);
				}
			}

			HasBaseData = true;
		}

		/// <summary>
		/// The base data is only read; nothing writes a location file.
		/// </summary>
		JSONObject IJsonSerializable.ToJson()
		{
			return null;
		}

		#endregion

		#region IDebugGUI methods

		// IDebugGUI methods
		string IDebugGUI.DisplayName
		{
			get { return "Location"; }
		}

		void IDebugGUI.DrawGUI()
		{
			DebugGUI.Label(Name);
			DebugShowCollision = GUILayout.Toggle(DebugShowCollision, "Show Collision");

			if(terrainVisuals != null)
			{
				terrainVisuals.DrawGUI();
			}
			
			if(visibility != null)
			{
				visibility.DrawGUI();
			}
		}

		#endregion

		// mutators
		public virtual string Name { get; private set; }

		#region Accessors

		// convenience accessor for the camera position
		public Vector2 CameraTarget { get { return cameraData.GetVector2("target"); } }
		public float CameraDistance { get { return (float)cameraData.GetNumber("distance"); } }
		public float CameraFov { get { return (float)cameraData.GetNumber("fov"); } }

		// convenience accessor for the entity root to add it to other objects
		public	GameObject EntitiesGroup { get { return entitiesGob; } }
		public GameObject	ChunksGroup { get { return chunksGob; } }
		public Visibility.VisibilityManager Visibility { get { return visibility; } }

		public void OccupiedTileCount(out int occupiedCount, out int unoccupiedCount)
		{
			if(terrainVisuals == null)
			{
				occupiedCount = -1;
				unoccupiedCount = -1;
				return;
			}

			unoccupiedCount = 0;
			occupiedCount = 0;

			// Only unlocked chunks contribute tiles.
			for (int i = 0; i < chunkList.Count; ++i)
			{
				var chunk = chunkList.ElementAt(i).Value.GetModule<EntityChunkModule>();
				if (!chunk.Locked)
				{
					int o, unO;
					terrainVisuals.OccupiedTileCountForChunk(chunk.Owner.Tile, chunk.Owner.Item.Footprint, out o, out unO);
					occupiedCount += o;
					unoccupiedCount += unO;
				}
			}
		}

		public bool HasBaseData { get; private set; }

		public int EntityCount { get { return entityList.Count; } }

		#endregion

		/// <summary>
		/// Constructs a new location.
		/// </summary>
		public Location()
		{
			//set up dictionaries by item type
			entitiesByTypeList.Add(typeof(ChunkItem), new Dictionary<int, Entity>());
			entitiesByTypeList.Add(typeof(CharacterItem), new Dictionary<int, Entity>());
			entitiesByTypeList.Add(typeof(EntityItem), new Dictionary<int, Entity>());
			entitiesByTypeList.Add(typeof(SpawnableItem), new Dictionary<int, Entity>());

			// setup the base world hierarchy in the scene
			CreateSceneHierarchy();

			GameEvents events = Service.Get<GameEvents>();
			if (events != null)
			{
				// The subscription is a lambda.
				chunkUnlockedHandlerKey = events.AddEventHandler(GameEventType.CHUNK_UNLOCKED, (object[] args) => { this.ChunkUnlockedCallback(args); });
				events.FrameUpdate += gameEvents_FrameUpdate;
			}

			terrainVisuals = null;
			HasBaseData = false;
			visibility = new Visibility.VisibilityManager();
		}

		void gameEvents_FrameUpdate (float deltaTime)
		{
			// This processes at most one visibility change per frame during normal play.
			this.UpdateVisibility( /*force*/false, /*maxVisibilityChanges*/1 );
		}


		private void UpdateVisibility(bool force, int maxVisibilityChanges)
		{
			if(visibility == null)
			{
				return;
			}

			LocationCamera locCam = Service.Get<LocationCamera>();
			if(locCam == null)
			{
				return;
			}

			GameWorld gameWorld = Service.Get<GameWorld>();
			if (gameWorld == null)
			{
				return;
			}

			// if we are loading, let the separate loader handle visibility changes; otherwise we will screw up culling since we will enable everything near the camera
			if (!force && gameWorld.IsLoading)
			{
				return;
			}
			
			// Culling recalculates what is near the camera before the queued changes are applied.
			visibility.Cull( locCam.AimTarget, locCam.ViewBounds );
			visibility.UpdateObjects( maxVisibilityChanges );
		}
		
		/// <summary>
		/// Creates the scene hierarchy.
		/// </summary>
		private void CreateSceneHierarchy()
		{
			// find the main location object or make it
			worldGob = GameObject.Find("Location");
			if (worldGob == null)
			{
				worldGob = new GameObject("Location");
			}

			// look for the entities group
			Transform entityTrans = worldGob.transform.FindChild("Entities");
			if (entityTrans != null)
			{
				entitiesGob = entityTrans.gameObject;
			}
			else
			{
				// create new group as it was not defined in the scene
				entitiesGob = new GameObject("Entities");
				entitiesGob.transform.SetParent(worldGob.transform, false);
			}

			// look for the chunks group
			Transform chunkTrans = worldGob.transform.FindChild("Chunks");
			if (chunkTrans != null)
			{
				chunksGob = chunkTrans.gameObject;
			}
			else
			{
				// create new group as it was not defined in the scene
				chunksGob = new GameObject("Chunks");
				chunksGob.transform.SetParent(worldGob.transform, false);
			}

			// look for the tiles group
			Transform titleTrans = worldGob.transform.FindChild("Tiles");
			if (titleTrans != null)
			{
				tilesGob = titleTrans.gameObject;
			}
			else
			{
				//create new group as it was not defined in the scene
				tilesGob = new GameObject("Tiles");
				tilesGob.transform.SetParent(worldGob.transform, false);				
			}
		}
		
		#region System.IDisposable Methods

		// System.IDisposable Methods
		public void Dispose()
		{	
			GameEvents events = Service.Get<GameEvents>();
			if (events != null)
			{
				events.RemoveEventHandler(GameEventType.CHUNK_UNLOCKED, chunkUnlockedHandlerKey);
				events.FrameUpdate -= gameEvents_FrameUpdate;
			}
			GameObject.DestroyImmediate(worldGob);
		}

		#endregion

		#region Loading methods

		/// <summary>
		/// Updates the loading progress.
		/// </summary>
		/// <param name="stageCompletePct">How far into the current stage the progress is.</param>
		/// <param name="message">String to display.</param>
		private void UpdateLoadingProgress(float stageCompletePct, string message)
		{
			// Progress is spread evenly over loadingStages. Each loader increments loadingStage
			// before reporting, so with 3 stages, stage 1 at 50% reports 1/3 + 1/3 * 0.5 = 0.5.
			float stageStartPct = loadingStage/(float)loadingStages;
			float loadPct = stageStartPct + (1.0f/loadingStages * stageCompletePct);
	
			Service.Get<GameEvents>().FireEvent(GameEventType.LOADING_UPDATE, loadPct, message);
		}

		public void InitializeChunkTracking(int chunksToLoad)
		{
			chunksByTile = new EntityChunkModule[chunksToLoad];
		}

		public static bool IsJsonArrayValid(JSONArray jsonArray, out string errorMessage)
		{
			errorMessage = string.Empty;
			if(jsonArray == null)
			{
				errorMessage = "jsonChunkArray is null";
				return false;
			}
			foreach (JSONValue jsonValue in jsonArray)
			{
				if (jsonValue == null)
				{
					StringBuilder badArrayData = new StringBuilder("Found a null JSON entry within jsonArray.  jsonArray=");
					try
					{
						badArrayData.Append(jsonArray.ToString());
					}
					catch
					{
						badArrayData.Append("Unable to extract string from jsonArray");
					}
					errorMessage = badArrayData.ToString();
					return false;							
				}
			}
			return true;
		}

		/// <summary>
		/// Loads the chunks.
		/// </summary>
		public IEnumerator LoadChunks()
		{
			++loadingStage;
			string errorMessage;

			if (!IsJsonArrayValid(jsonChunkArray, out errorMessage))
			{
				errorMessage = "LoadChunks: " + errorMessage;
				Log.Error(errorMessage);
				ErrorScreen errorScreen = new ErrorScreen("su_str_error_generic_title", "su_str_error_generic_message", true, (uint)0, errorMessage);
				errorScreen.Load();
				// This waits forever, so the coroutine never continues past the error screen with
				// an invalid array.
				yield return new WaitWhile(() => true);
			}				

			int chunksToLoad = jsonChunkArray.Length;
			InitializeChunkTracking(chunksToLoad);

			foreach (JSONValue jsonChunkValue in jsonChunkArray)
			{
				// Each creation callback counts down, including the null-entity callback for
				// missing data. This keeps the wait loop below from stalling on a failed chunk.
				CreateEntityFromJson(jsonChunkValue.Obj, (Entity ent) => { chunksToLoad--; });
			}
			
			//wait to finish loading
			while (chunksToLoad > 0)
			{
				UpdateLoadingProgress(1 - ((float)chunksToLoad/(float)jsonChunkArray.Length), "Loading Chunks");
				yield return new WaitForEndOfFrame();
			}

			// Bounds and the chunk grid must exist before terrain visuals and the pathfinder are
			// built, because both take tileBoundsMin/Max.
			CalculateTileBounds();

			CreateTerrainVisuals();
			CreatePathFinder();
		}

		private void ChunkUnlockedCallback(object[] args)
		{
			if (args.Count() > 1)
			{
				int chunkInstanceId = (int)args[1];
				Entity chunk;
				if (chunkList.TryGetValue(chunkInstanceId, out chunk))
				{
					EntityChunkModule chunkModule = chunk.GetModule<EntityChunkModule>();
					foreach (KeyValuePair<int, Entity> entity in entityList)
					{
						if (entity.Value != null && chunkModule.Contains(entity.Value.Tile))
						{
							entity.Value.Unlock();

							//remove additional chest sticker
							if (entity.Value.IsChest)
							{
								EntityIndicatorModule indicatorModule = entity.Value.GetModule<EntityIndicatorModule>();
								if (indicatorModule != null)
								{
									indicatorModule.CreateTreasureChestIndicator(EntityIndicatorModule.IndicatorState.ChestLocked);
								}
							}
						}
					}
				}
			}
		}

		public List<EntityChunkModule> GetAvailableLockedChunks()
		{
			List<EntityChunkModule> modules = new List<EntityChunkModule>();

			//find all chunks and see if they are available to unlock
			foreach (var pair in chunkList)
			{
				EntityChunkModule chunk = pair.Value.GetModule<EntityChunkModule>();

				if (chunk.Item.IsLocked && chunk.Item.CanUnlockWithoutPaying)
				{
					modules.Add(chunk);
				}
			}

			return modules;
		}

		public List<EntityChunkModule> GetAvailableUnlockedChunks()
		{
			List<EntityChunkModule> modules = new List<EntityChunkModule>();

			//find all chunks that are already unlocked
			foreach (var pair in chunkList)
			{
				EntityChunkModule chunk = pair.Value.GetModule<EntityChunkModule>();

				if (!chunk.Item.IsLocked)
				{
					modules.Add(chunk);
				}
			}

			return modules;
		}

		/// <summary>
		/// Loads the entities.
		/// </summary>
		public IEnumerator LoadEntities()
		{
			++loadingStage;

			// notify terrain visuals that we began loading entities
			if(terrainVisuals != null)
			{
				terrainVisuals.LoadingBegin();
			}

			string errorMessage;

			if (!IsJsonArrayValid(jsonEntityArray, out errorMessage))
			{
				errorMessage = "LoadEntities: " + errorMessage;
				Log.Error(errorMessage);
				ErrorScreen errorScreen = new ErrorScreen("su_str_error_generic_title", "su_str_error_generic_message", true, (uint)0, errorMessage);
				errorScreen.Load();
				// This waits forever, so entity loading stops here behind the error screen.
				yield return new WaitWhile(() => true);
			}				

			// queue all the entities to be loaded
			int entitiesToLoad = jsonEntityArray.Length;
			int totalEntities  = entitiesToLoad;

			float startTime = Service.Get<GameEvents>().RealTimeSinceStartup;
			float now = startTime;

			foreach (JSONValue jsonEntityValue in jsonEntityArray)
			{
				JSONObject jsonData = jsonEntityValue.Obj;

				// if the json data doesnt have server id set (to last setup location)
				// fill it in with the next identifier
				if (jsonData.ContainsKey(PERSIST_KEY_KEY) && jsonData.GetNumber(PERSIST_KEY_KEY) == 0)
				{
					jsonData[PERSIST_KEY_KEY] = (double)GetServerEntityIdForNewEntity();
				}

				// The countdown also runs when creation reports null, so skipped or missing
				// entities still finish the load.
				CreateEntityFromJson(jsonData, (Entity ent) => { entitiesToLoad--; }, CreateEntityFlags.Pathing | CreateEntityFlags.InitCharacterPosition);

				//Allow frame to finish if run time is over 10 milliseconds
				now = Service.Get<GameEvents>().RealTimeSinceStartup;
				// Creation is time-sliced. After roughly 10 ms of work the routine yields a frame
				// and restarts the budget.
				if ((now - startTime) >= 0.010000001f)
				{
					startTime = now;
					yield return new WaitForEndOfFrame();
				}//if
			}

			if (jsonSlipstreamList.Count > 0)
			{
				foreach (JSONObject jsonEntity in jsonSlipstreamList)
				{
					// Slipstream entries are only created when no entity with that uid already
					// exists. They are added to both counters, so progress stays between 0 and 1.
					if (jsonEntity != null && GetEntities((string)jsonEntity["uid"]) == null)
					{
						// queue all the entities to be loaded
						totalEntities++;
						entitiesToLoad++;

						CreateEntityFromJson(jsonEntity, (Entity ent) => { entitiesToLoad--; }, CreateEntityFlags.Pathing | CreateEntityFlags.InitCharacterPosition);

						//Allow frame to finish if run time is over 10 milliseconds
						now = Service.Get<GameEvents>().RealTimeSinceStartup;
						if ((now - startTime) >= 0.010000001f)
						{
							startTime = now;
							yield return new WaitForEndOfFrame();
						}//if
					}

				}
			}

			//wait to finish loading
			while (entitiesToLoad > 0)
			{
				// totalEntities is never zero here, because the loop only runs while
				// entitiesToLoad is above zero.
				float progress = 1 - ((float)entitiesToLoad/(float)totalEntities);
				
				UpdateLoadingProgress(progress, "Loading Entities");
				yield return new WaitForEndOfFrame();
			}

			// notify terrain visuals that we finished loading entities
			if(terrainVisuals != null)
			{
				terrainVisuals.LoadingEnd();
			}
		}

		/// <summary>
		/// Loads the daily challenge
		/// </summary>
		/// <returns>Loader Routine</returns>
		public IEnumerator LoadDailyChallenge()
		{
			++loadingStage;

		    CreateEntityFromJson(dailyChallengeData, DailyChallengeEntityLoadedCallback, CreateEntityFlags.Pathing | CreateEntityFlags.InitCharacterPosition);

		    yield break;
		}

	    private void DailyChallengeEntityLoadedCallback(Entity ent)
	    {
			DailyChallengeEntity = ent;

			// find any clones of the returned entity and remove them.
			List<Entity> entitiesToRemove = new List<Entity>();

			if (ent != null)
			{
				// Other instances with the same uid are treated as clones and destroyed, leaving
				// only the daily challenge entity.
				HashSet<int> entities = GetEntities(ent.UID);
				//make sure entities list is valid before enumerating through it.

				if (entities != null)
				{
					foreach (int entInstId in entities)
					{
						Entity entity = GetEntity(entInstId);
						if (entity == null || entity == ent)
						{
							continue;
						}

						entitiesToRemove.Add(entity);
					}
				}
			}

			// destroy the entities
			for (int i = 0; i < entitiesToRemove.Count; i++)
			{
				entitiesToRemove[i].Destroy(false);
			}		
			
			//BI inspection
			BI BIService = Service.Get<BI>();
			if(BIService != null)
			{
				BIService.SendPageViewAction("daily_quest_treasure_chest", string.Empty);
			}
		}
		

		/// <summary>
		/// Loads the skirt.
		/// </summary>
		public IEnumerator LoadSkirt()
		{
			++loadingStage;

			bool done = false;
			Service.Get<AssetManager>().LoadAsset<GameObject>("Art/Prefab/Skirt/" + GroundSkirtPrefab, (AssetEntry entry, GameObject prefab) =>
			{
				if (prefab == null)
				{
					Log.Error("Unable to load skirt prefab {0}", GroundSkirtPrefab);
				}
				else
				{
					skirt = GameObject.Instantiate(prefab) as GameObject;
					skirt.name = prefab.name;
					skirt.transform.SetParent(worldGob.transform, false);

					skirt.transform.position = Vector3.zero;
				}

				done = true;
			});

			while (!done)
			{
				yield return new WaitForEndOfFrame();
			}
		}

		private void UnloadSkirt()
		{
			if (skirt != null)
			{
				skirt.transform.SetParent(null);
				UnityUtils.DestroyGameObject(skirt);
			}

			// The asset is unloaded even when instantiation failed, as long as a prefab name was
			// set.
			if (!string.IsNullOrEmpty(GroundSkirtPrefab))
			{
				Service.Get<AssetManager>().UnloadAsset("Art/Prefab/Skirt/" + GroundSkirtPrefab, true);
			}
		}

		/// <summary>
		///  Unloads certain assets as well as the current game objects and entities contained within the location.
		/// </summary>
		/// <returns>Loader Routine</returns>
		public IEnumerator Unload()
		{
			// Keep the placed chunks and entities for the next load of this location (ReleaseJsonData dropped the loaded lists).
			JSONObject placed = new JSONObject();
			((IPersistable)this).Save(placed);
			((IPersistable)this).Load(placed);
			UnloadSkirt();

			// give one frame to terminate scripts
			yield return new WaitForEndOfFrame();

			// clear our entity lists
			List<Entity> entities = new List<Entity>(entityList.Values);
			foreach (Entity entity in entities)
			{
				if (entity != null)
				{
					entity.Destroy(false);
				}
			}
			chunkList.Clear();
			entityList.Clear();
			entitiesByUid.Clear();
			entitiesByServerInstanceId.Clear();

			if(terrainVisuals != null)
			{
				terrainVisuals.ClearAll();
				terrainVisuals = null;
			}

			// free unused memory allocated to the world
			System.GC.Collect();
			Resources.UnloadUnusedAssets();
		}

		//ugly - when an event expires, locked characters are removed
		//when an event expires, SPET cannot rotate out characters from the unlocked group
		//so we move them to the locked group but do not actually unlock them
		//to prevent slot loss, we don't save the location after a successful rotate pending event expiration
		//and when the event expires, upon loading, we don't create the locked characters that were removed
		private bool IsUidLockedEventCharacterForExpiredEvent(string uid)
		{
			GameData gameData = Service.Get<GameData>();
			if (gameData == null)
			{
				return false;
			}

			CharacterItem ci;
			if (!gameData.TryGetItem<CharacterItem>(uid, out ci) || ci == null)
			{
				return false;
			}

			if (!ci.IsInactiveEventItem)
			{
				return false;
			}

			PlayerData playerData = Service.Get<PlayerData>();

			if (playerData == null)
			{
				return false;
			}

			if (playerData.GetScalar(uid) > 0)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		///  Function to create entity from JSON data
		/// </summary>
		/// <param name="jsonData"> Data of the entity </param>
		/// <param name="completeCallback"> Complete Callback - To be triggered after entity has been created</param>
		public void CreateEntityFromJson(JSONObject jsonData, System.Action<Entity> completeCallback = null, CreateEntityFlags flags = CreateEntityFlags.None)
		{
			if (jsonData == null)
			{
				Log.Error("CreateEntityFromJson was called and jsonData is null");
				if (completeCallback != null)
				{
					completeCallback(null);
				}
				return;
			}

			string dataUid = string.Empty;
			if (jsonData.ContainsKey("uid"))
			{
				dataUid = (string)jsonData["uid"];
			}

			// if the uid is for an event character whose event has expired, don't create it
			if (IsUidLockedEventCharacterForExpiredEvent(dataUid))
			{
				// The callback runs with null so counting loaders still progress.
				if (completeCallback != null)
				{
					completeCallback(null);
				}
				return;
			}

			// read the tile and rotation
			Vector2 tile = new Vector2(0, 0);
			if (jsonData.ContainsKey("tile"))
			{
				JSONArray jsonTile = (JSONArray)jsonData["tile"];
				if (jsonTile != null)
				{
					JsonUtils.JsonToTile(jsonTile, out tile);
				}
			}

			float rotationY = 0;
			if (jsonData.ContainsKey("rotation"))
			{
				rotationY = (float)jsonData["rotation"];
			}

			long serverInstanceId = 0;
			if (jsonData.ContainsKey(PERSIST_KEY_KEY))
			{
				serverInstanceId = (long)jsonData[PERSIST_KEY_KEY];
			}
			else
			{
				// assign a new id for the entity
				serverInstanceId = GetServerEntityIdForNewEntity();
			}
			// create the new entity
			CreateEntity(serverInstanceId, dataUid, tile, rotationY, jsonData, completeCallback, flags | CreateEntityFlags.Init);
		}

		/// <summary>
		/// Function to create marketplace entity
		/// </summary>
		/// <param name="dataUid"> Data uid of the entity</param>
		/// <param name="tile"> Tile position  of the entity</param>
		/// <param name="completeCallback"> Complete Callback - To be triggered after entity has been created</param>
		public void CreateEntityFromMarketplace(string dataUid, Vector2 tile, System.Action<Entity> completeCallback)
		{
			// Server id 0 marks a marketplace entity with no server instance yet.
			// AddEntityServerId ignores it.
			CreateEntity(0, dataUid, tile, 0, null, completeCallback, CreateEntityFlags.BuildingTrans | CreateEntityFlags.ForceVisible | CreateEntityFlags.FromMarket);
		}

		public void CreateEntity(long serverInstanceId, string dataUid, Vector2 tile, float rotationY, System.Action<Entity> completeCallback, CreateEntityFlags flags = CreateEntityFlags.None)
		{
			// This public overload always adds Init, Pathing and BuildingTrans to the caller's
			// flags.
			CreateEntity(serverInstanceId, dataUid, tile, rotationY, null, completeCallback, flags | CreateEntityFlags.Init | CreateEntityFlags.Pathing | CreateEntityFlags.BuildingTrans);
		}
		/// <summary>
		/// Creates the entity.
		/// </summary>
		/// <param name="dataUid">Data uid of the entity.</param>
		/// <param name="tile">Tile to create the entity on.</param>
		/// <param name="rotationY">Rotation about the Y axis.</param>
		/// <param name="complete_callback">Called when the object has completed loading.</param>
		private void CreateEntity(long serverInstanceId, string dataUid, Vector2 tile, float rotationY, JSONObject persistence, System.Action<Entity> completeCallback, CreateEntityFlags createFlags = CreateEntityFlags.Default)
		{
			// look up the data item on the uid
			GameData dataManager = Service.Get<GameData>();
			BaseItem baseItem = null;
			if (!dataManager.TryGetItem(dataUid, out baseItem) || baseItem == null)
			{
				Log.Error("Missing entity data: {0}", dataUid);
				// Missing item data still calls back with null so loaders do not hang.
				if (completeCallback != null)
				{
					completeCallback(null);
				}

				return;
			}

			Entity entity = null;
			try
			{
				EntityItem entityItem = baseItem as EntityItem;
				string prefabName = Utilities.GetEntityAssetName(entityItem);
				string buildingSound = null;
				string ambientSound = null;

				if (!string.IsNullOrEmpty( entityItem.BuildingSound))
				{
					buildingSound = Utilities.GetSoundEntityAssetName(entityItem);
				}

				if (!string.IsNullOrEmpty(entityItem.AmbientSound))
				{
					ambientSound = entityItem.AmbientSound;
				}

				// create a scenegraph object
				entity = new Entity(serverInstanceId, dataUid, prefabName, buildingSound, ambientSound, createFlags);
				entity.Position = GameWorld.GetWorldPosition(tile);
				entity.Rotation = Quaternion.Euler(0, rotationY, 0);

				//get the modules for the item
				entity.AddModules();

				this.SetEntityParent(entity);

				// perform a transition in if were allowed
				if(!entity.IsConstructState && createFlags.IsSetInt(CreateEntityFlags.BuildingTrans) && !createFlags.IsSetInt(CreateEntityFlags.ForTest) )
				{
					entity.StartTransitionIn(/*playSound*/ false);
				}

				IPersistable persistable = entity as IPersistable;
				if (persistence != null && persistable != null)
				{
					// Persisted state is applied before the state machine starts, so
					// initialization sees loaded values.
					persistable.Load(persistence);
					persistable.Init();
				}

				// initialize the state machine to get everything rolling
				if (createFlags.IsSetInt(CreateEntityFlags.Init) && entity.HasStateMachine && entity.StateMachine.CurrentState == EntityState.Uninitialized)
				{
					entity.StateMachine.InitStateMachine();
				}

				// if we are a pet load the location and set it
				if (entity.IsCharacter && createFlags.IsSetInt(CreateEntityFlags.InitCharacterPosition))
				{
					// we need to wait until the grid is built before trying to set the position because
					// because setting the position registers the character on the grid, which is necessary to pathfind
					// to home
					int removalKey = 0;
					// The handler captures removalKey to unregister itself, so it fires only once.
					// Character placement waits for LOCATION_LOADED because the grid must exist
					// first.
					removalKey = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOCATION_LOADED, 
						(object[] arg) => 
						{	
							Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOCATION_LOADED, removalKey);
							entity.InitCharacterPosition();

						});
				}

				// give the entity footprints if applicable
				if(entity.HasVisualFootprint)
				{
					if(createFlags.IsSetInt(CreateEntityFlags.Pathing) && !createFlags.IsSetInt(CreateEntityFlags.FromMarket))
					{	
						entity.ShowVisualFootprint();
					}
				}

				// set visible if not culling (especially for entities created at runtime via transitions, e.g. slipstream)
				entity.Visible = ForceVisibleOnCreate || createFlags.IsSetInt(CreateEntityFlags.ForceVisible);

				// add entity to world and visibility tracking
				AddEntity(entity, createFlags.IsSetInt(CreateEntityFlags.Pathing));

				// fire entity created event
				Service.Get<GameEvents>().FireEvent(GameEventType.ENTITY_CREATED, entity);

				// if the entity is already loaded or not visible now, make the loaded callback now; else set callback in entity to invoke later
				if(entity.SceneObject.IsLoaded || !entity.Visible)
				{
					if(completeCallback != null)
					{
						completeCallback(entity);
					}
				}
				else
				{
					// The entity invokes this callback later, when its scene object finishes
					// loading.
					entity.LoadCallback = completeCallback;
				}
			}
			finally
			{
			}
		}

		#endregion

		public void ForEachEntityInChunk(int chunkInstanceId, System.Action<Entity> functor)
		{
			if (functor == null)
			{
				return;
			}

			Entity chunk;
			if (!chunkList.TryGetValue(chunkInstanceId, out chunk))
			{
				return;
			}

			EntityChunkModule chunkModule = chunk.GetModule<EntityChunkModule>();
			foreach (KeyValuePair<int, Entity> entity in entityList)
			{
				if (entity.Value != chunk && chunkModule.Contains(entity.Value.Tile))
				{
					functor(entity.Value);
				}
			}
		}

		public bool IsChunkLocked(Vector2 tile)
		{
			EntityChunkModule chunk = FindChunkContaining(tile);
			// A tile with no chunk reports unlocked.
			return chunk == null ? false : chunk.Item.IsLocked;
		}

		public bool IsChunkLocked(string uid)
		{
			foreach (KeyValuePair<int, Entity> entity in chunkList)
			{
				EntityChunkModule chunk = entity.Value.GetModule<EntityChunkModule>();
				if (chunk.Entity.UID == uid)
				{
					return chunk.Item.IsLocked;
				}
			}
			// An unknown uid reports unlocked.
			return false;
		}

		public EntityChunkModule FindChunkContaining(Vector2 tile)
		{
			return GetChunk(tile);
		}

		public IEnumerable<EntityChunkModule> FindChunksContainingFootprint(Vector2 tile, Vector2 footprint)
		{
			EntityChunkModule chunk = FindChunkContaining(tile);
			if (chunk == null)
			{
				return new EntityChunkModule[] {};
			}

			// if we have a footprint and it spans multiple chunks, add the other chunk modules
			if (chunk.ContainsEntireFootprint(tile, footprint))
			{
				return new EntityChunkModule[] {chunk};
			}

			// find the chunks of the footprint for ensure exterior coverage
			EntityChunkModule chunk2 = FindChunkContaining(new Vector2(tile.x + footprint.x - 1, tile.y));
			EntityChunkModule chunk3 = FindChunkContaining(new Vector2(tile.x, tile.y + footprint.y - 1));
			EntityChunkModule chunk4 = FindChunkContaining(tile + footprint - new Vector2(1, 1));

			// append all the chunks and remove duplicates
			return (new List<EntityChunkModule>(4) { chunk, chunk2, chunk3, chunk4 }).Distinct();
		}

		public void AddEntityServerId(long serverInstanceId, int clientId)
		{
			// filter all 0 server ids, these are objects created from location and not the server
			if (serverInstanceId != 0 && !entitiesByServerInstanceId.ContainsKey(serverInstanceId))
			{
				entitiesByServerInstanceId.Add(serverInstanceId, clientId);
			}
		}

		// convert a tile coordinate to a chunk index
		private IntVector2 TileToChunkTile(Vector2 tile)
		{
			// Floor division maps tiles to a chunk grid anchored at chunkOrigin. With origin
			// (0,0), tile (17,3) gives chunk (1,0) and tile (-1,0) gives (-1,0).
			return new IntVector2(Mathf.FloorToInt((tile.x - chunkOrigin.x) / MAX_CHUNK_SIZE), Mathf.FloorToInt((tile.y - chunkOrigin.y) / MAX_CHUNK_SIZE));
		}

		// functions related to tracking chunks in the world
		public EntityChunkModule GetChunk(Vector2 tile)
		{
			IntVector2 chunkTile = TileToChunkTile(tile);
			// This is a row-major index into chunksByTile. Indexes outside the array return null,
			// which callers treat as "no chunk".
			var chunkIndex = chunkTile.y * numChunksPerRow + chunkTile.x;
			if(chunkIndex < 0 || chunkIndex >= chunksByTile.Length)
			{
				return null;
			}

			return chunksByTile[chunkIndex];
		}

		// set the chunk module based on a tile
		public void SetChunk(Vector2 tile, EntityChunkModule chunk)
		{
			IntVector2 chunkTile = TileToChunkTile(tile);
			// This uses the same row-major index as GetChunk. Writes outside the array are
			// silently dropped.
			var chunkIndex = chunkTile.y * numChunksPerRow + chunkTile.x;
			if(chunkIndex < 0 || chunkIndex >= chunksByTile.Length)
			{
				return;
			}

			chunksByTile[chunkIndex] = chunk;
		}


		#region Entity Container functions

		/// <summary>
		/// Adds an entity.
		/// </summary>
		/// <param name="entity">Entity to add.</param>
		public void AddEntity(Entity entity, bool addPathMesh)
		{
			entityList.Add(entity.InstanceId, entity);
			entitiesByUid.Add(entity.UID, entity.InstanceId);
			AddEntityServerId(entity.ServerInstanceId, entity.InstanceId);
			// entityList holds every entity. Other item types are also indexed in their own
			// dictionary. The item type must be one of the four registered in the constructor,
			// otherwise the indexer throws.
			if (entity.Item.GetType() != typeof(EntityItem))
			{
				entitiesByTypeList[entity.Item.GetType()].Add(entity.InstanceId, entity);
			}
			entity.VisibilityCulling = true;

			// find any static objects and set up their path mesh
			bool isStaticObject = entity.GetModule<EntityPlacementModule>() != null || entity.HasTag("@STATIC");
			if (isStaticObject)
			{
				bool isLocked = IsChunkLocked(entity.Tile);
				// Static objects on locked chunks get no path mesh.
				if (addPathMesh && !isLocked)
				{
					entity.AddPathMeshToWorld();
				}
			}
		}

		/// <summary>
		/// Removes the entity.
		/// </summary>
		/// <param name="instanceId">Instance id for the entity.</param>
		public void RemoveEntity(int instanceId, bool deletePathMesh = true)
		{
			Entity entity = GetEntity(instanceId);
			if (entity == null)
			{
				return;
			}

			// remove from visibility tracking
			if (entity.SceneObject != null)
			{
				this.visibility.RemoveObject(entity.SceneObject.VisibilityId);
			}

			if (deletePathMesh && entity.PathMeshAddedToWorld)
			{
				RemovePathMesh(entity.Tile, entity.Footprint);
			}

			// Removal must happen from every index: by server id, uid, the full list and the
			// per-type list. Otherwise lookups return stale ids.
			entitiesByServerInstanceId.Remove(entity.ServerInstanceId);
			entitiesByUid.Remove(entity.UID, entity.InstanceId);
			entityList.Remove(instanceId);
			if (entity.Item.GetType() == typeof(ChunkItem))
			{
				// The chunk's slot in the tile grid is cleared, so GetChunk returns null for its
				// tiles afterwards.
				SetChunk(entity.Tile, null);
			}

			Dictionary<int, Entity> typeList = null;
			entitiesByTypeList.TryGetValue(entity.Item.GetType(), out typeList);
			if (typeList != null)
			{
				typeList.Remove(instanceId);
			}
		}

		/// <summary>
		/// Replaces the old game object with a new game object. Should only be called from a Script engine thread.
		/// </summary>
		/// <param name="entity">Entity of the 3d World</param>
		/// <returns>void</returns>
		public void UpdateEntityGameObject(int oldInstanceId, Entity entity)
		{
			// remove the old
			entityList.Remove(oldInstanceId);

			// add the new
			entityList.Add(entity.InstanceId, entity);
			
			// update uid coupling
            entitiesByUid.Remove(entity.UID, oldInstanceId);
            entitiesByUid.Add(entity.UID, entity.InstanceId);
			// The indexer overwrites, so the server id follows the replacement instance.
			entitiesByServerInstanceId[entity.ServerInstanceId] = entity.InstanceId;

			// update type coupling
			if (entity.Item.GetType() != typeof(EntityItem))
			{
				var list = entitiesByTypeList[entity.Item.GetType()];
				
				list.Remove(oldInstanceId);
				list.Add(entity.InstanceId, entity);
			}
		}

		/// <summary>
		/// Set the parent for an entity object
		/// </summary>
		/// <param name="entity"> Entity to set parent the entity to</param>
		/// <returns>void</returns>
		public void SetEntityParent(Entity entity)
		{
			// chunk entities should be parented to chunk, everything else goes to entities
			if (entity.HasModule<EntityChunkModule>())
			{
                //entity.Transform.root, instead of entity.transform is because we need set parent by root.
                //entity.transform(pivot node) might be a sibling of a child transform in the hierarchy.
                //References http://docs.unity3d.com/ScriptReference/Transform-root.html
				entity.Transform.root.SetParent(chunksGob.transform, false);
			}
			else
			{
                entity.Transform.root.SetParent(entitiesGob.transform, false);
			}
		}

		/// <summary>
		/// Needed to support slipstream.
		/// Gets an entity in this location by its server instance id
		/// </summary>
		/// <param name="serverInstanceId"> Server instance id of the entity</param>
		/// <returns>Entity object</returns>
		public Entity GetEntityByServerInstanceId(long serverInstanceId)
		{
			int id;
			if (entitiesByServerInstanceId.TryGetValue(serverInstanceId, out id))
			{
				return GetEntity(id);
			}
			return null;
		}

		public Entity GetEntity(int instanceId)
		{
			Entity entity = null;
			entityList.TryGetValue(instanceId, out entity);
			return entity;
		}

		public Entity GetEntity<TItem>(int instanceId) where TItem : EntityItem
		{
			Dictionary<int, Entity> typeList =  null;
			entitiesByTypeList.TryGetValue(typeof(TItem), out typeList);
			if (typeList == null)
			{
				return null;
			}
			Entity entity = null;
			typeList.TryGetValue(instanceId, out entity);
			return entity;
		}

		public Entity GetFirstEntity(string uid)
		{
			HashSet<int> entities = GetEntities(uid);
			if (entities == null || entities.Count <= 0)
			{
				return null;
			}

			var enumerator = entities.GetEnumerator();
			// HashSet order is unspecified, so "first" means an arbitrary instance.
			enumerator.MoveNext();

			return GetEntity(enumerator.Current);
		}

		public Entity GetFirstUnlockedEntity(string uid)
		{
			HashSet<int> entities = GetEntities(uid);
			if (entities == null || entities.Count <= 0)
			{
				return null;
			}

			foreach(int instanceId in entities)
			{
				Entity entity = GetEntity(instanceId);
				if(entity == null)
				{
					continue;
				}

				if(entity.Unlocked)
				{
					return entity;
				}
			}

			return null;
		}

		public HashSet<int> GetEntities(string uid)
		{
			HashSet<int> entities = null;
			// This returns null, not an empty set, when the uid has no entities.
			entitiesByUid.TryGetValue(uid, out entities);
			return entities;
		}

		public IEnumerable<KeyValuePair<int, Entity> > GetEntities<TDataItem>()
		{
			Dictionary<int, Entity> list = null;
			this.entitiesByTypeList.TryGetValue( typeof( TDataItem ), out list );
			return list;
		}

		public int GetNumberOfEntities(string uid)
		{
			HashSet<int> entities = GetEntities(uid);
			if (entities != null)
			{
				return entities.Count;
			}
			return 0;
		}

		public EntityChunkModule GetChunk(int instanceId)
		{
			Entity chunk;
			if (chunkList.TryGetValue(instanceId, out chunk))
			{
				return chunk.GetModule<EntityChunkModule>();
			}
			return null;
		}

		public EntityChunkModule GetChunk(string uid)
		{
			foreach (KeyValuePair<int, Entity> entity in chunkList)
			{
				Entity chunk = entity.Value;
				if (chunk.UID == uid)
				{
					return chunk.GetModule<EntityChunkModule>();
				}
			}
			return null;
		}

		public int GetUnlockedChunkCount()
		{
			int count = 0;
			foreach (KeyValuePair<int, Entity> entity in chunkList)
			{
				Entity chunk = entity.Value;
				EntityChunkModule chunkModule = chunk.GetModule<EntityChunkModule>();
				if (chunkModule != null && !chunkModule.Locked)
				{
					++count;
				}
			}
			return count;
		}

		public void CloseAllContextMenus()
		{
			foreach (KeyValuePair<int, Entity> entity in entityList)
			{
				EntityContextMenuModule contextMenu = entity.Value.GetModule<EntityContextMenuModule>();
				if (contextMenu != null)
				{
					contextMenu.CloseContextMenu(false);
				}
			}
		}

		public int GetEntityCount(string itemKey)
		{
			HashSet<int> entityIds = GetEntities(itemKey);
			if (entityIds != null && entityIds.Count > 0)
			{
				return entityIds.Count;
			}

			return 0;
		}

		public Entity GetRandomEntity(List<string> entityTypeList, bool includeTreasureChests)
		{
			if (entityTypeList.Count == 0)
			{
				Log.Info("Location::GetRandomEntity - entityTypeList is empty");
				return null;
			}

			IEnumerable<KeyValuePair<int, Entity>> entities = GetEntities<EntityItem>();
			List<Entity> filteredEntityList = new List<Entity>();
			// An entity may belong to one or many entity groups
			// (e.g. harvest_node, friendly_creature, loot_bug, treasure_chest),
			// so filter on the entity type instead.
			foreach (var entity in entities)
			{
				Entity e = entity.Value;

				if (entityTypeList.Contains(e.Item.EntityType))
				{
					if (includeTreasureChests || !e.IsChest)
					{
						filteredEntityList.Add(e);
					}
				}
			}

			if (filteredEntityList.Count > 0)
			{
				// The integer Range excludes the upper bound, so the index always stays within the
				// list.
				int randomEntityIndex = UnityEngine.Random.Range(0, filteredEntityList.Count);
				return filteredEntityList[randomEntityIndex];
			}
			else
			{
				return null;
			}
		}

		public int EntityAmountInWorld(EntityItem item)
		{
			int amountInWorld = 0;

			if (string.IsNullOrEmpty(item.FinalStateUid))
			{
				HashSet<int> entities = GetEntities(item.Uid);
				if (entities != null)
				{
					return entities.Count;
				}
			}
			else
			{
				// With a final state, entities whose item or final state matches it are counted.
				// Built and in-progress forms are included.
				foreach (Entity entity in entityList.Values)
				{
					if (entity.Item.Uid == item.FinalStateUid || entity.Item.FinalStateUid == item.FinalStateUid)
					{
						amountInWorld++;
					}
				}
			}

			return amountInWorld;
		}
		#endregion

		// IWorldCollision methods
		public bool TileHasCollision(Vector2 tile)
		{
			return terrainVisuals != null ? terrainVisuals.IsTileOccupied(tile) : false;
		}

		public bool TileHasContentCollision(Vector2 tile, string contentGroupUid)
		{
			return terrainVisuals != null ? terrainVisuals.IsAdjacentToDifferentContent(tile, contentGroupUid) : false;
		}

		public string ContentGroupForTile(Vector2 tile, bool ignoreConstructTiles = false)
		{
			return terrainVisuals != null ? terrainVisuals.GetTileContent(tile, ignoreConstructTiles) : null;
		}

		public void AddVisualFootprint(int buildingId, Vector3 pos, Vector2 footprintSize, string contentGroupUid, bool isConstructState)
		{
			if(terrainVisuals != null)
			{
				terrainVisuals.AddFootprint(buildingId, pos, footprintSize, contentGroupUid);
				if(isConstructState)
				{
					SetConstructionFootprint(buildingId);
				}
			}
		}

		public void SetConstructionFootprint(int buildingId)
		{
			if(terrainVisuals != null)
			{
				terrainVisuals.SetConstructionFootprint(buildingId);
			}
		}

		public void RemoveVisualFootprint(int buildingId, bool deleteFootprintTiles)
		{
			if(terrainVisuals != null)
			{
				terrainVisuals.RemoveFootprint(buildingId, deleteFootprintTiles);
			}
		}

		public void CalculateTileBounds()
		{
			float x0 = float.MaxValue;
			float z0 = float.MaxValue;
			float x1 = float.MinValue;
			float z1 = float.MinValue;
			
			foreach(KeyValuePair<int, Entity> entityPair in chunkList)
			{
				Vector3 entityPosTopLeft = entityPair.Value.Position;
				Vector3 entityPosBottomRight = entityPair.Value.Position + entityPair.Value.FootprintV3;
				
				x0 = Mathf.Min(x0, entityPosTopLeft.x);
				z0 = Mathf.Min(z0, entityPosTopLeft.z);
				x1 = Mathf.Max(x1, entityPosBottomRight.x);
				z1 = Mathf.Max(z1, entityPosBottomRight.z);
			}
			
			// calculate the tile for the top left corner
			tileBoundsMin = GameWorld.GetTilePosition(new Vector3(x0, 0, z0));
			
			// calculate tile for the bottom right corner
			// Origin convention is top left corner of entity. Need to shift us by one tile to make it fit our bounds.
			tileBoundsMax = GameWorld.GetTilePosition(new Vector3(x1 - 10, 0, z1 - 10));

			// setup world bounds
			worldBounds.SetMinMax(new Vector3(x0, 0, z0), new Vector3(x1, 500, z1));

			// generate chunks for culling
			int worldSize = (int)Mathf.Max(worldBounds.extents.x, worldBounds.extents.z) * 2;
			// World units per tile appear to be 10, matching the 10-unit shift for tileBoundsMax.
			// For example, extents of 160 give worldSize 320, and 320 / 16 / 10 = 2 chunks per
			// row.
			numChunksPerRow = worldSize / MAX_CHUNK_SIZE / 10;

			//tile space chunks hold the chunk module located there
			chunkOrigin = (IntVector2)tileBoundsMin;
			foreach (KeyValuePair<int, Entity> entityPair in chunkList)
			{
				SetChunk(entityPair.Value.Tile, entityPair.Value.GetModule<EntityChunkModule>());
			}
		}
		
		public void CreateTerrainVisuals()
		{
			terrainVisuals = new TerrainVisuals(tileBoundsMin.x, tileBoundsMin.y, tileBoundsMax.x, tileBoundsMax.y, chunkList.Values, tilesGob.transform);	
		}
		
		public void CreatePathFinder()
		{
			pathFinder = new PathFind(tileBoundsMin.x, tileBoundsMin.y, tileBoundsMax.x, tileBoundsMax.y, this);	
		}
		
		public void DebugDrawPathMesh()
		{
			foreach(KeyValuePair<int, Entity> entityPair in chunkList) 
			{
				entityPair.Value.GetModule<EntityChunkModule>().DebugDrawPathMesh();
			}
		}
		
		public void DebugDrawTileContent()
		{
			if(terrainVisuals != null)
			{
				terrainVisuals.DebugDrawTileContent();			
			}
		}
		
		public void AddPathMesh(Vector2 tile, Vector2 footprint, byte[] pathMesh)
		{
			//find the chunks of the footprint
			IEnumerable<EntityChunkModule> chunkModules = FindChunksContainingFootprint(tile, footprint);
			foreach (var chunkModule in chunkModules) 
			{
				if (chunkModule == null)
				{
					continue;
				}

				// figure out where in the chunk buffer we need to put the pathmesh
				Vector2 relativeCoords = tile - chunkModule.Owner.Tile;

				// pass the buffer off to the chunk module to fill in the data
				chunkModule.AddPathMesh((int)relativeCoords.x, (int)relativeCoords.y, (int)footprint.x, (int)footprint.y, pathMesh);
			}
		}

		public void RemovePathMesh(Vector2 tile, Vector2 footprint)
		{
			//find the chunks of the footprint
			IEnumerable<EntityChunkModule> chunkModules = FindChunksContainingFootprint(tile, footprint);
			foreach (var chunkModule in chunkModules) 
			{
				if (chunkModule == null)
				{
					continue;
				}

				// figure out where in the chunk buffer we need to put the pathmesh
				Vector2 relativeCoords = tile - chunkModule.Owner.Tile;

				// pass the buffer off to the chunk module to fill in the data
				chunkModule.RemovePathMesh((int)relativeCoords.x, (int)relativeCoords.y, (int)footprint.x, (int)footprint.y);
			}
		}
		
		public byte GetPathMeshValue(int x, int y)
		{
			// is the tile outside our pathing grid bounds; then return blocked
			if(x < tileBoundsMin.x || x > tileBoundsMax.x ||
			   y < tileBoundsMin.y || y > tileBoundsMax.y)
				return 255;
				
			Vector2 tile = new Vector2(x, y);
			EntityChunkModule chunk = FindChunkContaining(tile);
			if (chunk == null)
			{
				return 255;
			}

			// get the pathmesh value at the specified coordinate
			Vector2 relativeCoords = tile - chunk.Owner.Tile;
			// Coordinates are converted to chunk-relative form before reading the chunk buffer.
			return chunk.GetPathMeshValue((int)relativeCoords.x, (int)relativeCoords.y);
		}

		public void ClearAllPathMeshes()
		{
			// clear individual chunk path meshes
			foreach(KeyValuePair<int, Entity> entityPair in chunkList) 
			{
				EntityChunkModule chunk = entityPair.Value.GetModule<EntityChunkModule>();
				chunk.ClearPathMesh(PathTypeManager.ChunkDefaultWeight);
			}
		}

		// other path finding methods
		public bool TestBoundary(Vector2 tile)
		{
			// Returns true when the tile lies outside the inclusive tile bounds.
			return tile.x > tileBoundsMax.x || tile.x < tileBoundsMin.x || tile.y > tileBoundsMax.y || tile.y < tileBoundsMin.y;
		}

		// this should be the main entrypoint for pathfinding code to check for collision against custom checks
		public bool TestCollision(Vector2 tile)
		{
			// tile.x and tile.y are always at whole numbers not at their center for the PathFow !!!

			if (TestBoundary(tile))
				return true;

			byte pathWeight = GetPathMeshValue((int)tile.x, (int)tile.y);

			// Both 255 and 0 count as impassable. Only weights 1 to 254 are walkable.
			if (pathWeight >= 255 || pathWeight < 1)
				return true;

			return false;
		}

		public float GetPathWeight(Vector2 tile)
		{
			return GetPathMeshValue((int)tile.x, (int)tile.y);
		}
		
		public bool GetPath(Vector2 start, Vector2 goal, float threshold, ref List<Vector2> result, System.Func<Vector2, float> getTilePathPenalty)
		{
			return pathFinder.GetPath(start, goal, threshold, ref result, getTilePathPenalty);
		}

		public long GetServerEntityIdForNewEntity()
		{
			// Post-increment: the caller gets the current value and the next caller gets one more.
			// Ids start at 1000 unless Load restores a saved value.
			return nextServerEntityId++;
		}

		public void CleanStaleEntities()
		{
			AdManager adManager = Service.Get<AdManager>();
			if (adManager == null)
			{
				// without an ad manager the video ad entities cannot be served, so hide them
				HashSet<int> entities = GetEntities("e_video_ad");
				if (entities != null && entities.Count > 0)
				{
					foreach (var entityId in entities)
					{
						Entity ent = GetEntity(entityId);
						if (ent != null)
						{
							ent.VisibilityCulling = false;
							ent.Visible = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Calls to this method are compiled away unless PRINCESS_PERF_PROFILING is defined.
		/// </summary>
		[System.Diagnostics.Conditional("PRINCESS_PERF_PROFILING")]
		public void UnlockAllChunks()
		{
			foreach (KeyValuePair<int, Entity> entity in chunkList)
			{
				EntityChunkModule chunk = entity.Value.GetModule<EntityChunkModule>();
			}
		}

		internal void RemoveChunkVisual(Vector2 position)
		{
			if (terrainVisuals == null)
			{
				return;
			}
			terrainVisuals.RemoveChunkVisual(position);
		}

		internal void AddChunkVisual(Vector2 position)
		{
			if (terrainVisuals == null)
			{
				return;
			}
			terrainVisuals.AddChunkVisual(position);
		}

		// find the root game object of a given hit object
		public GameObject GetEntityRoot(GameObject hit)
		{
			GameObject go = hit;
			// This walks up until the parent is one of the group roots, returning the entity's top
			// object. It returns the topmost object if neither group is reached.
			while (go != null && go.transform.parent != null && go.transform.parent != EntitiesGroup.transform && go.transform.parent != ChunksGroup.transform)
			{
				go = go.transform.parent.gameObject;
			}

			return go;
		}

		public void ReleaseJsonData()
		{
			// The arrays are only needed by the loaders. Calling this before LoadChunks or
			// LoadEntities leaves them with null input.
			jsonChunkArray = null;
			jsonEntityArray = null;
		}

		public Vector3 LimitPositionXZ(Vector3 pos)
		{
			float hitX = 0.0f;
			float hitZ = 0.0f;
			this.LimitPositionXZ(ref pos, out hitX, out hitZ);

			return pos;
		}

		public bool LimitPositionXZ(ref Vector3 pos, out float hitX, out float hitZ)
		{
			hitX = hitZ = 0.0f;
			bool hit = false;
			
			// Each axis is clamped independently. hitX and hitZ are 1 only for the axis that was
			// clamped.
			if(pos.x > this.worldBounds.max.x)
			{
				 pos.x = this.worldBounds.max.x;
				 hit = true;
				 hitX = 1.0f;
			}
			else if(pos.x < this.worldBounds.min.x)
			{ 
				 pos.x = this.worldBounds.min.x;
				 hit = true;
				 hitX = 1.0f;
			}
			
			if(pos.z > this.worldBounds.max.z)
			{
				 pos.z = this.worldBounds.max.z;
				 hit = true;
				 hitZ = 1.0f;
			}
			else if(pos.z < this.worldBounds.min.z)
			{ 
				 pos.z = this.worldBounds.min.z;
				 hit = true;
				 hitZ = 1.0f;
			}

			return hit;
		}
	}
}
