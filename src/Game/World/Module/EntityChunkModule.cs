/*
 * Keeps a chunk entity's locked state in step with the player data and runs the unlock flow from
 * it. Attach wraps the owner's item and applies its current lock state. It also registers for the
 * lock-state scalar, so later changes arrive through SetLockedCallback, and hooks the owner's
 * events; Detach removes those hooks. Each lock change rewrites the per-tile path weights, the
 * shroud animator, the footprint collider and every entity in the chunk. ShowUnlockScreen opens
 * ChunkContextMenu, and a confirmed result sends a PlayerEntityStartCommand whose successful
 * response starts the state machine action.
 */
using System;
using System.Collections.Generic;
using Princess.Game.Asset;
using Princess.Game.BILogging;
using Princess.Game.Cameras;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Data.Types;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Server;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World.EntityStates;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;

namespace Princess.Game.World.Module {
    public class EntityChunkModule : Module<Entity> {

        #region Fields

        /// <summary>
        /// Loaded once into the static buildingEffectPrefab, which all chunk modules share.
        /// </summary>
        private const string BUILDING_EFFECT_PREFAB_PATH = "UI/Prefab/Particle/BigFX/Prefab/BigFX_BuildingAppears";

        /// <summary>
        /// Per-chunk wrapper around the owner's ChunkItem that holds the lock state, performs Lock
        /// and Unlock, and creates the unlock indicators; it is assigned in Attach, so members that
        /// read it need Attach to have run.
        /// </summary>
        public ChunkItem.Instance Item;
        /// <summary>
        /// Static, so one loaded prefab serves every chunk; it stays null until the asset callback
        /// succeeds, and Ready effects are skipped until then.
        /// </summary>
        private static GameObject buildingEffectPrefab = null;

        /// <summary>
        /// Handle returned by RegisterScalarUpdate and passed back to UnregisterScalarUpdate in
        /// Detach.
        /// </summary>
        private int lockedStateUpdateId;

        /// <summary>
        /// Path weight for each tile of the chunk, indexed [local x, local y], sized from the
        /// owner's Footprint in Attach and set to null in Detach; 255 is written while the chunk is
        /// locked.
        /// </summary>
        private byte[,] pathMesh;

        /// <summary>
        /// Non-null from the moment a start command is sent until its response arrives, which lets
        /// a second confirm be recognised as a duplicate.
        /// </summary>
        private PlayerEntityStartCommand pendingEntityStartCommand;

        #endregion

        #region Properties

        public Entity Entity {
            get {
                return this.Owner;
            }
        }

        public bool CanUnlock {
            get {
                return this.Item.CanUnlock;
            }
        }

        #endregion

        #region Module

        //---------------------------------------------------------------------
        public override void Attach() {
            // Item has to exist before SetLocked and the scalar registration below, since both
            // read it.
            this.Item = new ChunkItem.Instance(this.Owner.Item as ChunkItem);

            // this callback would just re-lock what we've just done
            this.SetLocked(this.Item.IsLocked);

            // Only the new value is passed on; SetLockedCallback compares it with Item.IsLocked,
            // so an update that repeats the current state changes nothing.
            this.lockedStateUpdateId = Service.Get<PlayerData>().RegisterScalarUpdate(this.Item.Item.LockedStateScalar,
                (newValue, oldValue, updateUid, bindId) => {
                    this.SetLockedCallback(newValue);
                }
            );

            // Footprint components are truncated to int, so a 4 by 3 footprint gives a 12-cell
            // grid.
            this.pathMesh = new byte[(int)this.Owner.Footprint.x, (int)this.Owner.Footprint.y];
            // Matches what SetLocked writes: 255 in every cell while locked, the chunk default
            // weight once unlocked.
            this.ClearPathMesh(this.Item.IsLocked ? (byte)255 : PathTypeManager.ChunkDefaultWeight);

            // Requests the shared building effect only while it has not been loaded yet.
            LoadGlobalPrefabs();

            // These three handlers are removed again in Detach.
            this.Owner.OnStateChangeEvent += this.OnStateChange;
            this.Owner.OnSceneObjectLoaded += this.OnSceneObjectLoaded;
            this.Owner.OnVisibilityChanged += this.OnVisibilityChanged;
        }

        //------------------------------------------------------------------------------
        public override void Detach() {
            this.Owner.OnStateChangeEvent -= this.OnStateChange;
            this.Owner.OnSceneObjectLoaded -= this.OnSceneObjectLoaded;
            this.Owner.OnVisibilityChanged -= this.OnVisibilityChanged;

            // Skips unregistering when the PlayerData service is no longer set, so Detach does not
            // depend on it.
            if(Service.IsSet<PlayerData>()) {
                Service.Get<PlayerData>().UnregisterScalarUpdate(this.lockedStateUpdateId);
            }

            // Any path mesh method called after this would hit a null grid.
            this.pathMesh = null;
        }

        //------------------------------------------------------------------------------
        private void LoadGlobalPrefabs() {
            // A load is requested whenever the static is still null, so chunks attaching before
            // the first callback each request it; each successful callback assigns the same
            // static.
            if(buildingEffectPrefab == null) {
                Service.Get<AssetManager>().LoadAsset<GameObject>(BUILDING_EFFECT_PREFAB_PATH,
                    delegate (AssetEntry assetEntry, GameObject prefabGob) {
                        // On failure the static stays null, so a later Attach requests it again.
                        if(prefabGob == null) {
                            Log.Error("Unable to load Prefab: {0}", BUILDING_EFFECT_PREFAB_PATH);
                        } else {
                            buildingEffectPrefab = prefabGob;
                        }
                    });
            }
        }

        //------------------------------------------------------------------------------
        private void OnStateChange(object sender, OnEntityStateChangeEventArgs args) {
            // Entering Action plays the shroud's unlocking transition one frame later;
            // UpdateShroudLockedState reads the state machine at that point.
            if(args.currentState == EntityState.Action) {
                Service.Get<GameEvents>().RunNextFrame(() => {
                    this.UpdateShroudLockedState(true);
                });
            } else if(args.currentState == EntityState.Collect) {
                bool payToAdvance = args.payToAdvance;
                // Only a sequence whose end action begins with "UNLOCK" counts as a chunk unlock
                // and sends analytics.
                bool unlocked = Owner.StateMachine.ItemInstance.SequenceInstance.item.endAction.FastStartsWith("UNLOCK");
                if(unlocked) {
                    int numOccupied;
                    int numUnlocked;
                    // Both events carry the unlocked tile count as a string.
                    Service.Get<Location>().OccupiedTileCount(out numOccupied, out numUnlocked);
                    // A paid speed-up sends an extra speed-up event ahead of the unlock event.
                    if(payToAdvance) {
                        Service.Get<BI>().SendChunkSpeedUpAction(Owner.UID, numUnlocked.ToString());
                    }
                    Service.Get<BI>().SendChunkUnlockAction(Owner.UID, numUnlocked.ToString());
                }
            } else if(args.currentState == EntityState.Ready) {
                // Spawns the building effect one frame later at the owner's position plus
                // footprint center; nothing appears if the prefab has not loaded yet.
                Service.Get<GameEvents>().RunNextFrame(() => {
                    if(buildingEffectPrefab != null) {
                        GameObject.Instantiate(buildingEffectPrefab, Owner.Position + Owner.FootprintCenter, Owner.Rotation);
                    }
                });
            }
        }

        #endregion

        #region EntityChunkModule

        //------------------------------------------------------------------------------
        public void DebugDrawPathMesh() {
            // Each cell's colour comes from the first path type whose Weight equals the cell
            // value, and stays black if none matches.
            var weights = Service.Get<GameData>().GetItemsByType<PathTypeItem>();
            Vector3 origin = this.Owner.Position;
            for(int x = 0; x < this.Owner.Footprint.x; ++x) {
                for(int y = 0; y < this.Owner.Footprint.y; ++y) {
                    byte weight = this.pathMesh[x, y];

                    // Cells holding 255, as written while locked, are not drawn.
                    if (weight == 255) {
                        continue;
                    }

                    Color color = Color.black;
                    foreach (var w in weights) {
                        if (w.Weight == weight) {
                            color = w.EditorColor;
                            break;
                        }
                    }

                    // Tiles are 10 world units wide, with local x mapped to world X and local y
                    // mapped to world Z.
                    Vector3 offsetOrigin = new Vector3((float)x * 10f, 0, (float)y * 10f);
                    offsetOrigin += origin;

                    // cell center
                    offsetOrigin += new Vector3(5f, 0, 5f);

                    // Line height is the weight over EntityInternalWeight, clamped to 0..1, times
                    // 50, so a weight at or above EntityInternalWeight draws 50 units and half of
                    // it draws 25.
                    float yOffset = Mathf.Clamp((float)weight / (float)PathTypeManager.EntityInternalWeight, 0f, 1f);

                    Debug.DrawLine(offsetOrigin, offsetOrigin + new Vector3(0, yOffset * 50.0f, 0), color);
                }
            }
        }

        //------------------------------------------------------------------------------
        public void AddPathMesh(int x, int y, int width, int height, byte[] collisionMap) {
            // Writes a row-major width by height collision map into the grid, its top-left at
            // local (x, y), clipping what falls outside; e.g. x = -1 and width 3 on a 4-wide chunk
            // skips i = 0 and writes source columns 1 and 2 to grid columns 0 and 1.
            for(int j = 0; j < height; ++j) {
                int jj = j + y;
                if(jj < 0) {
                    continue;
                }
                // Rows only increase with j, so once one row is past the footprint all later rows
                // are too and the loop stops.
                if(jj >= Owner.Footprint.y) {
                    break;
                }
                for(int i = 0; i < width; ++i) {
                    int ii = i + x;
                    if(ii < 0) {
                        continue;
                    }
                    // Same as for rows: later columns of this row would also be outside, so the
                    // row ends here.
                    if(ii >= Owner.Footprint.x) {
                        break;
                    }
                    // The source index uses the unclipped i and j, so clipped cells keep their
                    // place in the map; collisionMap needs at least width * height entries.
                    this.pathMesh[ii, jj] = collisionMap[j * width + i];
                }
            }
        }

        //------------------------------------------------------------------------------
        public void RemovePathMesh(int x, int y, int width, int height) {
            // Clips exactly as AddPathMesh and writes the chunk default weight, even while the
            // chunk is locked.
            byte resetWeight = PathTypeManager.ChunkDefaultWeight;
            for(int j = 0; j < height; ++j) {
                int jj = j + y;
                if(jj < 0) {
                    continue;
                }
                if(jj >= Owner.Footprint.y) {
                    break;
                }
                for(int i = 0; i < width; ++i) {
                    int ii = i + x;
                    if(ii < 0) {
                        continue;
                    }
                    if(ii >= Owner.Footprint.x) {
                        break;
                    }
                    this.pathMesh[ii, jj] = resetWeight;
                }
            }
        }

        /// <summary>
        /// No bounds check: x must be below Footprint.x and y below Footprint.y, or the array
        /// access throws.
        /// </summary>
        public byte GetPathMeshValue(int x, int y) {
            return this.pathMesh[x, y];
        }

        //------------------------------------------------------------------------------
        public void ClearPathMesh(byte weight) {
            for(int j = 0; j < Owner.Footprint.y; ++j) {
                for(int i = 0; i < Owner.Footprint.x; ++i) {
                    pathMesh[i, j] = weight;
                }
            }
        }

        //------------------------------------------------------------------------------
        public bool GetRandomTile(out Vector2 randTile, byte weight = 23) {
            var allWalkables = new List<Vector2>();
            Vector2 originalTile = Owner.Tile;
            randTile = Vector2.zero;
            for(int j = 0; j < Owner.Footprint.y; ++j) {
                for(int i = 0; i < Owner.Footprint.x; ++i) {
                    if(this.pathMesh[i, j] > weight) {
                        // not walkable
                    } else {
                        allWalkables.Add(new Vector2(i, j) + originalTile);
                    }
                }
            }
            if(allWalkables.Count == 0) {
                return false;
            }
            // The int overload of Random.Range excludes its maximum, so the index always falls in
            // 0..Count-1.
            randTile = allWalkables[UnityEngine.Random.Range(0, allWalkables.Count)];
            return true;
        }

        //------------------------------------------------------------------------------
        public bool ContainsEntireFootprint(Vector2 tile, Vector2 footprint) {
            Vector2 thisTile = this.Owner.Tile;
            return tile.x >= thisTile.x && tile.y >= thisTile.y && (tile.x + footprint.x) < (thisTile.x + Owner.Footprint.x) &&
                (tile.y + footprint.y) < (thisTile.y + Owner.Footprint.y);
        }

        //------------------------------------------------------------------------------
        public List<Entity> GetClearableEntities() {

            // Builds a new list on each call from the entities registered under the owner's
            // InstanceId.
            List<Entity> clearables = new List<Entity>();

            Service.Get<Location>().ForEachEntityInChunk(this.Owner.InstanceId, (entity) => {
                if(entity.IsClearable) {
                    clearables.Add(entity);
                }
            });

            return clearables;
        }

        //------------------------------------------------------------------------------
        public void ShowUnlockScreen() {
            var menu = this.Owner.GetModule<EntityContextMenuModule>();
            // Opens only for a locked chunk that has no context menu open; any ChunkContextMenu
            // already shown is closed first, so one is visible at a time.
            if(this.Item.IsLocked && menu.ContextMenu == null) {
                Service.Get<GamePlayer>().ContextMenuTarget = this.Owner;

                var screen = Service.Get<ScreenManager>().GetScreen<ChunkContextMenu>();
                if(screen != null) {
                    screen.Close(false);
                }

                var chunkScreen = new ChunkContextMenu(this.Owner, this.Item);
                // OnContextMenuClosed receives the screen's modal result and decides whether to
                // start the unlock.
                chunkScreen.OnModalResult += OnContextMenuClosed;
                chunkScreen.Load();

                // Centres the camera on the chunk as the menu opens.
                MoveCameraToVisualFocusPoint();
            }
        }

        /// <summary>
        /// Same value as Item.IsLocked; the chest indicator methods read it.
        /// </summary>
        public bool Locked{
            get{return this.Item.IsLocked;}
        }


        //------------------------------------------------------------------------------
        private void OnContextMenuClosed(object result, object cookie) {
            // A null result means the menu closed without a choice; any other result is cast to
            // bool.
            if(result == null) {
                return;
            }
            // The unlock can only start from Ready, so a chunk already unlocking or awaiting
            // collection is left alone.
            if(Owner.StateMachine.CurrentState != EntityState.Ready) {
                Log.Info("skipping chunk unlock start command on {0} because it is not in state Ready (its in {1})", Owner.UID, Owner.StateMachine.CurrentState.ToString());
                return;
            }
            if((bool)result == true) {
                // A command still awaiting its response blocks a second one.
                if(this.pendingEntityStartCommand == null) {
                    if(this.Item.CanUnlock) {

                        EntityStateMachineModule stateMachineModule = this.Owner.GetModule<EntityStateMachineModule>();
                        long entityId = stateMachineModule.Entity.ServerInstanceId;
                        string playerId = Service.Get<GamePlayer>().PlayerId;

                        // The response clears the pending command whatever its status; only status
                        // 0 fires RESOURCE_DRAGGED_ON_ENTITY and starts the local action, while
                        // any other status is logged and the chunk stays in Ready.
                        pendingEntityStartCommand = new PlayerEntityStartCommand(entityId, playerId, (response) =>
                        {
                                pendingEntityStartCommand = null;
                                if (response.Status == 0)
                                {
                                    Service.Get<GameEvents>().FireEvent(GameEventType.RESOURCE_DRAGGED_ON_ENTITY, stateMachineModule.Item.Uid);
                                    stateMachineModule.StartAction();
                                }
                                else
                                {
                                    Log.Error("EntityChunkModule.OnContextMenuClosed: PlayerEntityStartCommand failed status {0} for {1}", response.Status, this.Owner.UID);
                                }
                        });
                        Service.Get<IServerAPI>().Sync(pendingEntityStartCommand);
                    }

                    else{
                        // When the unlock cannot be paid, the not-enough screen is shown for the
                        // item's cost instead of sending a command.
                        UXUtils.ShowNotEnoughScreen(this.Item.Item.Cost, this.Item.Item.Uid, true);
                    }
                }else{
                    Log.Info("ignoring duplicate PlayerEntityStartCommand to unlock chunk {0}", this.Owner.UID);
                }
            }
        }

        //------------------------------------------------------------------------------
        public void MoveCameraToVisualFocusPoint() {
            Service.Get<LocationCamera>().MoveTo(this.Owner.EntityCenterWorld);
        }

        private void SetLockedCallback(string newState) {
            // A scalar value of "0" means unlocked; any other value means locked.
            var locked = (newState != "0");
            // Updates that match the current state stop here; real changes pass showTransition as
            // true, so the shroud animates instead of jumping.
            if(this.Item.IsLocked == locked) {
                return;
            }
            this.SetLocked(locked, true);
        }

        //---------------------------------------------------------------------
        private void SetLocked(bool newState, bool showTransition =false) {
            // Only a successful Item.Lock or Item.Unlock rewrites the path mesh and raises
            // CHUNK_UNLOCKED; the shroud, the contained entities and the collider are refreshed
            // from Item.IsLocked either way.
            bool success = false;

            if(newState == false) {
                success = this.Item.Unlock();
            } else {
                success = this.Item.Lock();
            }

            if(success) {
                if(newState) {
                    this.ClearPathMesh(255);
                } else {
                    this.ClearPathMesh(PathTypeManager.ChunkDefaultWeight);
                    Service.Get<GameEvents>().FireEvent(GameEventType.CHUNK_UNLOCKED, this.Item.Item.Uid, this.Owner.InstanceId);
                }
            }

            this.UpdateShroudLockedState(showTransition);
            this.UpdateEntitiesLockedState();

            EntityFootprintModule footprintModule = this.Owner.GetModule<EntityFootprintModule>();
            if(footprintModule != null){
                // The footprint collider is active only while the chunk is locked.
                footprintModule.ColliderEnabled = this.Item.IsLocked;
            }
        }

        //------------------------------------------------------------------------------
        [System.Diagnostics.Conditional("PRINCESS_PERF_PROFILING")]
        public void ForceSetLocked(bool state, bool showTransition) {}

        //------------------------------------------------------------------------------
        private void UpdateEntitiesLockedState() {
            // The lock state is read once and applied to every entity in the chunk; on unlock each
            // also gets input re-enabled and adds its path mesh to the world, and locking does not
            // undo those two steps.
            bool locked = this.Item.IsLocked;
            Service.Get<Location>().ForEachEntityInChunk(Owner.InstanceId, (entity) => {
                entity.UpdateLockedState(locked, true);
                if(!locked) {
                    entity.SetUserInputEnabled(true);
                    entity.AddPathMeshToWorld();
                }
            });
        }

        //------------------------------------------------------------------------------
        private void UpdateShroudLockedState(bool showTransition) {
            // Returns early until the scene object has an Animator; OnSceneObjectLoaded and
            // OnVisibilityChanged apply the state again later.
            Animator animator = this.Owner.UnityObject.Animator;
            if(animator == null) {
                return;
            }

            var stateMachine = this.Owner.GetModule<EntityStateMachineModule>();
            // IsUnlocking is true only while the chunk is still locked and its state machine is in
            // Action or Collect; when showTransition is false the JumpToState trigger is also set.
            bool unlocking = this.Item.IsLocked &&
                (stateMachine.CurrentState == EntityState.Action ||
                stateMachine.CurrentState == EntityState.Collect);
            animator.SetBool("IsLocked", this.Item.IsLocked);
            animator.SetBool("IsUnlocking", unlocking);

            if(!showTransition) {
                animator.SetTrigger("JumpToState");
            }
        }

        //------------------------------------------------------------------------------
        private void UpdateIpUnlockVisuals() {
            // The "ipunlock" child, searched for recursively, is shown only when the state machine
            // has a sequence carrying the IP unlock tag; a missing child is ignored.
            bool showVisual = false;
            if(this.Owner.HasStateMachine && this.Owner.StateMachine.HasSequence && this.Owner.StateMachine.HasIpUnlockTag) {
                showVisual = true;
            }

            Transform ipunlock = Utilities.FindChildRecursive(this.Owner.UnityObject.Xform, "ipunlock");
            if(ipunlock != null) {
                ipunlock.gameObject.SetActive(showVisual);
            }
        }

        //------------------------------------------------------------------------------
        public bool Contains(Vector2 tile) {
            // Inclusive bounds from the item's footprint; e.g. a chunk at (20, 40) with a 4 by 3
            // footprint contains x 20..23 and y 40..42.
            Vector2 footprint = this.Owner.Item.Footprint;
            Vector2 iTile = this.Owner.Tile;
            return tile.x >= iTile.x && tile.y >= iTile.y && tile.x <= iTile.x + footprint.x - 1 && tile.y <= iTile.y + footprint.y - 1;
        }

        //------------------------------------------------------------------------------
        void OnSceneObjectLoaded() {
            // A freshly loaded scene object gets the shroud state without a transition.
            this.UpdateShroudLockedState(false);
            UpdateIpUnlockVisuals();
        }

        private void OnVisibilityChanged(bool visible) {
            Vector3 pos = Owner.Position;
            Vector2 tile = new Vector2((int)pos.x, (int)pos.z);

            // Becoming visible restores the shroud and the ipunlock visual and creates indicators;
            // becoming hidden removes only the chest indicators.
            if(visible) {
                this.UpdateShroudLockedState(false);
                UpdateIpUnlockVisuals();

                DisplayTimerIndicator();
                this.DisplayTreasureChestIndicators();

                } else {
                this.DestroyTreasureChestIndicators();
            }
        }

        //-------------------------------------------------------
        private void DisplayTimerIndicator() {

            //-- Create the indicator if the chunk is being unlocked or is ready to unlock.

            if(Owner.StateMachine.activeAction != null && Owner.StateMachine.TimeToCompleteCurrentAction > 0) {

                // The unlock indicator is created while an action is active with time left,
                // otherwise the completed indicator if the chunk is ready to collect, and neither
                // in any other case.
                this.Item.CreateChunkUnlockIndicator();

            } else if(Owner.IsReadyToCollect) {

                this.Item.CreateChunkCompletedIndicator();

            }

        }

        private void DisplayTreasureChestIndicators() {

            var chunkModule = this.Owner.GetModule<EntityChunkModule>();

            // Indicators are made only in unlocked chunks: chests in Ready get ChestLocked, chests
            // in Action get ChestUnlocking, and other states get none.
            if(chunkModule != null) {
                if(!chunkModule.Locked) {
                    var contents = this.GetClearableEntities();
                    if(contents.Count > 0) {

                        foreach(Entity entity in contents) {
                            if(entity.IsChest) {

                                var indicatorModule = entity.GetModule<EntityIndicatorModule>();

                                if(indicatorModule != null) {

                                    if(entity.StateMachine.CurrentState == EntityState.Ready) {

                                        indicatorModule.CreateTreasureChestIndicator(EntityIndicatorModule.IndicatorState.ChestLocked);

                                    } else if(entity.StateMachine.CurrentState == EntityState.Action) {

                                        indicatorModule.CreateTreasureChestIndicator(EntityIndicatorModule.IndicatorState.ChestUnlocking);

                                    }
                                }
                            }

                        }
                    }
                }
            }
        }

        private void DestroyTreasureChestIndicators() {

            var chunkModule = this.Owner.GetModule<EntityChunkModule>();
            if(chunkModule != null) {
                if(!chunkModule.Locked) {
                    var contents = this.GetClearableEntities();
                    if(contents.Count > 0) {
                        foreach(Entity entity in contents) {

                            // Removes the chest indicator from every clearable entity in Ready or
                            // Action, not only chests; when the chunk is locked nothing is
                            // removed.
                            if(entity.StateMachine.CurrentState == EntityState.Ready || entity.StateMachine.CurrentState == EntityState.Action) {

                                var indicatorModule = entity.GetModule<EntityIndicatorModule>();

                                if(indicatorModule != null) {
                                    indicatorModule.DestroyTreasureChestIndicator();
                                }

                            }

                        }
                    }
                }
            }
        }

        #endregion

    }

}
