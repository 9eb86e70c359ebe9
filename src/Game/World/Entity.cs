/*
 * Represents one placed world object (a building, prop, chunk or character) by pairing its
 * game-data item, resolved from a UID, with a SceneObject that loads and shows its prefab. The
 * constructor resolves the item, derives the type flags, builds a lightweight dummy hierarchy and
 * requests the real prefab; AddModules then attaches the behaviour modules that fit those flags,
 * and most queries here delegate to those modules or to the Location, GameData and camera
 * services. Once the prefab finishes loading, SceneObjectLoaded re-applies state that the new
 * hierarchy lost: footprint centring, collider-size tracking, patch construction visuals,
 * task-busy and model visibility flags. State changes from the state machine pass through
 * OnStateChange, which swaps visual layers, drives the Animator and raises OnStateChangeEvent.
 * Persistence writes the tile, rotation, server key and module data, and Destroy tears the entity
 * down through Location, the modules and the SceneObject, once at most.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Princess.Game.Asset;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Cameras;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Game.World.EntityStates;
using Princess.Game.World.Module;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Plugin;
using Princess.Plugin.MetricsProxy;
using Princess.Plugin.MoPub;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.GUI;
using RSG;

namespace Princess.Game.World
{
    /// <summary>
    /// Acts as the module container for one world object; most behaviour lives in attached modules,
    /// so most getters return a neutral value (false, null or 0) when the relevant module is
    /// absent.
    /// </summary>
    public class Entity : ModuleContainer<Entity>, IContextMenuContainer, IDebugGUI, IPersistable
    {
        
        /// <summary>
        /// World units spanned by one tile edge; footprints in tiles are multiplied by this for
        /// world sizes and patch scaling, e.g. a 2x3 footprint spans 20 by 30 units.
        /// </summary>
        private const float ENTITY_UNITS_PER_TILE = 10f;
        /// <summary>
        /// Asset path of the construction shuttle prefab, loaded once into the static
        /// patchShuttlePrefab and then instantiated per entity under its ShuttleAttach child.
        /// </summary>
        private const string PATCH_ANIM_PREFAB = "Art/Prefab/Entity/ent_mip_cons_patch_shuttle";

        public delegate void SceneObjectLoadedHandler();
        public delegate void UserClickedHandler(Vector3 hitPoint);
        public delegate void VisibilityChangeHandler(bool visible);

        /// <summary>
        /// One weight byte per footprint tile in row-major order, taken from the item's pathing
        /// footprint or generated by CreatePathMesh; its length must equal footprint width times
        /// height before it is registered with the Location.
        /// </summary>
        private byte[] pathMesh;    // pathing mesh to use for this entity

        /// <summary>
        /// Shared by every entity; it stays null until the asynchronous load started in the
        /// constructor succeeds, and ScalePatch and StartShuttle skip the shuttle while it is null.
        /// </summary>
        private static GameObject patchShuttlePrefab;
        /// <summary>
        /// The shuttle instance for this entity while it is under construction; StartShuttle reuses
        /// it rather than instantiating a second one.
        /// </summary>
        private GameObject shuttleConstructionModel;

        #region variables

        #region private variables
        /// <summary>
        /// Remembers the last SetModelVisible request so SceneObjectLoaded can re-apply it to a
        /// freshly loaded prefab, whose AnimationRoot starts in its prefab default state.
        /// </summary>
        private bool modelRenderEnabled = true;

        private bool pathMeshAddedToWorld = false;

        public string ActiveCharacterUnlock;
        /// <summary>
        /// Removal callback returned by the indicator module when the indicator is hidden for a
        /// transition-in; non-null means a hide is in force, and invoking it lifts the hide.
        /// </summary>
        private System.Action transitionInIndicatorBlockRemovalCallback;
        #endregion


        #region Debug

        public bool allowIndicator = true;
        
        /// <summary>
        /// Scratch extents reused by GetBoundsScreenCoordinates; they start inverted (max at
        /// MinValue, min at MaxValue) so the first projected point sets both ends and an untouched
        /// set can be detected as empty.
        /// </summary>
        private float xMax = float.MinValue;
        private float xMin = float.MaxValue;
        private float yMax = float.MinValue;
        private float yMin = float.MaxValue;
        #endregion

        #region Character Unlocks
        private bool isCharacterLocked = false;
        // If this entity is "free" but is a character, this will prevent it from being selectable or animating
        public bool IsCharacterLocked
        {
            // The lock applies only to characters: for any other entity the getter reports false
            // and the setter ignores the value.
            get { return IsCharacter && isCharacterLocked; }
            set { if (IsCharacter) { isCharacterLocked = value; } }
        }
        
        #endregion

        private long rewardCharacterServerId;
        private Entity rewardCharacter;

        

        public bool IsClearable
        {
            get
            {
                // An entity counts as clearable only when its current sequence step has a cost
                // collection that exists and is empty; with no state machine it is never
                // clearable.
                var sm = GetModule<EntityStateMachineModule>();
                if (sm == null)
                {
                    return false;
                }
                var cost = sm.CurrentSequenceStep.Cost;
                return cost != null && cost.Count == 0;
            }
        }

        public bool IsBuilding
        {
            // Building status comes purely from the item's entity type string; decor, buildables
            // and landmarks qualify, so characters and chunks do not.
            get { return Item.EntityType == "et_decor" || Item.EntityType == "et_buildable" || Item.EntityType == "et_landmark"; }
        }

        public bool IsChest
        {
            get { return HasTag("@MYSTERY"); }
        }

        public string AssetName { get; private set; }

        public long RewardCharacterServerId
        {
            get { return rewardCharacterServerId; }
            set { rewardCharacterServerId = value; }
        }

        public Entity RewardCharacter
        {
            get
            {
                // Resolves the reward character lazily from the server id and caches it; with an
                // id of 0 nothing is looked up, and a failed lookup leaves the cache null so the
                // next read retries.
                if (rewardCharacter == null && RewardCharacterServerId != 0)
                {
                    rewardCharacter = Service.Get<Location>().GetEntityByServerInstanceId(RewardCharacterServerId);
                }
                return rewardCharacter;
            }
        }

        public bool RewardCharacterLocked
        {
            get { return RewardCharacter != null && RewardCharacter.IsCharacterLocked; }
        }

        public bool IsConstructState
        {
            get
            {
                // True when the item is its own construct-state item, i.e. this entity is the
                // construction patch rather than the finished building.
                return HasItem && Item.ConstructStateUid == Item.Uid;
            }
        }

        #region Properties

        public EntityItem Item { get; private set; }

        public int InstanceId
        {
            // Both this and SceneInstanceId return the scene object's instance id, which is the
            // key Location uses for entity lookup and removal.
            get { return SceneObject.InstanceId; }
        }

        public int SceneInstanceId
        {
            get { return SceneObject.InstanceId; }
        }

        public long ServerInstanceId { get; private set; }

        public void UpdateServerInstanceId(long serverInstanceId)
        {
            // A server id may be assigned only once, moving from 0 to a nonzero value; both a
            // reassignment and a zero value throw.
            if (ServerInstanceId != 0)
            {
                throw new InvalidOperationException("Tried to change an entity's server ID that already has a valid server ID. This is not allowed!");
            }

            if (serverInstanceId == 0)
            {
                throw new InvalidOperationException("Tried to change an entity's server ID to an invalid value!");
            }

            ServerInstanceId = serverInstanceId;

            // Registers the new server id against the scene instance id so the Location can map
            // server keys (such as reward character keys) back to this entity.
            Location location = Service.Get<Location>();
            if (location != null)
            {
                location.AddEntityServerId(ServerInstanceId, InstanceId);
            }
        }

        public bool Visible
        {
            get { return SceneObject.Visible; }
            set { SceneObject.Visible = value; }
        }

        public Vector3 Position
        {
            get { return SceneObject.Position; }
            set 
            {
                // Every position change is pushed to the Location's visibility tracker so culling
                // uses the new place.
                SceneObject.Position = value;
                UpdateVisibilityInfo();
            }
        }

        public bool VisibilityCulling
        {
            // Changing the culling flag also re-registers the object so the visibility system
            // picks up the new setting.
            set { SceneObject.VisibilityCullingEnabled = value; UpdateVisibilityInfo(); }
        }

        /// <summary>
        /// Adds or refreshes the scene object in the Location's visibility system; does nothing
        /// when there is no Location or no visibility tracker yet.
        /// </summary>
        public void UpdateVisibilityInfo()
        {
            var loc = Service.Get<Location>();
            if (loc != null)
            {
                var visibility = loc.Visibility;
                if (visibility != null)
                {
                    visibility.UpdateOrAddObject(SceneObject);
                }
            }
        }

        private CreateEntityFlags CreateFlags { get; set; }

        public SceneObject SceneObject { get; private set; }

        public UnityObject UnityObject
        {
            get { return SceneObject.ActiveObject; }
        }

        public Quaternion Rotation
        {
            get { return UnityObject.Rotation; }
            set { UnityObject.Rotation = value; }
        }

        public Transform Xform
        {
            get { return UnityObject.Xform; }
        }

        public Collider InputCollider
        {
            get { return UnityObject.InputCollider; }
        }

        public Animator Animator
        {
            get
            {
                // Reads the Animator from the instance object and returns null while no instance
                // exists, so the animation helpers below can guard on HasAnimator instead of
                // failing.
                if (SceneObject != null && SceneObject.InstanceObject != null)
                {
                    return SceneObject.InstanceObject.Animator;
                }
                return null;
            }
        }

        public Transform InfoAttach
        {
            get { return UnityObject.InfoAttach; }
        }

        public Vector2 Tile
        {
            // Converts the world position to tile coordinates through GameWorld; the Unlocked
            // check and the path mesh placement use this tile.
            get { return GameWorld.GetTilePosition(Position); }
        }

        public Vector2 Footprint
        {
            get
            {
                // Entities without an item fall back to a single tile.
                if (HasItem)
                {
                    return Item.Footprint;
                }
                return Vector2.one;
            }
        }

        public Vector3 FootprintV3
        {
            // Scales the tile footprint into world units on the ground plane, e.g. footprint (2,3)
            // gives (20, 0, 30).
            get { return ENTITY_UNITS_PER_TILE * new Vector3(Footprint.x, 0f, Footprint.y); }
        }

        public Vector3 FootprintCenter
        {
            // Half the world footprint, e.g. (10, 0, 15) for a 2x3 footprint; added to Position it
            // gives the footprint's centre point.
            get { return FootprintV3 * 0.5f; }
        }

        public Vector3 EntityCenterWorld
        {
            get { return Position + FootprintCenter; }
        }

        public bool PathMeshAddedToWorld
        {
            get { return pathMeshAddedToWorld; }
        }

        public bool Moveable
        {
            // Only entities with a placement module can move, and not while they are a
            // construction patch or have an active task.
            get { return HasModule<EntityPlacementModule>() && !IsConstructState && !Busy; }
        }

        public bool Busy
        {
            get
            {
                // Busy means a task instance is currently running on the task module; entities
                // without a task module are never busy.
                return HasModule<EntityTaskModule>() ? GetModule<EntityTaskModule>().ActiveTaskInstance != null : false;
            }
        }

        public float RotationY
        {
            get { return Xform.rotation.eulerAngles.y; }
            set
            {
                // Rebuilds the rotation from Euler angles so only the yaw changes and the x and z
                // angles are kept.
                Vector3 euler = Xform.rotation.eulerAngles;
                euler.y = value;
                Xform.rotation = Quaternion.Euler(euler);
            }
        }

        public bool HasItem
        {
            get { return Item != null; }
        }

        public bool IsDragging
        {
            get
            {
                var placeMod = GetModule<EntityPlacementModule>();
                return placeMod != null && placeMod.Dragging;
            }
        }

        // Animation Helpers

        public Transform ModelRoot
        {
            get { return UnityObject.Model; }
        }

        public Transform AnimationRoot
        {
            // Unlike ModelRoot, this returns null instead of failing when no unity object is
            // present; several callers rely on that null check.
            get { return UnityObject != null ? UnityObject.AnimationRoot : null; }
        }

        public Transform CharacterAttach
        {
            get { return UnityObject != null ? UnityObject.CharacterAttach : null; }
        }

        public string UID
        {
            // Yields an empty string when there is no item, so UID is always safe to use in names
            // and log messages.
            get { return HasItem ? Item.Uid : string.Empty; }
        }

        public bool HasStateMachine { get { return HasModule<EntityStateMachineModule>(); } }

        public EntityStateMachineModule StateMachine { get { return GetModule<EntityStateMachineModule>(); } }

        public bool HasSequence
        {
            get
            {
                var sm = GetModule<EntityStateMachineModule>();
                return sm != null && sm.HasSequence;
            }
        }

        public TaskItem.Instance CharacterActiveTask
        {
            get
            {
                var entityTask = GetModule<EntityTaskModule>();
                return (entityTask != null) ? entityTask.ActiveTaskInstance : null;
            }
        }

        public Entity TaskBuilding
        {
            get
            {
                var entityTask = GetModule<EntityTaskModule>();
                if (entityTask != null)
                {
                    var activeTask = entityTask.ActiveTaskInstance;
                    // Only interior tasks report their destination building; exterior tasks, or
                    // tasks with no destination, give null.
                    if (activeTask != null && !activeTask.Item.IsExterior)
                    {
                        var destEntity = activeTask.DestinationEntity;
                        if (destEntity != null)
                        {
                            return destEntity;
                        }
                    }
                }
                return null;
            }
        }

        public bool IsTaskComplete
        {
            get
            {
                var entityTask = GetModule<EntityTaskModule>();
                if (entityTask != null)
                {
                    var activeTask = entityTask.ActiveTaskInstance;
                    // A task counts as complete only while an active task exists and reports its
                    // complete state.
                    return activeTask != null ? activeTask.IsInCompleteState : false;
                }
                return false;
            }
        }

        public bool IsReadyToCollect
        {
            get
            {
                // Characters are ready to collect when their task finishes, other entities when
                // their state machine sits in the Collect state.
                if (HasModule<EntityCharacterModule>())
                {
                    return IsTaskComplete;
                }
                else if (StateMachine != null)
                {
                    return StateMachine.CurrentState == EntityState.Collect;
                }
                return false;
            }
        }

        public float TimeToCompleteCurrentAction
        {
            get
            {
                if (StateMachine != null)
                {
                    // Outside the Action state no time remains, so UpdatePatchAnimation treats the
                    // whole action time as elapsed.
                    if (StateMachine.CurrentState != EntityState.Action)
                    {
                        return 0f;
                    }

                    return StateMachine.TimeToCompleteCurrentAction;
                }
                return 0f;
            }
        }

        // Chunk / Locking
        public bool Unlocked
        {
            get
            {
                // A chunk decides its own lock state through its chunk module; the tile-based
                // check below applies only to non-chunk entities.
                var chunkModule = GetModule<EntityChunkModule>();
                if (chunkModule != null)
                {
                    return !chunkModule.Locked;
                }

                // Check whether the entity is "locked" based on whether the location says it's locked, and then whether the character is visiting the location
                var location = Service.Get<Location>();
                // Any non-chunk entity standing on a locked chunk tile is locked, whatever its
                // character module says.
                if (location.IsChunkLocked(Tile))
                {
                    return false;
                }

                var character = GetModule<EntityCharacterModule>();
                if (character != null)
                {
                    return character.Unlocked;
                }

                return true;
            }
        }

        public bool CanUnlock
        {
            get
            {
                // Chunks and characters defer to their modules; any other entity reports that it
                // can unlock.
                var chunkModule = GetModule<EntityChunkModule>();
                if (chunkModule != null)
                {
                    return chunkModule.CanUnlock;
                }

                var character = GetModule<EntityCharacterModule>();
                if (character != null)
                {
                    return character.CanUnlock;
                }

                // Just in case trying to unlock some other kind of item
                return true;
            }
        }

        // Type Checks

        public bool IsChunk { get; private set; }

        /// <summary>
        /// IsChunk, IsCharacter and IsSpawnable are fixed in the constructor from the concrete item
        /// type and drive which modules AddModules attaches.
        /// </summary>
        public bool IsCharacter { get; private set; }

        public bool IsSpawnable { get; private set; }

        public float EntityPickupAmount { get; private set; }

        #endregion

        #endregion

        #region private variables

        private bool HasAnimator
        {
            get { return Animator != null; }
        }

        /// <summary>
        /// One-shot callback run with this entity after the scene object loads, then cleared so it
        /// fires once per assignment.
        /// </summary>
        public Action<Entity> LoadCallback;

        #endregion

        #region construction
        /// <summary>
        /// Construction order matters: the item must resolve before the type flags and UID are
        /// read, and the dummy object exists before the real prefab request so the entity has a
        /// usable hierarchy while loading.
        /// </summary>
        public Entity(long serverInstanceId, string uid, string assetName = null, string soundAssetName = null, string ambSoundEventName = null, CreateEntityFlags createFlags = CreateEntityFlags.None)
        {
            CreateFlags = createFlags;

            // Throws for an empty UID or one that does not resolve to an EntityItem, so no entity
            // is created without an item.
            SetDataUID(uid);

            IsChunk = Item is ChunkItem;
            IsCharacter = Item is CharacterItem;
            IsSpawnable = Item is SpawnableItem;
            ActiveTasks = new Dictionary<string, TaskItem.Instance>();


            AssetName = assetName;
            
            SceneObject = new SceneObject(UID);
            SceneObject.Owner = this;
            // Characters keep their indicator updating even when the visibility system would not
            // otherwise refresh it.
            SceneObject.AlwaysUpdateIndicator = IsCharacter;

            CreateDummySceneObject();

            if (!string.IsNullOrEmpty(soundAssetName))
            {
                SceneObject.SetSoundPrefab(soundAssetName);
            }
            
            if (!string.IsNullOrEmpty(ambSoundEventName))
            {
                SceneObject.SetSoundEvent(ambSoundEventName);
            }

            // The second argument is false here, unlike SwapPrefab and ToggleAlternateArt, which
            // pass true when replacing an existing prefab.
            SceneObject.SetPrefab(assetName, false);

            // Set directly rather than through UpdateServerInstanceId, so construction skips the
            // once-only check and the Location registration.
            ServerInstanceId = serverInstanceId;

            // Input starts disabled; it is re-enabled by VisibilityChanged once the entity is
            // shown on an unlocked tile, or by Unlock.
            SetUserInputEnabled(false);

            IsCharacterLocked = false;

            // Load the patch shuttle prefab if it isn't already loaded
            if (patchShuttlePrefab == null)
            {
                // The load callback writes the static field, so every entity constructed
                // afterwards sees the loaded prefab; a failed load only logs a warning and leaves
                // the shuttle unused.
                Service.Get<AssetManager>().LoadAsset<GameObject>(PATCH_ANIM_PREFAB, delegate(AssetEntry assetEntry, GameObject prefabGob)
                    {
                        if (prefabGob != null)
                        {
                            patchShuttlePrefab = prefabGob;
                        }
                        else
                        {
                            Log.Warning("Missing PATCH_ANIM_PREFAB {0}", PATCH_ANIM_PREFAB);
                        }
                    });
            }
        }

        void IPersistable.Load(Boomlagoon.JSON.JSONObject json)
        {
            // Module data is restored first, then the optional reward character key; saves without
            // the key leave the server id at 0.
            LoadModulesFromPersistence(json);
            if (json.ContainsKey("rewardCharacterKey"))
            {
                RewardCharacterServerId = (long)json["rewardCharacterKey"];
            }
        }

        void IPersistable.Save(Boomlagoon.JSON.JSONObject json)
        {
            var placePos = Tile;
            var placeMode = GetModule<EntityPlacementModule>();
            // While the entity is being dragged in placement mode for something already owned, the
            // tile it started from is saved instead of the drag position, so an interrupted move
            // restores the old spot.
            if (placeMode != null && placeMode.PlacementModeActive && !placeMode.PurchaseOnPlace)
            {
                placePos = placeMode.StartTile;
            }
            json["uid"] = UID;
            json["tile"] = placePos;
            json["rotation"] = Rotation.eulerAngles.y;

            SaveModulesToPersistence(json);
            // The server id is saved under "key" and the reward character's id under
            // "rewardCharacterKey", which Load reads back.
            json["key"] = ServerInstanceId;
            json["rewardCharacterKey"] = RewardCharacterServerId;
        }

        void IPersistable.Init()
        {
            // Runs after loading so modules can finish setting up from the persisted data.
            InitModulesFromPersistence();
        }

        string IDebugGUI.DisplayName
        {
            get { return "Entity: " + UID; }
        }

        #endregion

        #region Events

        public event System.EventHandler<OnEntityStateChangeEventArgs> OnStateChangeEvent;

        public event SceneObjectLoadedHandler OnSceneObjectLoaded;

        public event VisibilityChangeHandler OnVisibilityChanged;

        private OnEntityStateChangeEventArgs pendingState = null;

        public event UserClickedHandler UserClickedEvent;
        #endregion
        public void PlayBounce()
        {
            // Bounce needs a loaded active object; characters never bounce.
            if (this.SceneObject == null
                || this.SceneObject.ActiveObject == null)
            {
                return;
            }
            if (this.IsCharacter)
            {
                return;
            }
            SetAnimationTrigger("Bounce");
        }

        public void ToggleShowCollision(bool show)
        {
            // Chunks are skipped entirely, so no debug shapes are added or removed for them.
            if (IsChunk)
            {
                return;
            }

            var root = UnityObject.Root;
            var allTransforms = root.GetComponentsInChildren<Transform>();
            foreach (var trans in allTransforms)
            {
                if (show)
                {
                    // A Unity sphere primitive has a diameter of 1, so scaling it by twice the
                    // radius matches the collider, e.g. radius 0.5 gives scale 1.
                    var sphereCollider = trans.GetComponent<SphereCollider>();
                    if (sphereCollider != null && sphereCollider.enabled)
                    {
                        GameObject debugRep = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        // The primitive's own collider is removed so the debug shape does not take
                        // part in physics or input raycasts.
                        UnityEngine.Object.Destroy(debugRep.GetComponent<SphereCollider>());
                        debugRep.name = "debugCollision";
                        debugRep.transform.parent = trans;
                        debugRep.transform.localScale = 2f * new Vector3(sphereCollider.radius, sphereCollider.radius, sphereCollider.radius);
                        debugRep.transform.localPosition = sphereCollider.center;
                    }
                    var boxCollider = trans.GetComponent<BoxCollider>();
                    if (boxCollider != null && boxCollider.enabled)
                    {
                        // A cube primitive is one unit per side, so the box collider size can be
                        // used directly as its local scale.
                        GameObject debugRep = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        UnityEngine.Object.Destroy(debugRep.GetComponent<BoxCollider>());
                        debugRep.name = "debugCollision";
                        debugRep.transform.parent = trans;
                        debugRep.transform.localRotation = Quaternion.identity;
                        debugRep.transform.localScale = boxCollider.size;
                        debugRep.transform.localPosition = boxCollider.center;
                    }
                }
                else
                {
                    // Hiding removes any child carrying the debug name, which is how shapes
                    // created by the show branch are found again.
                    if (trans.name == "debugCollision")
                    {
                        UnityEngine.Object.Destroy(trans.gameObject);
                    }
                }
            }
        }
        public void VisibilityChanged(bool visible)
        {
            // Listeners run first; deferred wave and spawn animations subscribe here and remove
            // themselves once they see visible as true.
            if (this.OnVisibilityChanged != null)
            {
                this.OnVisibilityChanged(visible);
            }

            if (visible)
            {
                var player = Service.Get<GamePlayer>();
                bool locked = Service.Get<Location>().IsChunkLocked(this.Tile);
                // Chunks always take input, and so does the entity currently being edited, even on
                // a locked tile; other entities take input only on unlocked tiles.
                bool allowUserInput = (HasModule<EntityChunkModule>() || (player.IsEditMode && player.EditTarget == this) || !locked);
                SetUserInputEnabled(allowUserInput);
                // The second argument asks for no transition, but UpdateLockedState only toggles
                // the locked-effect child and ignores it.
                UpdateLockedState(locked, false);

                if (Service.Get<Location>() != null && Service.Get<Location>().DebugShowCollision)
                {
                    ToggleShowCollision(true);
                }
            }
            
            // During a synced exterior task animation the character copies its destination
            // building's visibility, so both appear and disappear together.
            if (CharacterActiveTask != null && CharacterActiveTask.DestinationEntity != null && CharacterActiveTask.IsInSyncedAnimationState && CharacterActiveTask.IsExteriorTask)
            {
                if (Visible != CharacterActiveTask.DestinationEntity.Visible)
                {
                    Visible = CharacterActiveTask.DestinationEntity.Visible;
                }
            }
        }


        // Create a dummy SceneObject to use for characters that need to wander around without the overhead of actual models and animators
        private void CreateDummySceneObject()
        {
            // Builds a minimal hierarchy: root, then Xform carrying a small sphere collider, with
            // InfoAttach, CharacterAttach and AnimationRoot/Model under it; GetColliderCenter and
            // the animation properties look up the same names.
            GameObject dummyGob = new GameObject(UID);

            Transform xform = new GameObject("Xform").transform;
            xform.SetParent(dummyGob.transform, false);

            SphereCollider collider = xform.gameObject.AddComponent<SphereCollider>();
            float radius = 0.1f;
            collider.radius = radius;

            Transform infoAttach = new GameObject("InfoAttach").transform;
            infoAttach.SetParent(xform, false);

            Transform charAttach = new GameObject("CharacterAttach").transform;
            charAttach.SetParent(xform, false);

            Transform animRoot = new GameObject("AnimationRoot").transform;
            animRoot.SetParent(xform, false);

            Transform model = new GameObject("Model").transform;
            model.SetParent(animRoot, false);

            Animator animator = model.gameObject.AddComponent<Animator>();
            // The Animator gets an empty controller, so triggers and state changes sent to the
            // dummy have no visible effect.
            animator.runtimeAnimatorController = new RuntimeAnimatorController();

            // The dummy is registered with the scene object under the UID with a ".dummy" suffix.
            this.SceneObject.SetDummy(dummyGob, string.Format("{0}.dummy", UID));
            
            // Crowds uses a bad algorithm to calculate radius
            // since we will save radius here, which is supposed to be 0.1
            // we need to remove LodSubMeshGenerator
            // in case CrowdsUtils.SetRVOPosition is called
            LodSubMeshGenerator lodGenerator = dummyGob.GetComponent<LodSubMeshGenerator>();
            if (lodGenerator != null)
                UnityEngine.Object.DestroyImmediate(lodGenerator);

        }

        public void CameraTrackThisEntity()
        {
            // Setting FollowTarget makes the location camera follow this entity until
            // ClearCameraTrack sets it back to null.
            LocationCamera locCam = Service.Get<LocationCamera>();
            locCam.FollowTarget = this;
        }

        public void ClearCameraTrack()
        {
            var locCam = Service.Get<LocationCamera>();
            locCam.FollowTarget = null;
        }

        /// <summary>
        /// Gives the collider centre relative to the given transform: the Xform child's local
        /// position plus the centre of its sphere or box collider, with sphere checked first;
        /// without an Xform child it returns zero.
        /// </summary>
        public static Vector3 GetColliderCenter(Transform trans)
        {
            var xform = trans.FindChild("Xform");
            if (xform == null)
            {
                return Vector3.zero;
            }
            var sphereCollider = xform.GetComponent<SphereCollider>();
            if (sphereCollider != null)
            {
                return xform.localPosition + sphereCollider.center;
            }
            var boxCollider = xform.GetComponent<BoxCollider>();
            if (boxCollider != null)
            {
                return xform.localPosition + boxCollider.center;
            }
            return xform.localPosition;
        }

        /// <summary>
        /// Remembers each collider's size from the first time it is seen, so repeated scaling
        /// always starts from the original size instead of compounding.
        /// </summary>
        private class ColliderSizeMap<T>
        {
            private Dictionary<Collider, T> scaleMap = new Dictionary<Collider, T>();

            public T GetOriginalSize(Collider collider,  T currentSize)
            {
                T originalScale;
                // On the first lookup the current size is stored and returned; later lookups
                // ignore currentSize and return the stored one.
                if (!scaleMap.TryGetValue(collider, out originalScale))
                {
                    originalScale = currentSize;
                    scaleMap.Add(collider, currentSize);
                }
                return originalScale;
            }
        }

        private ColliderSizeMap<float> colliderSizeFloatMap = null;
        private ColliderSizeMap<Vector3> colliderSizeVector3Map = null;

        /// <summary>
        /// Cleared whenever a prefab loads, because the new hierarchy brings new collider objects
        /// and the old entries would refer to colliders that are gone.
        /// </summary>
        public void ResetColliderSizeMaps()
        {
            colliderSizeFloatMap = null;
            colliderSizeVector3Map = null;
        }

        /// <summary>
        /// Sets each sphere radius and box size to original times the first factor plus the second,
        /// e.g. radius 0.5 with (2, 1) becomes 2.0 and stays 2.0 on a repeated call; passing (1, 0)
        /// restores the originals.
        /// </summary>
        public void SetAllCollidersScaleFactors(float multiplySizeByFirst, float addToSizeSecond)
        {
            if (IsChunk || UnityObject == null || UnityObject.Root == null) // Chunks shouldn't need to change sizes
                return;
            var allTransforms = UnityObject.Root.GetComponentsInChildren<Transform>();
            foreach (var trans in allTransforms)
            {
                var sphereCollider = trans.GetComponent<SphereCollider>();
                if (sphereCollider != null)
                {
                    if (colliderSizeFloatMap == null)
                    {
                        colliderSizeFloatMap = new ColliderSizeMap<float>();
                    }
                    float originalSize = colliderSizeFloatMap.GetOriginalSize(sphereCollider, sphereCollider.radius);
                    sphereCollider.radius = (originalSize * multiplySizeByFirst) + addToSizeSecond;
                }
                var boxCollider = trans.GetComponent<BoxCollider>();
                if (boxCollider != null)
                {
                    if (colliderSizeVector3Map == null)
                    {
                        colliderSizeVector3Map = new ColliderSizeMap<Vector3>();
                    }
                    Vector3 originalSize = colliderSizeVector3Map.GetOriginalSize(boxCollider, boxCollider.size);
                    // Box sizes add the same amount on all three axes.
                    boxCollider.size = (originalSize * multiplySizeByFirst) + new Vector3(addToSizeSecond, addToSizeSecond, addToSizeSecond);
                }
            }
        }

        /// <summary>
        /// Screen-space centre and size of the box around the corners of the entity's renderer
        /// bounds (zero when nothing is rendered or there is no camera).
        /// </summary>
        public void GetBoundsScreenCoordinates(out Vector2 position, out Vector2 size)
        {
            // Resetting the shared extents each call keeps results from one call out of the next.
            xMax = yMax = float.MinValue;
            xMin = yMin = float.MaxValue;
            if (UnityObject != null && UnityObject.Root != null)
            {
                foreach (Renderer renderer in UnityObject.Root.GetComponentsInChildren<Renderer>())
                {
                    Vector3 min = renderer.bounds.min, max = renderer.bounds.max;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // Bits 0, 1 and 2 of the corner index choose max over min for x, y and z,
                        // so indices 0 to 7 cover all eight box corners; e.g. corner 5 is (max.x,
                        // min.y, max.z).
                        BoundsToScreenCoordinateConversionHelper(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z));
                    }
                }
            }
            // Extents still inverted mean no corner was projected (no renderers, no unity object
            // or no camera), so zero position and size are returned.
            if (xMax < xMin || yMax < yMin)
            {
                position = size = Vector2.zero;
                return;
            }
            // Position is the box centre on screen, size its width and height; e.g. x from 100 to
            // 300 and y from 50 to 150 give centre (200, 100) and size (200, 100).
            position = new Vector2((xMin + xMax) * 0.5f, (yMin + yMax) * 0.5f);
            size = new Vector2(xMax - xMin, yMax - yMin);
        }

        private void BoundsToScreenCoordinateConversionHelper(Vector3 worldPoint)
        {
            var camera = Service.Get<LocationCamera>();
            if (camera == null)
                return;

            // Widens the running extents by this corner's screen point; with no camera the point
            // is skipped and the extents stay inverted.
            var screenPoint = camera.WorldToScreenPoint(worldPoint);
            if (screenPoint.x > xMax)
                xMax = screenPoint.x;
            if (screenPoint.x < xMin)
                xMin = screenPoint.x;
            if (screenPoint.y > yMax)
                yMax = screenPoint.y;
            if (screenPoint.y < yMin)
                yMin = screenPoint.y;
        }


        // Visual State

        public void SetModelVisible(bool visible)
        {
            // The flag is stored so the same visibility is re-applied after the next prefab load.
            modelRenderEnabled = visible;
            InternalEnableModelRendering(visible);
        }

        private void InternalEnableModelRendering(bool visible)
        {
            if (AnimationRoot != null)
            {
                // Hides or shows by deactivating AnimationRoot, which carries the model and its
                // state layers; the root and its colliders stay active.
                AnimationRoot.gameObject.SetActive(visible);
            }
        }

        public bool IsModelVisible
        {
            // Checks activeSelf, so this reflects only the AnimationRoot's own flag and the load
            // state, not whether a parent is active.
            get { return AnimationRoot != null && AnimationRoot.gameObject.activeSelf && SceneObject.IsLoaded; }
        }

        public void UpdateIndicatorVisibility(bool visible, Vector3 worldPosition, Vector3 screenPosition)
        {
            var indicator = GetModule<EntityIndicatorModule>();
            if (indicator == null)
            {
                return;
            }
            // Entities without an indicator module ignore indicator visibility updates.
            indicator.UpdateIndicatorVisibility(visible, worldPosition, screenPosition);
        }

        private void AttachAmbientSound()
        {
            var ambientSound = Item.AmbientSound;

            var sm = GetModule<EntityStateMachineModule>();
            if (sm == null)
            {
                Log.Warning("UNABLE TO GET ENTITY STATE MACHINE MODULE FROM ENTITY ------>AttachAmbientSound");
                return;
            }
            // Ambient sound starts only when the item names one, the transform exists, and the
            // state machine has left the Uninitialized state.
            if (!string.IsNullOrEmpty(ambientSound) && Xform != null && Xform.gameObject != null && sm.CurrentState != EntityState.Uninitialized)
            {
                Service.Get<AudioManager>().PlayAmbientSound(ambientSound, Xform.gameObject);
            }
        }

        // Create base modules here for an entity
        public void AddModules()
        {
            // Every entity gets a state machine, a context menu, teleport and placement effects
            // and an indicator; the remaining modules depend on the type flags and tags.
            AddModule<EntityStateMachineModule>();

            if (!IsCharacter && !HasTag("@NOFOOTPRINT"))
                AddModule<EntityFootprintModule>();

            if (!IsChunk && !HasTag("@STATIC"))
                AddModule<EntityPlacementModule>();
            
            AddModule<EntityContextMenuModule>();
            AddModule<EntityTeleportEffectModule>();
            AddModule<EntityPlacementEffectsModule>();

            if (IsCharacter)
            {
                // Characters lose the placement modules added just above and get character,
                // animation, pathing and task modules instead.
                RemoveModule<EntityPlacementModule>();
                RemoveModule<EntityPlacementEffectsModule>();

                AddModule<EntityCharacterModule>();
                AddModule<EntityCharacterAnimationModule>();
                AddModule<EntityPathingModule>();
                AddModule<EntityTaskModule>();
            }
            else if (IsChunk)
            {
                AddModule<EntityChunkModule>();

                // chunks don't have movement
                if (HasModule<EntityPlacementModule>())
                {
                    RemoveModule<EntityPlacementModule>();
                }
            }
            else // Building or Prop is the default
            {
                AddModule<EntityBuildingModule>();
                // Spawnable buildings keep neither footprint nor placement module, so they block
                // no tiles and cannot be moved.
                if (IsSpawnable)
                {
                    AddModule<EntitySpawnableModule>();
                    if (HasModule<EntityFootprintModule>())
                    {
                        RemoveModule<EntityFootprintModule>();
                    }
                    if (HasModule<EntityPlacementModule>())
                    {
                        RemoveModule<EntityPlacementModule>();
                    }
                }
            }

            AddModule<EntityIndicatorModule>();

            if (HasTag("@HIDE_WHEN_PLAYER_SCALAR_ZERO"))
            {
                AddModule<HideEntityOnScalarModule>();
            }

            // Chunks and items tagged for custom alignment keep their model's own origin.
            if ((!IsChunk) && (!HasTag("@CUSTOM_MODEL_ALIGNMENT")))
            {
                // Center the entity footprint around the footprint box
                CenterFootprint();
            }
        }

        private void CenterFootprint()
        {
            if ((Item is ChunkItem) || (HasTag("@CUSTOM_MODEL_ALIGNMENT")))
            {
                return;
            }
             
            if (Xform != null)
            {
                // Offsets the model inside the entity by half the footprint's world extent, so a
                // model authored around its centre lines up with a footprint whose corner sits at
                // Position.
                Xform.localPosition = 0.5f * GameWorld.GetWorldPosition(Footprint);
            }
        }

        public void StartTransitionIn(bool force = false)
        {
            // Characters always play their entrance; other entities only when they have a sequence
            // or the caller forces it.
            if (IsCharacter)
            {
                StartCharacterTransitionIn();
            }
            else if (HasSequence || force)  // Only fancy entrances for the player's save-game decor items
            {
                StartBuildingTransitionIn();
            }
        }

        private void StartBuildingTransitionIn()
        {
            // Hide the indicator until the building is revealed
            HideIndicatorForTransitionIn();

            // Both delays come from constant items in game data, so timing is tuned in data rather
            // than here.
            float particleTime = Service.Get<GameData>().GetItem<ConstantItem>("SHOW_PARTICLE_TIME").FloatValue;
            float indicatorTime = Service.Get<GameData>().GetItem<ConstantItem>("SHOW_BUILDING_TIME").FloatValue;

            AudioUtils.PlaySound("UI/Patch/Complete/Generic");

            var timedActions = new TimedSequence();
            // Spawnable items reveal without the building particle effect.
            if (!IsSpawnable)
            {
                timedActions.AddAction(particleTime, ShowBuildingParticles);
            }
            timedActions.AddAction(indicatorTime, ShowBuilding);

            timedActions.Start();

            // The model is hidden after the sequence is started; ShowBuilding turns it back on
            // when its timed action fires.
            SetModelVisible(false);
        }

        private void StartCharacterTransitionIn()
        {
            // Hide the indicator until the character is revealed
            HideIndicatorForTransitionIn();

            // Characters hide their model first; the indicator comes back through its own timed
            // action, independent of ShowCharacter.
            SetModelVisible(false);
            float characterTime = Service.Get<GameData>().GetItem<ConstantItem>("SHOW_CHARACTER_TIME").FloatValue;
            float indicatorTime = Service.Get<GameData>().GetItem<ConstantItem>("SHOW_INDICATOR_TIME").FloatValue;

            var timedActions = new TimedSequence();
            timedActions.AddAction(characterTime, ShowCharacter);
            timedActions.AddAction(indicatorTime, UnhideIndicatorForTransitionIn);

            timedActions.Start();
        }

        private void ShowBuildingParticles()
        {
            var effectModule = GetModule<EntityPlacementEffectsModule>();
            if (effectModule != null)
            {
                effectModule.CreateBuildingEffect();
            }
        }

        private void ShowCharacter()
        {
            SetModelVisible(true);
            
            // Wave after Entity becomes Visible (camera might be focusing on another Entity currently)
            if (Visible)
            {
                // If the entity is not visible yet, the wave waits on OnVisibilityChanged; the
                // spawn-finished event below fires right away either way.
                PlayWaveAnimation(true);
            }
            else
            {
                this.OnVisibilityChanged += PlayWaveAnimation;
            }
            Service.Get<GameEvents>().FireEvent(GameEventType.CHARACTER_SPAWN_FINISHED, Item.Uid);
        }

        private void PlayWaveAnimation(bool visible)
        {
            // Only a change to visible plays the wave and unsubscribes; a change to hidden leaves
            // the handler attached for the next reveal.
            if (visible)
            {
                SetAnimationTrigger("wave");
                var teleportEffect = GetModule<EntityTeleportEffectModule>();
                if (teleportEffect != null)
                {
                    teleportEffect.CreateTeleportArriveEffect();
                }
                this.OnVisibilityChanged -= PlayWaveAnimation;
            }
        }

        public void ShowBuilding()
        {
            SetModelVisible(true);

            if (!IsCharacter)
            {
                // Make sure our animator is ready before playing the animation, or bind to OnVisibilityChanged if not
                if (Visible && SceneObject != null && SceneObject.IsLoaded)
                {
                    PlaySpawnAnimation(true);
                }
                else
                {
                    this.OnVisibilityChanged += PlaySpawnAnimation;
                }
            }

            UnhideIndicatorForTransitionIn();
        }

        private void PlaySpawnAnimation(bool visible)
        {
            if (visible)
            {
                SetAnimationTrigger("Spawn");
                OnVisibilityChanged -= PlaySpawnAnimation;
            }
        }       
        
        /// <summary>
        /// With an animation requested and a working Animator, destruction is delayed by the length
        /// of clip 0 on layer 0; otherwise it happens at once, and footprint tiles are deleted in
        /// both cases.
        /// </summary>
        private void Despawn(bool finishAnimationBeforeDestroy = false)
        {
            if (finishAnimationBeforeDestroy && AnimationRoot != null && Animator != null && Animator.runtimeAnimatorController != null)
            {
                Animator.SetTrigger("Despawn");
                var animClipInfo = Animator.GetCurrentAnimatorClipInfo(0);
                if (animClipInfo.Length > 0)
                {
                    float animClipTime = Utilities.GetAnimationClipLength(animClipInfo[0].clip);
                    Service.Get<GameEvents>().StartTimedEvent(animClipTime, () => InternalDestroy(true));
                }
                else
                {
                    InternalDestroy(true);
                }
            }
            else
            {
                InternalDestroy(true);
            }
        }

        private void HideIndicatorForTransitionIn()
        {
            var indicatorModule = GetModule<EntityIndicatorModule>();
            // Only one hide is taken at a time; a second call while a hide is pending does
            // nothing, so one Unhide call releases it.
            if (indicatorModule != null && transitionInIndicatorBlockRemovalCallback == null)
            {
                transitionInIndicatorBlockRemovalCallback = indicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.Hidden);
            }
        }

        private void UnhideIndicatorForTransitionIn()
        {
            if (transitionInIndicatorBlockRemovalCallback != null)
            {
                // The callback is cleared after use so a later unhide cannot remove the indicator
                // block twice.
                transitionInIndicatorBlockRemovalCallback.Invoke();
                transitionInIndicatorBlockRemovalCallback = null;
            }
        }

        private void StartShuttle(Vector3 scale)
        {
            // Check if a shuttle is already here - keep the same shuttle (celebrations may have toggled it off so we need to make sure it's back on before returning)
            if (shuttleConstructionModel != null)
            {
                // An existing shuttle is switched back on and kept, so its scale stays as first
                // set.
                shuttleConstructionModel.SetActive(true);
                return;
            }

            if (patchShuttlePrefab == null)
            {
                return;
            }

            Transform shuttleAttach = Utilities.FindChildRecursive(Xform, "ShuttleAttach");
            if (shuttleAttach == null)
            {
                return;
            }

            shuttleConstructionModel = UnityEngine.Object.Instantiate(patchShuttlePrefab) as GameObject;
            shuttleConstructionModel.SetActive(true);
            shuttleConstructionModel.transform.SetParent(shuttleAttach.transform, false);
            shuttleConstructionModel.transform.localPosition = Vector3.zero;
            shuttleConstructionModel.transform.rotation = Quaternion.identity;

            Vector3 attachScale = shuttleAttach.transform.lossyScale;
            // Cancels the attach point's world scale so the shuttle is not stretched by the patch
            // scaling, e.g. a lossy scale of (20, 20, 30) gives (0.05, 0.05, 0.033).
            Vector3 inverseAttachScale = new Vector3(1f / attachScale.x, 1f / attachScale.y, 1f / attachScale.z);
            shuttleConstructionModel.transform.localScale = inverseAttachScale;

            Transform prefabContent = Utilities.FindChildRecursive(shuttleConstructionModel.transform, "Xform");
            // The requested scale is then applied to the prefab's inner Xform only.
            prefabContent.localScale = scale;
        }

        private void EndShuttle()
        {
            Transform shuttleAttach = Utilities.FindChildRecursive(Xform, "ShuttleAttach");
            if (shuttleAttach == null)
            {
                return;
            }

            // Destroys every child of the attach point, the shuttle included.
            foreach (Transform child in shuttleAttach)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Applies the content group's patch material to the patch mesh; any missing piece (not
        /// construct state, content group, material, mesh or renderer) makes it return without
        /// change.
        /// </summary>
        private void SetPatchMaterial()
        {
            if (!IsConstructState)
            {
                return;
            }

            ContentGroupItem cgItem = Service.Get<GameData>().GetItem<ContentGroupItem>(Item.ContentGroup);
            if (cgItem == null)
            {
                return;
            }

            if (cgItem.PatchConstructMaterial == null)
            {
                return;
            }

            Transform patchMesh = ModelRoot.Find("patch_anim_mesh");
            if (patchMesh == null)
            {
                return;
            }

            Renderer patchRenderer = patchMesh.GetComponent<Renderer>();
            if (patchRenderer == null)
            {
                return;
            }

            patchRenderer.sharedMaterial = cgItem.PatchConstructMaterial;
        }

        private void ScalePatch()
        {
            if (IsConstructState)
            {
                Vector2 footprint = Item.Footprint;
                float xScale = footprint.x * ENTITY_UNITS_PER_TILE;
                float yScale = footprint.y * ENTITY_UNITS_PER_TILE;

                // The patch is scaled in world units with the x footprint also used for height,
                // e.g. footprint (2,3) gives (20, 20, 30).
                Vector3 scale = new Vector3(xScale, xScale, yScale);
                Xform.localScale = scale;

                if (patchShuttlePrefab != null)
                {
                    StartShuttle(scale);
                }
            }
        }

        public void UpdatePatchAnimation()
        {
            // Skips while a prefab load is still in progress, since the patch animator is not
            // there yet.
            if (!SceneObject.IsLoaded && SceneObject.IsLoading)
            {
                return;
            }

            if (!IsConstructState)
            {
                return;
            }

            Animator patchAnimator = UnityObject.Root.GetComponentInChildren<Animator>();
            if (patchAnimator == null)
            {
                Log.Warning("{0} has no patch animator or it is disabled!", UID);
                return;
            }
            // A clip length of zero or less means the animator has no usable patch clip, so
            // nothing is played.
            float patchingAnimationLength = Utilities.GetAnimationClipLength(patchAnimator, "patch_building");

            if (patchingAnimationLength <= 0)
            {
                return;
            }

            // A finished construction jumps straight to the done animation instead of resuming
            // progress.
            if (IsReadyToCollect)
            {
                EndPatchAnimation();
                return;
            }

            float startTime = 0;
            // With startTime at 0, the total is the sequence step's full action time.
            float totalTime = CurrentSequenceStep.ActionTime - startTime;

            if (totalTime <= 0)
            {
                EndPatchAnimation();
                return;
            }

            if (shuttleConstructionModel != null)
            {
                shuttleConstructionModel.SetActive(true);
            }

            float patchSlowTime = TimeToCompleteCurrentAction;
            float normalizedPatchPlaySpeed = totalTime - patchSlowTime;
            // Resumes at the fraction of the action already elapsed, scaled to the clip; e.g.
            // action time 60, 45 remaining and a 2 second clip give elapsed 15, offset 0.5 and
            // speed 2/60, so one playthrough spans the whole action.
            float patchAnimOffsetInSec = normalizedPatchPlaySpeed / totalTime * patchingAnimationLength;
            patchAnimator.Play("patch_building", 0, patchAnimOffsetInSec);
            float animationFrequency = patchingAnimationLength / totalTime;
            patchAnimator.speed = animationFrequency;
        }

        private void EndPatchAnimation()
        {
            // The done animation, outline glow, shuttle removal, ready effect and sound are each
            // applied independently; a missing animator or glow only logs a warning.
            Animator patchAnimator = UnityObject.Root.GetComponentInChildren<Animator>();
            if (patchAnimator == null)
            {
                Log.Warning("{0} has no patch animator or it is disabled!", UID);
            }
            else
            {
                patchAnimator.Play("patch_building_done");
            }

            Transform glow = AnimationRoot.Find("Model/Outline/outline-glow");

            if (glow == null)
            {
                Log.Warning("{0} has no outline-glow or it is disabled!", UID);
            }
            else
            {
                glow.gameObject.SetActive(true);
            }

            EndShuttle();

            var effectModule = GetModule<EntityPlacementEffectsModule>();
            if (effectModule != null)
            {
                effectModule.CreateConstructReadyEffect();
            }

            AudioUtils.PlaySound("UI/PatchCompleteNoSpeedUp");
        }

        private void SetDataUID(string uid)
        {
            // The item can be set only once and the UID must resolve to an EntityItem in game
            // data; otherwise construction throws.
            if (Item != null)
            {
                throw new InvalidOperationException("Attempting to set the UID twice on " + UnityObject.Name);
            }

            if (string.IsNullOrEmpty(uid))
            {
                throw new InvalidOperationException("Entity " + UnityObject.Name + " has a bad uid: " + uid);
            }

            Item = Service.Get<GameData>().GetItem(uid) as EntityItem;
            if (Item == null)
            {
                throw new InvalidOperationException("Entity " + UnityObject.Name + " has a bad uid: " + uid);
            }
        }

        #region Checks

        public bool HasTag(string tag)
        {
            // Without an item no tag is present.
            return Item != null ? Item.HasTag(tag) : false;
        }

        #endregion

        /// <summary>
        /// this gets called when we have performed a purchase on this entity.
        /// this should really only be called when moving this entity i.e. a Placement Flow
        /// if we need other unlock behavior, this will need to change.
        /// </summary>
        public void Unlock()
        {
            // Enables input and, when a state machine exists, asks it to try starting its action.
            SetUserInputEnabled(true);

            var sm = GetModule<EntityStateMachineModule>();
            if (sm != null)
            {
                sm.TryStartAction();
            }
        }

        private void InternalDestroy(bool deleteFootprintTiles)
        {
            if (Service.Get<Location>() != null)                                //This is getting called after the location has been flushed when leaving location
            { 
                Service.Get<Location>().RemoveEntity(InstanceId, deleteFootprintTiles);
            }

            // Visual footprint removal uses the same flag as Location removal, so construct
            // patches destroyed through Destroy keep their footprint tiles.
            HideVisualFootprint(deleteFootprintTiles);
            DetachAllModules();
            transitionInIndicatorBlockRemovalCallback = null;   // the indicator module is detached: a pending transition-in must not call it
            if (SceneObject != null)
            {
                SceneObject.Destroy();
            }
        }

        private bool destroyed = false;

        public void Destroy(bool playAnimation = false)
        {
            // Guarded so a second Destroy call, such as one during the delayed teardown, does
            // nothing.
            if (destroyed)
            {
                return;
            }
            destroyed = true;
            if (!string.IsNullOrEmpty(Item.AmbientSound) && Xform != null && Xform.gameObject != null)
            {
                Service.Get<AudioManager>().RemoveAmbientSound(Item.AmbientSound, Xform.gameObject);
            }

            // Construction patches with animation wait HIDE_PATCH_TIME and then destroy without
            // deleting footprint tiles; every other path goes through Despawn, which deletes them.
            if (IsConstructState && playAnimation)
            {
                var hideAnimTime = Service.Get<GameData>().GetItem<ConstantItem>("HIDE_PATCH_TIME").FloatValue;
                Service.Get<GameEvents>().StartTimedEvent(
                    hideAnimTime,
                    () => InternalDestroy(false));
            }
            else
            {
                Despawn(playAnimation);
            }
        }

        #region Input

        public void SetUserInputEnabled(bool enable)
        {
            if (InputCollider != null)
            {
                InputCollider.enabled = enable;
            }
        }

        public void UserClicked(Vector3 hitPoint)
        {
            // Click sounds and the tap event fire before any of the early returns below, so they
            // happen even while dragging or outside play mode.
            if (!string.IsNullOrEmpty(Item.SelectSound) && IsBuilding)
            {
                AudioUtils.PlaySound(Item.SelectSound,"#13 Building Clicked");
            }
            
            if (IsCharacter || IsBuilding)
            {
                AudioUtils.PlaySound("UI/Select/Object","#13 Object Clicked - Character or Building");
            }

            Service.Get<GameEvents>().FireEvent(GameEventType.TAP_ON_ENTITY, UID);

            // When dragging items from the menu to the grid, we need to make sure that the dragging initiating in the menu is completed before allowing this to work
            if (IsDragging)
            {
                return;
            }

            GamePlayer player = Service.Get<GamePlayer>();
            if (player.Mode != GamePlayer.PlayerMode.Playing)
            {
                return;
            }
            
            // From here on the first matching handler wins: challenge and video-ad tags, rewarding
            // a completed task, advancing a character quest, then a decor waiting for its
            // character; only if none applies do the click event and the bounce run.
            if (HasTag("@CHALLENGE"))
            {
                OpenDailyChallenges();
                AudioUtils.PlaySound("UI/ChestTimerStart");
                return;
            }

            if (HasTag("@VIDEO_AD"))
            {
                AudioUtils.PlaySound("UI/Select/Object");
                OpenVideoAd();
                return;
            }

            if (RewardActiveTasks(hitPoint))
            {
                return;
            }

            if (TryToAdvanceCharacterQuest())
            {
                return;
            }

            if (IsCharacterMovingToSingleMomentAtDecor())
            {
                return;
            }

            if (UserClickedEvent != null)
            {
                UserClickedEvent(hitPoint);
            }

            if (IsBuilding)
            {
                PlayBounce();
            }
        }
        
        private void OpenVideoAd()
        {
            AdManager adManager = Service.Get<AdManager>();
            // Without an ad manager the click only logs an error; otherwise an ad action is
            // reported to BI before the video screen opens.
            if (adManager == null)
            {
                Log.Error("No ad manager found.");
                return;
            }

            Service.Get<BI>().SendMoPubAdAction("rewarded_video", "in_game_object", "trigger_achieved");
            adManager.ShowVideoAdScreen("InGameObject");
        }

        private void OpenDailyChallenges()
        {
            GamePlayer player = Service.Get<GamePlayer>();
            if (player == null)
            {
                return;
            }

            DailyQuestModule dailyQuest = player.GetModule<DailyQuestModule>();
            if (dailyQuest == null)
            {
                return;
            }

            dailyQuest.OpenDailyScreen();
        }

        private bool IsCharacterMovingToSingleMomentAtDecor()
        {
            // A decor with exactly one active task, in the move-to-place state, swallows the click
            // while the character walks over.
            if (IsBuilding && Item.EntityType == "et_decor" && ActiveTasks.Count == 1)
            {
                foreach (var task in ActiveTasks)
                {
                    var taskInstance = task.Value;
                    if (taskInstance.State == TaskItem.TaskState.MoveToPlace)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool RewardActiveTasks(Vector3 groundPos)
        {
            if (ActiveTasks.Count > 0)
            {
                foreach (var task in ActiveTasks)
                {
                    var taskInstance = task.Value;
                    // Only the first completed task found is rewarded per click, and the tap event
                    // is reported for that task's first character.
                    if (taskInstance.IsInCompleteState)
                    {
                        taskInstance.FakeTappedCharacter = true;
                        taskInstance.UserTapLocation = groundPos;

                        // Reward!
                        taskInstance.Reward();

                        Service.Get<GameEvents>().FireEvent(GameEventType.TAP_ON_ENTITY, taskInstance.Characters[0].UID);
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        #region State Management

        public void OnStateChange(EntityState previousState, EntityState currentState, bool payToAdvance)
        {
            // The pending args are stored and then delivered by the OnEntityStateAnimationEnd call
            // at the end, so listeners are notified in the same call; a later animation-event call
            // finds nothing pending.
            pendingState = new OnEntityStateChangeEventArgs(this, previousState, currentState, payToAdvance);

            SetVisualState(currentState);
            
            // Returning from Collect to Action is the point where a tutorial may offer the
            // speed-up screen.
            if (previousState == EntityState.Collect && currentState == EntityState.Action)
            {
                ShowSpeedupAfterCollect();
            }

            if (AnimationRoot != null && Animator != null && Animator.runtimeAnimatorController != null)
            {
                // The Animator gets the new state as an integer plus a trigger, guarded so dummy
                // or controller-less objects are skipped.
                Animator.SetInteger("EntityState", (int) currentState);
                Animator.SetTrigger("DoStateChange");
            }
            OnEntityStateAnimationEnd();
        }

        private void ShowSpeedupAfterCollect()
        {
            var isConstructState = IsConstructState;
            // Shown only before the tutorial is complete, never for construction patches, and only
            // when the tutorial module matches this UID.
            if (isConstructState || Service.Get<PlayerData>().TutorialComplete())
            {
                return;
            }

            var player = Service.Get<GamePlayer>();
            if (player != null)
            {
                var tutorialModule = player.GetModule<Player.Module.TutorialModule.TutorialModule>();
                if (tutorialModule != null)
                {

                    bool match = tutorialModule.ShowSpeedupScreenAfterCollect(UID);
                    if (match)
                    {
                        Service.Get<ScreenManager>().ShowSpeedUpScreen(this);
                    }
                }
            }
        }
        
        private void SetVisualState(EntityState entityState)
        {
            // Each of the five state layers is switched on only if it matches the current state;
            // any other state, such as Uninitialized, turns all five off.
            enableOrDisableLayer(EntityState.Ready, entityState);
            enableOrDisableLayer(EntityState.Action, entityState);
            enableOrDisableLayer(EntityState.Collect, entityState);
            enableOrDisableLayer(EntityState.Wait, entityState);
            enableOrDisableLayer(EntityState.Pause, entityState);
        }

        public void ToggleParticle(bool active)
        {
            // Uses the active-state object set by SetTaskBusy; each particle system's emission
            // follows the flag.
            var particleSystems = UnityObject.ActiveState.GetComponentsInChildren<ParticleSystem>();
            if (particleSystems.Length > 0)
            {
                for (int i = 0; i < particleSystems.Length; i++)
                {
                    particleSystems[i].enableEmission = active;
                }
            }
        }

        private void enableOrDisableLayer(EntityState layer, EntityState currentState)
        {
            if (UnityObject == null)
            {
                Log.Error("Entity: {0} trying to enableOrDisableLayer {1} when gameObject is null", UID, layer);
                return;
            }
            //This is alittle bit of a strong assumption that better logic still follows this model folder pattern.
            Transform stateContainer = UnityObject.Root.FindChild("AnimationRoot/Model/" + layer.ToString());
            if (stateContainer != null)
            {
                // The match is case-insensitive between the state name and the child's name.
                if (currentState.ToString().ToLower().Equals(stateContainer.name.ToLower()))
                {
                    stateContainer.gameObject.SetActive(true);
                }
                else
                {
                    stateContainer.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// This is invoked from an animation event call back.
        /// Signals state machine to start next step.
        /// </summary>
        public void OnEntityStateAnimationEnd()
        {
            if (pendingState == null)
            {
                return;
            }

            // The pending args are cleared before the handler runs, so a state change raised from
            // inside a handler is not lost or sent twice.
            var eventArgs = pendingState;
            pendingState = null;

            var handler = OnStateChangeEvent;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }

        #endregion

        #region Character Unlock, if towards

        public ISequenceStepItem CurrentSequenceStep
        {
            get
            {
                var sm = GetModule<EntityStateMachineModule>();
                // Null when there is no state machine; UpdatePatchAnimation reads ActionTime from
                // it without a check, so it relies on construct patches having one.
                return sm != null ? sm.CurrentSequenceStep : null;
            }
        }

        private bool TryToAdvanceCharacterQuest()
        {
            var character = GetModule<EntityCharacterModule>();
            // Entities without a character module have no quest to advance, so the click moves on
            // to the next handler.
            return character != null ? character.TryToAdvanceQuest() : false;
        }
        
        #endregion

        #region Tutorial Guidance
        
        private TutorialGuidanceScreen guidanceIndicator;
        
        public void ShowTutorialGuidance(string animationName, bool transparentToClicks)
        {
            // Replaces the reference to any earlier guidance screen without closing it;
            // CloseTutorialGuidance closes only the latest.
            guidanceIndicator = new TutorialGuidanceScreen(this, animationName, transparentToClicks);
            guidanceIndicator.Load();
        }

        public void CloseTutorialGuidance()
        {
            if (guidanceIndicator != null)
            {
                guidanceIndicator.Close();
                guidanceIndicator = null;
            }
        }
        #endregion

        #region Camera Handling
        
        public void CenterCamera()
        {
            // Moves the camera to the footprint centre rather than the entity's corner position.
            Service.Get<LocationCamera>().MoveTo(EntityCenterWorld);
        }
        #endregion
        public void UpdateLockedState(bool isLocked, bool playTransition = true)
        {
            // Only the locked-effect child under the model is toggled; entities without it are
            // left unchanged.
            Transform fogContainer = Xform.FindChild("AnimationRoot/Model/locked-effect");
            if (fogContainer != null)
            {
                fogContainer.gameObject.SetActive(isLocked);
            }
        }
        #region Collection
        public bool IsTaskBusySet()
        {
            if (UnityObject == null || UnityObject.ActiveState == null)
            {
                return false;
            }
            // Reports whether the active-state object is active in the hierarchy, which also takes
            // parent activation into account.
            return UnityObject.ActiveState.gameObject.activeInHierarchy;
        }
        public void SetTaskBusy(bool active)
        {
            // Running in the EntityLoader frame callback in NewEntity during the new task module entities reload increase, we need to test for null
            if (UnityObject == null || UnityObject.ActiveState == null)
            {
                return;
            }

            // The active-state object and its particle emission follow the same flag;
            // SceneObjectLoaded sets it from whether any active task exists.
            UnityObject.ActiveState.gameObject.SetActive(active);
            ToggleParticle(active);
        }
        #endregion // Collection

        #region Animation
        public void SetAnimationState(int state, string forcePlayNowClipName = "", TaskItem.Instance taskToSyncAgainst = null, float speed = 1f)
        {
            // Animation calls are dropped silently when no Animator is available.
            if (!HasAnimator)
            {
                return;
            }

            Utilities.SetAnimationState(Animator, state, forcePlayNowClipName, taskToSyncAgainst, speed);
        }

        public void SetAnimationTrigger(string triggerName)
        {
            if (HasAnimator)
            {
                Animator.SetTrigger(triggerName);
            }
        }

        public void ResetAnimationTrigger(string triggerName)
        {
            if (HasAnimator)
            {
                Animator.ResetTrigger(triggerName);
            }
        }
        #endregion // Animation

        #region Task
        public void ShowTaskScreen()
        {
            // Opens the task screen only for entities carrying a task module.
            if (this.HasModule<EntityTaskModule>())
            {
                EntityTaskModule entityTaskModule = this.GetModule<EntityTaskModule>();
                entityTaskModule.ShowTaskScreen();
            }
        }
        #endregion // Task
        #region Context Menu
        public bool ShowContextMenu(ScreenBase screen)
        {
            var contextMenu = GetModule<EntityContextMenuModule>();
            if (contextMenu != null)
            {
                contextMenu.ShowContextMenu(screen);
                return true;
            }
            return false;
        }

        public void ClearContextMenu(object result)
        {
            var contextMenu = GetModule<EntityContextMenuModule>();
            if (contextMenu != null)
            {
                contextMenu.CloseContextMenu(result);
            }
        }
        #endregion

        #region User Selected
        public Transform Transform
        {
            // The root transform of the active unity object, as opposed to Xform, which is the
            // inner model transform.
            get { return UnityObject.Root.transform; }
        }
        #endregion

        #region Character
        public void InitCharacterPosition()
        {
            EntityCharacterModule character = this.GetModule<EntityCharacterModule>();

            if (character == null)
            {
                return;
            }

            // Idle and wandering characters are scattered near a random building; characters in
            // the Open state go to the building that rewards them; other states stay put.
            if (character.ActionState == CharacterActionState.Idle || (character.ActionState == CharacterActionState.Wander))
            {
                RandomizeCharacterPositionIfIdle();
            }
            else if (character.ActionState == CharacterActionState.Open)
            {
                TryToMoveCharacterToInitialSpawnBuilding();
            }
        }

        private void RandomizeCharacterPositionIfIdle()
        {
            // If the player is required to stay in one place, we should avoid randomized movement
            var playerData = Service.Get<PlayerData>();
            // A nonzero suppress_wander scalar keeps characters where they are.
            if (playerData.GetScalar("suppress_wander") != 0)
            {
                return;
            }

            // Find a target entity in the same content group that is a building
            // Valid character spawn locations can be buildings, gateways, and npcs
            var location = Service.Get<Location>();
            var validPatches = new List<Entity>();
            var entities = location.GetEntities<EntityItem>();
            foreach (var entity in entities)
            {
                // Candidates are finished buildings in this character's content group; with none
                // the position is left unchanged.
                if (entity.Value.IsBuilding && !entity.Value.IsConstructState && entity.Value.Item.ContentGroup == Item.ContentGroup)
                {
                    validPatches.Add(entity.Value);
                }
            }
            if (validPatches.Count < 1)
            {
                return;
            }
            var randomGoalPatch = validPatches[UnityEngine.Random.Range(0, validPatches.Count)];

            // Choose a random tile (including diagonal) surrounding the footprint of the target building
            Vector2 outsidePatchTile;
            Vector2 moveDir;
            // Picks one of four footprint edges and the outward direction from it: 0 is the left
            // column moving -x, 1 the right column moving +x, 2 the bottom row moving -y, 3 the
            // top row moving +y, with a random tile along that edge.
            int test = UnityEngine.Random.Range(0, 4);
            if (test == 0)
            {
                outsidePatchTile = new Vector2(0, UnityEngine.Random.Range(0, (int)randomGoalPatch.Footprint.y));
                moveDir = new Vector2(-1, 0);
            }
            else if (test == 1)
            {
                outsidePatchTile = new Vector2(randomGoalPatch.Footprint.x - 1, UnityEngine.Random.Range(0, (int)randomGoalPatch.Footprint.y));
                moveDir = new Vector2(1, 0);
            }
            else if (test == 2)
            {
                outsidePatchTile = new Vector2(UnityEngine.Random.Range(0, (int)randomGoalPatch.Footprint.x), 0);
                moveDir = new Vector2(0, -1);
            }
            else
            {
                outsidePatchTile = new Vector2(UnityEngine.Random.Range(0, (int)randomGoalPatch.Footprint.x), randomGoalPatch.Footprint.y - 1);
                moveDir = new Vector2(0, 1);
            }
            // Converts the edge tile to world tiles, e.g. a building at tile (10, 4) with
            // footprint (3, 2) and choice 1 gives (12, 4) or (12, 5).
            outsidePatchTile = outsidePatchTile + GameWorld.GetTilePosition(randomGoalPatch.Position);

            // Move the random target tile up to the wander radius (so it doesn't move forever away)
            EntityCharacterModule characterModule = GetModule<EntityCharacterModule>();
            // Integer Random.Range excludes its upper bound, so the step count runs from 0 to the
            // wander radius inclusive.
            var radius = UnityEngine.Random.Range(0, characterModule.Item.WanderTileRadius + 1);
            for (int i = 0; i < radius; i++)
            {
                Vector2 test2Tile = outsidePatchTile + moveDir;
                // Stepping stops before any tile that collides, collides with content of this
                // group, or lies in a locked chunk, so the character ends on the last free tile
                // reached.
                if (location.TileHasCollision(test2Tile) || location.TileHasContentCollision(test2Tile, Item.ContentGroup) || location.IsChunkLocked(test2Tile))
                {
                    break;
                }
                outsidePatchTile = test2Tile;
            }
            
            // Apply the final random target tile position
            Position = GameWorld.GetWorldPosition(outsidePatchTile);
        }

        private void TryToMoveCharacterToInitialSpawnBuilding()
        {
            // Get entity by checking for matching id in character reward
            Location location = Service.Get<Location>();
            var entities = location.GetEntities<EntityItem>();
            foreach (var entity in entities)
            {
                // The first entity whose character reward is this character's UID gives the spawn
                // position; with none found the position is left as it is.
                if (entity.Value.Item.CharacterReward == UID)
                {
                    Position = entity.Value.Position;
                    break;
                }
            }
        }

        #endregion

        #region Visual Footprint

        /// <summary>
        /// The exact type check excludes every EntityItem subclass, so characters, chunks and
        /// spawnables never show a visual footprint.
        /// </summary>
        public bool HasVisualFootprint { get { return Item.GetType() == typeof(EntityItem); } }                // Only entities, not characters can have visual footprints
        
        public void ShowVisualFootprint()
        {
            if (HasVisualFootprint)
            {
                // Construct patches show the yellow footprint unless their placement module is in
                // purchase-on-place mode.
                bool isYellowFootprint = IsConstructState;

                if (isYellowFootprint)
                {
                    var placementModule = GetModule<EntityPlacementModule>();
                    if (placementModule != null)
                    {
                        isYellowFootprint = !placementModule.PurchaseOnPlace;
                    }
                }

                // The footprint is keyed by the server id cast to int; HideVisualFootprint removes
                // it under the same key.
                Service.Get<Location>().AddVisualFootprint((int)ServerInstanceId, Position + FootprintCenter, Footprint, Item.ContentGroup, isYellowFootprint);
            }
        }

        public void HideVisualFootprint(bool deleteFootprintTiles)
        {
            if (HasVisualFootprint)
            {
                Service.Get<Location>().RemoveVisualFootprint((int)ServerInstanceId, deleteFootprintTiles);
            }
        }

        #endregion

        #region Active Tasks

        public Dictionary<string, TaskItem.Instance> ActiveTasks { get; private set; }

        public bool HasActiveTask(string uid)
        {
            // Tasks are keyed by their task item UID, so one entity holds at most one task per
            // task item.
            return ActiveTasks.ContainsKey(uid);
        }

        public void AddActiveTask(TaskItem.Instance task)
        {
            // Dictionary.Add throws if a task with the same UID is already active.
            ActiveTasks.Add(task.Item.Uid, task);
        }

        public void RemoveActiveTask(string uid)
        {
            // Removing an absent UID does nothing.
            ActiveTasks.Remove(uid);
        }

        #endregion

        #region Pathing

        private void CreatePathMesh()
        {
            // Row-major grid of footprint width times height, indexed as row times width plus
            // column.
            pathMesh = new byte[(int)Footprint.x * (int)Footprint.y];

            byte borderWeight = PathTypeManager.EntityBorderWeight;
            byte internalWeight = PathTypeManager.EntityInternalWeight;

            for (int j = 0; j < Footprint.y; ++j)
            {
                for (int i = 0; i < Footprint.x; ++i)
                {
                    byte weight = internalWeight;
                    // Cells on the outer ring get the border weight and inner cells the internal
                    // weight; e.g. a 4x3 footprint has only indices 5 and 6 as internal cells, and
                    // any footprint 2 tiles wide or tall is all border.
                    if (i == 0 || j == 0 || i == (int)Footprint.x - 1 || j == (int)Footprint.y - 1)
                    {
                        weight = borderWeight;
                    }
                    pathMesh[j * (int)Footprint.x + i] = weight;
                }
            }
        }

        public void AddPathMeshToWorld()
        {
            // if the item has pathing info, use that. else create a border mesh
            if (pathMesh == null)
            {
                // The mesh is built once: item data takes priority, a generated border mesh is the
                // fallback, and later calls reuse whichever was chosen.
                if (Item.PathingFootprint != null)
                {
                    pathMesh = Item.PathingFootprint;
                }
                else
                {
                    CreatePathMesh();
                }
            }

            int size = (int)(Footprint.x * Footprint.y);
            // A mesh whose length does not match the footprint is not registered, and
            // PathMeshAddedToWorld stays false.
            if (size != pathMesh.Length)
            {
                Log.Error("Base data error - Entity table: pathingFootprint not synched with footprint for {0})", UID);
                Log.Error("Pathing will not work with this building {0})", UID);
                pathMeshAddedToWorld = false;
            }
            else
            {
                Service.Get<Location>().AddPathMesh(Tile, Footprint, pathMesh);
                pathMeshAddedToWorld = true;
            }
        }

        #endregion
        
        public void SwapPrefab(string assetName, bool swapNow = true, System.Action cb = null)
        {
            // Always requests the new prefab with the replace flag set; SceneObjectLoaded then
            // re-applies per-entity state to the new hierarchy.
            SceneObject.SetPrefab(assetName, true);
        }

        private void UpdateModuleGobData()
        {
            var footprintModule = GetModule<EntityFootprintModule>();
            if (footprintModule != null)
            {
                // Rebuilds the footprint collider through the footprint module; entities without
                // one are unaffected.
                footprintModule.CreateNewFootprintCollider();
            }
        }

        public void ToggleAlternateArt()
        {
            ContentGroupItem cgItem = Service.Get<GameData>().GetItem<ContentGroupItem>(Item.ContentGroup);
            if (cgItem != null)
            {
                // The particle is picked by the current alternate-art flag: the enable effect when
                // it is on, the disable effect when it is off.
                GameObject particlePrefab = Item.AlternateArtEnabled ?
                                            cgItem.AlternateArtEnableParticlePrefab :
                                            cgItem.AlternateArtDisableParticlePrefab;

                if (particlePrefab != null)
                {
                    GameObject particleObj = (GameObject)UnityEngine.Object.Instantiate(particlePrefab, Position + FootprintCenter, Rotation);
                    Vector3 footprintV3 = FootprintV3;
                    // The effect spans the footprint in x and z with a unit y scale.
                    footprintV3.y = 1f;
                    particleObj.transform.localScale = footprintV3;
                }
            }

            Service.Get<GameEvents>().StartTimedEvent(3f, () =>
            {
                // Subscribes before requesting the prefab so the load completion is caught; the
                // handler then unsubscribes and bounces once.
                this.OnSceneObjectLoaded += OnAlternateArtLoaded;
                SceneObject.SetPrefab(Utilities.GetEntityAssetName(Item), true);
            });
        }

        private void OnAlternateArtLoaded()
        {
            this.OnSceneObjectLoaded -= OnAlternateArtLoaded;
            PlayBounce();
        }
        
        #region Debug Stuff

        private bool modulessection = true;
        private bool activeTasks = true;

        private string newPosX = "0";
        private string newPosZ = "0";

        public void DrawGUI()
        {
            DebugGUI.BeginPanel();
            GUILayout.Label(UID);

            DebugGUI.Field("Id", InstanceId.ToString());
            DebugGUI.Field("Server Id", ServerInstanceId);
            DebugGUI.Field("Create Flags", CreateFlags.ToString());

            GUILayout.Space(10);

            GUILayout.BeginHorizontal();
            DebugGUI.ToggleField("Unlocked", Unlocked);
            DebugGUI.ToggleField("Busy", Busy);
            // The visibility toggle writes straight back to Visible, so the panel can show and
            // hide the entity.
            Visible = DebugGUI.ToggleField("Visible", Visible);

            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("SetPosition"))
            {
                // Convert.ToSingle throws a FormatException if either text field does not hold a
                // number.
                Position = new Vector3(Convert.ToSingle(newPosX), 0f, Convert.ToSingle(newPosZ));
            }
            newPosX = GUILayout.TextField(newPosX.ToString());
            newPosZ = GUILayout.TextField(newPosZ.ToString());
            GUILayout.EndHorizontal();

            SceneObject.DrawGUI();
            if (DebugGUI.Section("Modules", ref modulessection))
            {
                DebugGUI.BeginBoxPanel();
                // Draws the debug GUI of the module container base class inside the Modules
                // section.
                base.DrawGUI();
                DebugGUI.EndPanel();
            }

            if (DebugGUI.Section("Active Tasks", ref activeTasks))
            {
                DebugGUI.BeginBoxPanel();
                foreach (var activeTask in ActiveTasks)
                {
                    var debugGUI = activeTask.Value as IDebugGUI;
                    if (debugGUI != null)
                    {
                        debugGUI.DrawGUI();
                    }
                }
                DebugGUI.EndPanel();
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("SetAnimationTrigger", GUILayout.Width(200)))
            {
                SetAnimationTrigger(debugAnimTrigger);
            }
            debugAnimTrigger = GUILayout.TextField(debugAnimTrigger);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("PlayState", GUILayout.Width(200)))
            {
                // Plays the typed state name directly on the Animator without the HasAnimator
                // check used by SetAnimationTrigger.
                Animator.Play(debugPlayState);
            }
            debugPlayState = GUILayout.TextField(debugPlayState);
            GUILayout.EndHorizontal();

            DebugGUI.EndPanel();
        }

        private string debugAnimTrigger = string.Empty;

        private string debugPlayState = string.Empty;

        #endregion

        // Called after the scene object is loaded (meaning the animation may not be ready to play this late)
        internal void SceneObjectLoaded()
        {
            // Ambient sound is attached only now, once the real prefab's transform exists.
            AttachAmbientSound();

            // Center the entity footprint around the footprint box
            CenterFootprint();
            
            UnityObject.SetActive(true);
            // The loaded prefab brings new colliders, so original sizes recorded for the old ones
            // are dropped.
            ResetColliderSizeMaps();
            UpdateVisibilityInfo();
            
            // OnSceneObjectLoaded listeners fire on every load, while LoadCallback runs once and
            // is then cleared.
            if (this.OnSceneObjectLoaded != null)
            {
                this.OnSceneObjectLoaded();
            }

            if (this.LoadCallback != null)
            {
                this.LoadCallback(this);
                this.LoadCallback = null;
            }

            var placeMod = GetModule<EntityPlacementModule>();
            // Patch scaling, material and animation are skipped while the entity is being placed,
            // so a dragged construction patch keeps its unscaled prefab.
            if (placeMod == null || !placeMod.PlacementModeActive)
            {
                ScalePatch();
                SetPatchMaterial();
                UpdatePatchAnimation();
            }
            // Task-busy visuals are on exactly when any task is active.
            SetTaskBusy(ActiveTasks.Count > 0);
            // Restores the model visibility requested before the load, e.g. a model hidden for a
            // transition-in stays hidden.
            InternalEnableModelRendering(this.modelRenderEnabled);
        }

        public override string ToString()
        {
            // Formats the type name, UID, scene object name, prefab and creation flags for logs
            // and debugging.
            return string.Format("{0}( {1}, {2}, {3}, {4})", GetType().FullName, UID, SceneObject.Name, SceneObject.Prefab, CreateFlags);
        }
    }
}
