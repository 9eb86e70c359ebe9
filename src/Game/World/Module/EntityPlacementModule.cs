/*
 * Lets the player move an entity in the world, buy one, or bring one out of storage by dragging
 * it, then confirms the placement with the server. EnterPlacementMode sets the edit visuals,
 * collider layers and edit screen, and starts a drag, a drop or an in-place edit depending on the
 * flags. BeginUserDrag, UserDrag and EndUserDrag move the entity while the player's shared
 * footprint follows its tile. ExitPlacementMode then branches to a purchase or a move, and each
 * ends in PlacementComplete, which finishes the path mesh and state on success. The footprint's
 * position, not the entity's, decides where a drop lands.
 */
using Princess.Game.Cameras;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World.EntityStates;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Princess.Game.World.Module
{
    public class EntityPlacementModule : Module<Entity>
    {
        public delegate void PlacementHandler();
        /// <summary>
        /// Offset of a locked reward character from its owner, keyed by that character's instance
        /// id, so the character can be moved with the owner after a drop.
        /// </summary>
        private struct PositionOffsetData
        {
            public int instanceId;
            public Vector3 offset;
        }

        public enum CollisionType
        {
            SameContentGroup,
            DifferentContentGroup,
            LockedChunk
        }

        /// <summary>
        /// Starts true. Changes made through the property fire a collision-change event, but
        /// HandleMoveOnExit writes this field directly.
        /// </summary>
        private bool isPlacementValid = true;

        //Drag start positions
        private Vector3 dragStart;
        /// <summary>
        /// Entity position when the drag began; UserDrag adds the pointer's ground-plane
        /// displacement to it.
        /// </summary>
        private Vector3 entityDragStart;

        //Store entity structure positioning if it's also attached to another entity
        private List<PositionOffsetData> attachedPositionOffsets = new List<PositionOffsetData>();

        /// <summary>
        /// Position on entering placement mode. It is used to restore the entity after a failed
        /// move, to tell whether the entity moved, and to find the path mesh to remove.
        /// </summary>
        private Vector3 editModeStartPosition = new Vector3();

        public event PlacementHandler Dropped;
        public event PlacementHandler Pickedup;

        private GameObject placementObject = null;

        /// <summary>
        /// Set from the PurchaseOnPlace flag on each EnterPlacementMode; it chooses the purchase
        /// branch in ExitPlacementMode.
        /// </summary>
        private bool purchaseOnPlace = false;

        private EntityEditScreen editScreen;
        public Vector2 StartTile
        {
            get { return GameWorld.GetTilePosition(editModeStartPosition); }
        }

        /// <summary>
        /// Set after a successful purchase so that the next time the entity becomes visible, a
        /// building under construction plays its outline trail once.
        /// </summary>
        private bool showPlacementPurchaseEffect = false;

        public bool PurchaseOnPlace
        {
            get { return purchaseOnPlace; }
        }

        public bool RemoveFromStorageOnPlace { get; private set; }

        public float EntityPickupAmount { get; private set; }
        public bool PlacementModeActive { get; private set; }

        /// <summary>
        /// Records that EnterPlacementMode cleared the owner's task-busy state, so it can be set
        /// again on exit or when the placement model is cleared.
        /// </summary>
        private bool setTaskBusyOnDrop;

        public bool IsPlacementValid
        {
            get
            {
                return isPlacementValid;
            }
            set
            {
                // Assigning the current value again is ignored, so the event fires only on a real
                // change.
                if (value == IsPlacementValid)
                {
                    return;
                }
                isPlacementValid = value;

                GameEvents events = Service.Get<GameEvents>();
                events.FireEvent(GameEventType.EDIT_ENTITY_COLLISION_CHANGE, value);
            }
        }

        public bool Dragging { get; private set; }

        public override void Attach()
        {
            // Attaching to an object outside the default layer throws before any handler is
            // subscribed.
            if( Owner.UnityObject.Layer != Constants.Layer.DEFAULT_LAYER )
            {
                throw new InvalidOperationException("We assume only entities can be have this module and they should always be in the default layer!");
            }
            // set all the sceneobject children to the collision layer so that we can handle dragging and hit tests.
            UnityUtils.SetLayerRecursively(Owner.UnityObject.RootObject, Constants.Layer.DEFAULT_LAYER);

            // Height the transform is raised by in Pickup.
            EntityPickupAmount = 4f;
            Owner.OnStateChangeEvent += OnStateChange;

            // Track when the SceneObject is loaded
            Owner.OnSceneObjectLoaded += Owner_OnSceneObjectLoaded;
            Owner.OnVisibilityChanged += Owner_OnVisibilityChanged;
        }

        private void Owner_OnVisibilityChanged(bool visible)
        {
            if (visible)
            {
                // Do this again just in case it was un-done by the asset changing
                UpdateSceneObject();
                InitializeBuildingConstructionIndicator();

                // The one-shot purchase flag is cleared on every visible event, whether or not the
                // trail played.
                if (Owner.IsBuilding && Owner.IsConstructState && showPlacementPurchaseEffect)
                {
                    PlayConstructOutlineTrail();
                }
                showPlacementPurchaseEffect = false;
            }
        }

        public override void Detach()
        {
            Owner.OnStateChangeEvent -= OnStateChange;
            Owner.OnSceneObjectLoaded -= Owner_OnSceneObjectLoaded;
            Owner.OnVisibilityChanged -= Owner_OnVisibilityChanged;
            RemoveEditScreen();
        }

        private void Owner_OnSceneObjectLoaded()
        {
            UpdateSceneObject();
        }

        /// <summary>
        /// Re-applies the edit-mode collider layer and scale to a newly loaded scene object;
        /// outside placement mode it does nothing.
        /// </summary>
        private void UpdateSceneObject()
        {
            if (!PlacementModeActive)
            {
                return;
            }

            if (Owner.InputCollider != null)
            {
                Owner.InputCollider.gameObject.layer = Constants.Layer.ENTITY_EDIT_MODE_LAYER;
            }
            // Same factors as EnterPlacementMode uses; ExitPlacementMode resets them to (1, 0).
            Owner.SetAllCollidersScaleFactors(1f, 15f);
        }

        /// <summary>
        /// The Action state rebuilds the construction indicator and the Collect state advances it
        /// to the next mesh. Both are deferred one frame and re-check Owner, since the entity may
        /// be gone by then.
        /// </summary>
        private void OnStateChange(object sender, OnEntityStateChangeEventArgs args)
        {
            if (args.currentState == EntityState.Action)
            {
                Service.Get<GameEvents>().RunNextFrame(() =>
                {
                    InitializeBuildingConstructionIndicator();
                    if (Owner != null)
                    {
                        Owner.UpdatePatchAnimation();
                    }
                });
            }

            if (args.currentState == EntityState.Collect)
            {
                Service.Get<GameEvents>().RunNextFrame(() =>
                    {
                        AdvanceBuildingConstructionIndicator();
                        if (Owner != null)
                        {
                            Owner.UpdatePatchAnimation();
                        }
                    });
            }
        }

        /// <summary>
        /// Initializes the construction-progress mesh inside the entity's prefab root. Only applies to buildings under construction.
        /// </summary>
        private void InitializeBuildingConstructionIndicator() 
        {
            if (Owner == null)
            {
                return;
            }

            // We only care if we're a construct item
            if (Owner.IsBuilding && Owner.IsConstructState)
            {
                var sm = Owner.GetModule<EntityStateMachineModule>();
                if (sm != null)
                {
                    // The indicator is only touched once the state machine is initialized, which
                    // PlacementComplete does for a newly placed entity.
                    if (sm.CurrentState != EntityState.Uninitialized)
                    {
                        Owner.StateMachine.ItemInstance.CreateBuildingConstructionIndicator();
                    }                    
                }                
            }
        }

        /// <summary>
        /// Replaces the construction-progress mesh inside the entity's prefab root with the next mesh in sequence. Only applies to buildings under construction.
        /// </summary>
        private void AdvanceBuildingConstructionIndicator()
        {
            if (Owner == null)
            {
                return;
            }

            // We only care if we're a construct item
            if (Owner.IsBuilding && Owner.IsConstructState)
            {
                var sm = Owner.GetModule<EntityStateMachineModule>();
                if (sm != null)
                {
                    if (sm.CurrentState != EntityState.Uninitialized)
                    {
                        Owner.StateMachine.ItemInstance.ReplaceBuildingConstructionIndicator();
                    }
                }
            }
        }

        /// <summary>
        /// Starts dragging the entity, picking it up first if requested and the placement is valid.
        /// </summary>
        public void BeginUserDrag(Vector2 screenPosition, Vector3 groundPosition, bool pickup = true)
        {
            // Calling this again while dragging keeps the original start points.
            if (Dragging)
            {
                return;
            }

            dragStart = groundPosition;
            entityDragStart = Owner.Position;

            // When the placement is invalid the entity is not lifted again; only the drag starts.
            if (IsPlacementValid)
            {
                if(pickup)
                {
                    Pickup();
                }
            }

            Dragging = true;
        }

        public void UserDrag(Vector2 screenPosition, Vector3 groundPosition)
        {
            if ( Dragging == false) 
            {
                return;
            }

            Vector3 currentDragPosition = groundPosition;

            // don't allow anything to get into the sky!
            Vector3 moveTo = dragStart - currentDragPosition;
            // Only the horizontal offset is kept. Example: a drag started at ground (10,0,10) with
            // the pointer now at (12,0,15) gives moveTo (-2,0,-5), so the entity moves to
            // entityDragStart + (2,0,5) at its own height.
            moveTo = new Vector3(moveTo.x, 0, moveTo.z);
            var sqrMagnitude = moveTo.sqrMagnitude;

            // Pointer offsets from the drag start below sqrt(0.1), about 0.32 units, leave the
            // entity where it is.
            if (sqrMagnitude > 0.1f && Owner.UnityObject != null)
            {
				Vector2 previousTile = GameWorld.GetTilePosition(Owner.Position);
                Owner.Position = entityDragStart - moveTo;
				Vector2 currentTile = GameWorld.GetTilePosition(Owner.Position);		//Only update the footprint when we've just entered a new tile,
				if (previousTile != currentTile)						//for example when going from 1,1 to 1,2.

                {
                    // The shared footprint is placed again under the entity; Drop later snaps the
                    // entity to this footprint's position.
                    FootprintObject footprint = Service.Get<GamePlayer>().FootprintObject;
                    if (footprint != null)
                    {
                        footprint.Place(Owner, true);
                    }
                }                
            }
        }

        public void EndUserDrag(bool success = true)
        {
            Dragging = false;

            LocationCamera locationCamera = Service.Get<LocationCamera>();
            if (locationCamera != null)
            {
                locationCamera.AutoPanning = false;
            }

            // With an invalid placement the entity stays lifted with edit visuals on, and is
            // neither dropped nor refocused.
            if (!IsPlacementValid)
            {
                return;
            }

            Drop();

            MoveOwnerOnScreen();
        }

        private void MoveOwnerOnScreen()
        {
            LocationCamera locationCamera = Service.Get<LocationCamera>();
            if (locationCamera == null)
            {
                return;
            }

            locationCamera.AutoPanning = false;

            // use the entity's footprint size to determine if we need to zoom out or not
            float zoomWidth = Math.Max(Owner.FootprintV3.z, Owner.FootprintV3.x);
            // Example: a footprint of 20 by 10 gives zoomWidth 20 and a zoom-out of 20 / 395,
            // about 0.05.
            float zoomAmt = zoomWidth / 395f;
            locationCamera.ZoomOut(zoomAmt);

            //move the camera to focus on the entity
            Vector3 footprintCenterPosition = Owner.Position + Owner.FootprintCenter;
            Vector2 footprintCenterScreenPosition = UXUtils.WorldToScreenPosition(footprintCenterPosition);
            Vector2 screenCenter = new Vector2(Screen.width / 2, Screen.height / 2);

            //calculate when we want to adjust to center on the selected entity
            float refocusThreshold = Screen.height * 0.25f;

            // Example: on a screen 1080 pixels high, the camera recentres only if the footprint
            // centre is 270 pixels or more from the screen centre.
            if ((footprintCenterScreenPosition - screenCenter).magnitude >= refocusThreshold)
            {
                locationCamera.MoveTo(footprintCenterPosition);
            }
        }

        /// <summary>
        /// Pickup turns these visuals on and Drop turns them off through DisableEditVisuals, which
        /// undoes each step here.
        /// </summary>
        private void EnableEditVisuals( bool hideVisualFootprint = true)
        {
            if (hideVisualFootprint)
            {
                Owner.HideVisualFootprint(true);
            }
            
            ShowCollisionFootprint();

            Owner.PlayBounce();

            // Turn off shadows since we don't want them in edit mode
            Owner.SceneObject.ShadowVisible = false;

            SetTasksVisible(false);

            // Stores the reward character's offset before hiding it, so ShowAttached can move the
            // character with the entity.
            HideAttached();
        }

        private void DisableEditVisuals()
        {
            SetTasksVisible( true );

            HideCollisionFootprint();
            
            Owner.ShowVisualFootprint();

            Owner.PlayBounce();

            // Turn shadows back on now that we're leaving edit mode
            Owner.SceneObject.ShadowVisible = true;

            ShowAttached();
        }

        private void Pickup(bool hideVisualFootprint = true)
        {
            Transform xform = Owner.Xform;

            // Need to raise height so the z-plane bias can work
            xform.position += new Vector3( 0 , EntityPickupAmount, 0);

            // hideVisualFootprint is false only when DropOnEnter finds an invalid placement.
            EnableEditVisuals( hideVisualFootprint );

            if (Pickedup != null)
            {
                Pickedup();
            }
        }

        private void Drop()
        {
            Dragging = false;
            Transform xform = Owner.Xform;
            // Flattens the raised height first, then snaps the entity to the footprint, which
            // tracked the tile reached during the drag.
            xform.position = new Vector3(xform.position.x, 0, xform.position.z);

            Owner.Position = Service.Get<GamePlayer>().FootprintObject.Position;

            DisableEditVisuals();

            if (Dropped != null)
            {
                Dropped();
            }
        }

        private void SetTasksVisible(bool visible)
        {
            Transform tasksRoot = Owner.CharacterAttach;
            if (tasksRoot != null && tasksRoot.gameObject != null)
            {
                tasksRoot.gameObject.SetActive(visible);
            }
        }

        private void HideAttached()
        {
            // An id of 0 means no reward character is linked; only a locked character is hidden
            // and tracked.
            if (Owner.RewardCharacterServerId != 0L)
            {
                Entity attached = Service.Get<Location>().GetEntityByServerInstanceId(Owner.RewardCharacterServerId);
                if (attached != null && attached.IsCharacterLocked)
                {
                    attachedPositionOffsets.Add(new PositionOffsetData()
                    {
                        instanceId = attached.InstanceId,
                        offset = attached.Position - Owner.Position
                    });

                    attached.SetModelVisible(false);
                }
            }
        }

        /// <summary>Handles positioning and visibility of an Entity's reward character during drop of that Entity.</summary>
        private void ShowAttached()
        {
            if (Owner.RewardCharacterServerId != 0L)
            {
                Entity attached = Service.Get<Location>().GetEntityByServerInstanceId(Owner.RewardCharacterServerId);
                if (attached != null && attached.IsCharacterLocked)
                {
                    // Example: an owner at (10,0,10) with its character at (12,0,10) stores the
                    // offset (2,0,0); after the owner is dropped at (20,0,5), the character goes
                    // to (22,0,5). Only the first matching entry is used and removed.
                    for (int i = 0; i < attachedPositionOffsets.Count; i++)
                    {
                        PositionOffsetData posData = attachedPositionOffsets[i];
                        if (posData.instanceId == attached.InstanceId)
                        {
                            attached.Position = Owner.Position + posData.offset;
                            attachedPositionOffsets.Remove(posData);
                            break;
                        }
                    }

                    attached.SetModelVisible(true);
                }                
            }
        }

        private void ToggleExternalTaskVisibility(bool visible)
        {
            // Only exterior tasks with assets are toggled. EnterPlacementMode hides them, and
            // PlacementComplete shows them again except for purchases and storage placements.
            if (Owner != null && Owner.ActiveTasks != null && Owner.ActiveTasks.Values != null)
            {
                foreach(TaskItem.Instance task in Owner.ActiveTasks.Values)
                {
                    if (task.IsExteriorTask && task.TaskAssets != null)
                    {
                        task.TaskAssets.ToggleTaskVisuals(visible, task);
                    }
                }
            }
        }       

        public void EnterPlacementMode(EntityEditModeData data)
        {
            if (data == null)
            {
                Log.Error("EnterPlacementMode data is null!");
                return;
            }

            PlacementModeActive = true;

            // Both flags are read again on every entry and decide which branch runs on exit.
            purchaseOnPlace = data.HasFlag( EntityEditFlags.PurchaseOnPlace ) ;
            RemoveFromStorageOnPlace = data.HasFlag( EntityEditFlags.RemoveFromStorageOnPlace );
            ToggleExternalTaskVisibility(false);

            //Update entity's Activeness
            if (Owner.InputCollider != null && Owner.InputCollider.gameObject != null)
                Owner.InputCollider.gameObject.layer = Constants.Layer.ENTITY_EDIT_MODE_LAYER;
            Owner.SetAllCollidersScaleFactors(1f, 15f);

            // Set Footprint Drag position
            FootprintObject footprint = Service.Get<GamePlayer>().FootprintObject;
            if (footprint != null)
            {
                // The footprint is snapped to the world position of the entity's current tile, so
                // a drop without movement lands on that tile.
                footprint.Position = GameWorld.GetWorldPosition(GameWorld.GetTilePosition(Owner.Position));
            }

            // Store Info
            editModeStartPosition = Owner.Position;

            // DropOnEnter places the entity at once when valid, and otherwise leaves it lifted
            // without hiding its visual footprint. EditInPlace only bounces and refocuses. The
            // default starts a drag from the touch and lifts the entity if its placement is valid.
            if( data.HasFlag(EntityEditFlags.DropOnEnter) )
            {
                ShowCollisionFootprint();
                if (IsPlacementValid)
                {
                    Drop();
                }
                else
                {
                    Pickup( false );
                }
            }
            else if( data.HasFlag( EntityEditFlags.EditInPlace ) )
            {
                Owner.PlayBounce();
                MoveOwnerOnScreen();
            }
            else
            {
                BeginUserDrag( data.TouchScreenPosition, data.TouchGroundPosition );
            }

            // Created once and kept across later entries until PlacementComplete or Detach closes
            // it.
            if (editScreen == null)
            {
                editScreen = new EntityEditScreen(Owner, footprint.transform, data.HasFlag(EntityEditFlags.CanStore), data.HasFlag(EntityEditFlags.PlaceFromIAPStore));
                editScreen.Load();
            }

            // Create the Placement Mesh Prototype
            if ( data.HasFlag(EntityEditFlags.ShowPlacementPrefab) )
            {
				// For purchases and storage placements, PlacementComplete swaps this placeholder
				// back to Owner.AssetName.
				if (string.IsNullOrEmpty(Owner.Item.PlaceArt))
				{
					Log.Error("Missing placement art for: {0}", Owner.UID);
				}
				else
				{
					Owner.SceneObject.SetPrefab("Art/Prefab/Entity/" + Owner.Item.PlaceArt, true);
				}
            }

            //show the movement particles if applicable
            EntityPlacementEffectsModule effectsModule = Owner.GetModule<EntityPlacementEffectsModule>();
            if (effectsModule != null)
            {
                effectsModule.ShowMovementParticles();
            }

            if (Owner.AnimationRoot != null)
            {
                // Task-busy is cleared only if it was set, and the flag lets ExitPlacementMode or
                // ClearPlacementModel set it again.
                if (Owner.IsTaskBusySet())
                {
                    setTaskBusyOnDrop = true;
                    Owner.SetTaskBusy(false);
                }

                SetTransparency(true);
            }
        }

        private void SetModelActive(bool active)
        {
            if (Owner.AnimationRoot == null || Owner.AnimationRoot.gameObject == null)
            {
                return;
            }

            Owner.AnimationRoot.gameObject.SetActive(active);
        }

        public void ExitPlacementMode(bool canPlaceIt)
        {
            Dragging = false;
            PlacementModeActive = false;

            //handle edit entity's visuals
            Owner.HideVisualFootprint(canPlaceIt == false);

            //Reset Active Collider Scale
            Owner.SetAllCollidersScaleFactors(1f, 0f);

            if (Owner.InputCollider != null)
            {
                Owner.InputCollider.gameObject.layer = Constants.Layer.DEFAULT_LAYER;
            }

            // Purchases clear transparency here only for decor and clearable types and do not
            // restore task-busy; moves restore both before HandleMoveOnExit.
            if (purchaseOnPlace)
            {
                if (Owner.Item.EntityType == "et_decor" || Owner.Item.EntityType == "et_clearable") 
                {
                    SetTransparency(false);
                }

                HandlePurchaseOnExit(canPlaceIt);
            }
            else
            {
                if(setTaskBusyOnDrop)
                {
                    setTaskBusyOnDrop = false;
                    Owner.SetTaskBusy(true);
                }
                SetTransparency(false);
                HandleMoveOnExit( canPlaceIt );
            }
        }

        private void SetTransparency(bool makeTransparent)
        {
            if (Owner.SceneObject == null)
            {
                return;
            }

            Owner.SceneObject.IsTransparent = makeTransparent;
        }

        private void RemoveEditScreen()
        {
            if (editScreen != null)
            {
                editScreen.Close();
                editScreen = null;
            }
        }

        private void PlacementComplete(bool success)
        {
            RemoveEditScreen();

            // Purchase and storage placements leave exterior tasks hidden.
            if(!purchaseOnPlace && !RemoveFromStorageOnPlace )
            {
                ToggleExternalTaskVisibility(true);
            }

            // On failure it stops after closing the edit screen; the callers destroy or restore
            // the entity themselves.
            if (!success)
            {
                return;
            }

			Owner.ShowVisualFootprint();

			if( purchaseOnPlace || RemoveFromStorageOnPlace )
			{
				Owner.SceneObject.SetPrefab(Owner.AssetName, true);
			}

            // Moves the path mesh: it is removed at the start tile's footprint, then added at the
            // current position.
            if (Owner.PathMeshAddedToWorld)
            {
                Vector2 position = GameWorld.GetTilePosition( editModeStartPosition );
                Service.Get<Location>().RemovePathMesh( position, Owner.Footprint );
            }
            Owner.AddPathMeshToWorld();      

            EntityStateMachineModule stateMachine = Owner.GetModule<EntityStateMachineModule>();
            // An entity placed for the first time starts its state machine and its action here.
            if (stateMachine != null && stateMachine.CurrentState == EntityState.Uninitialized)
            {
                stateMachine.InitStateMachine();
                stateMachine.TryStartAction();
            }

            Owner.PlayBounce();

            EntityStateMachineModule sm = Owner.GetModule<EntityStateMachineModule>();
            if (sm == null)
            {
                Log.Warning("UNABLE TO GET ENTITY STATE MACHINE MODULE FROM ENTITY ------>PlacementComplete");
                return;
            }
            // Ambient sound plays only if the state machine is running after the step above.
            if (sm.CurrentState != EntityState.Uninitialized)
            {
                Owner.SceneObject.PlayAmbientSound();
            }
            
           
        }

        private void HandlePurchaseOnExit(bool canPlaceIt)
        {
            // This method handles the server-side buying and placing.
            IMarketItem item = Owner.Item;

            // With an invalid spot, a missing item or a cost the player cannot pay, it makes no
            // server call; it completes with failure and destroys the new entity.
            if (!canPlaceIt || item == null || !Service.Get<PlayerData>().Has(item.Cost))
            {
                ClearPlacementObjects();
                PlacementComplete(false);
                Owner.Destroy(false);
                return;
            }

            // Adjust position to where the footprint now is
            Vector3 buildFootprintPos = Service.Get<GamePlayer>().FootprintObject.Position;
            Owner.Position = buildFootprintPos;
            Owner.HideVisualFootprint(false);

            // The tile comes from the position just snapped to the footprint.
            int[] tile = GetDropTile();

            string playerId = Service.Get<GamePlayer>().PlayerId;

            var cmd = new PlayerEntityPurchaseAndPlaceCommand(item.Uid, tile, playerId,
                    delegate(PlayerEntityPurchaseAndPlaceResponse response)
                    {
                        // Status 0 means success. Any other value clears the placement objects,
                        // completes with failure and destroys the entity.
                        bool success = response.Status == 0u;
                        if (success)
                        {
                            Owner.UpdateServerInstanceId( response.Entity.Key );
                            Service.Get<ScreenManager>().CreateMultipleDoobers(Owner.SceneObject, response.Rewards());

                            Log.Info("Server API - Successful purchased and placed entity {0}", Owner.ServerInstanceId );
                            Service.Get<GameEvents>().FireEvent(GameEventType.ENTITY_ADDED_TO_WORLD, Owner.UID);
                            
                            if (Owner.Item.EntityType == "et_decor")
                            {
                                Service.Get<GameEvents>().FireEvent(GameEventType.ENTITY_DECOR_ADDED_TO_WORLD, true);
                            }

                            HidePlacementModelWithParticles();

                            Owner.ShowVisualFootprint();

                            // Read by Owner_OnVisibilityChanged to play the construct outline
                            // trail.
                            showPlacementPurchaseEffect = true;
                            Service.Get<Princess.Game.BILogging.BI>().SendPlaceBuildingAction(Owner.UID, Owner.Item.EntityType, Owner.Item.GetEventOrContentGroup, Owner.Item.ContentGroupUnlockLevel.ToString());

                            int amount;
                            string resourceId;
                            Princess.Game.Data.GameData.ScalarOperation operation;
                            // Only the first cost entry feeds the select-purchase log; the full
                            // cost list goes to the currency log.
                            Princess.Game.Data.GameData.ParseReward(item.Cost[0], out amount, out resourceId, out operation);
                            Service.Get<Princess.Game.BILogging.BI>().SendSelectPurchaseAction(Owner.UID, Owner.UID, resourceId, amount);
                            Service.Get<Princess.Game.BILogging.BI>().SendInAppCurrencyActionMultiple(item.Cost, Owner.UID, 1, Owner.Item.GetEventOrContentGroup, "entity_purchase", "consumable");
                        }
                        else
                        {
                            ClearPlacementObjects();
                            Log.Error("Server Api - Too bad there was an error trying to buy an item {0}. Error code: {1}", item.Uid, response.Status);
                        }
                        PlacementComplete(success);
                        if (!success)
                        {
                            Owner.Destroy(false);
                        }
                    });

            // The callback runs later, so the entity waits at the footprint position until the
            // response arrives.
            Service.Get<IServerAPI>().Sync(cmd);
        }

        private void PlayConstructOutlineTrail()
        {
            if (Owner.AnimationRoot != null)
            {
                // A missing node or animation leaves this call without effect.
                Transform trailNode = Owner.AnimationRoot.transform.Find("Model/Outline/outline-trail");
                if (trailNode != null)
                {
                    SimpleAnim anim = trailNode.GetComponent<SimpleAnim>();
                    if (anim != null)
                    {
                        anim.Play();
                    }
                }
            }
        }

        private void HandleMoveOnExit(bool canPlaceIt)
        {
            ClearPlacementObjects();
            FootprintObject footprint = Service.Get<GamePlayer>().FootprintObject;

			if (!canPlaceIt)
			{
				// A moved entity is lifted and dropped back at editModeStartPosition, with the
				// footprint moved there so Drop snaps to it. An entity from storage is destroyed
				// instead.
				if( !RemoveFromStorageOnPlace )
				{
					Pickup(true);
					Owner.Position = editModeStartPosition;

					//move the footprint to the position we want 
					footprint.Position = Owner.Position;

					// Writes the field directly, so no collision-change event fires.
					isPlacementValid = true;
					Drop();
				}

				editModeStartPosition = Vector3.zero;
				PlacementComplete(canPlaceIt);

				if( !canPlaceIt && RemoveFromStorageOnPlace )
				{
					Owner.Destroy( false );
				}
				return;
			}

            // are we moving from storage? Then add a new entity to the world
            if (RemoveFromStorageOnPlace)
            {
                RemoveFromStorage();
            }

            // An unchanged position completes locally with no server call.
            if (footprint.Position != editModeStartPosition)
            {
                Owner.Position = footprint.Position;
                UpdatePositionOnServer(canPlaceIt);
            }
            else
            {
                PlacementComplete(canPlaceIt);
            }
        }

        private void RemoveFromStorage()
        {
            GamePlayer player = Service.Get<GamePlayer>();
            if (player == null)
            {
                return;
            }

            StorageModule playerStorage = player.GetModule<StorageModule>();
            if (playerStorage == null)
            {
                return;
            }

            // remove item from storage database items list
            playerStorage.RemoveFromStorage(Owner.Item);

            // update world UI now that a new entity has been added
            GameEvents events = Service.Get<GameEvents>();
            if (events != null)
            {
                events.FireEvent(GameEventType.ENTITY_ADDED_TO_WORLD, Owner.Item.StorageUid);
            }

            //item may have a character reward
            CharacterModule charModule = player.GetModule<CharacterModule>();
            Location location = Service.Get<Location>();
            GameData gameData = Service.Get<GameData>();
            // Stops unless the item grants a character the player does not own yet and every
            // service needed is available.
            if (!Owner.Item.HasCharacterReward() || charModule == null || charModule.HasCharacter(Owner.Item.CharacterReward) || location == null || events == null || gameData == null)
            {
                return;
            }

            //build the reward character for the newly replaced item
            string characterRewardUid = Owner.Item.CharacterReward;
            CharacterItem characterItem = gameData.GetItem<CharacterItem>(characterRewardUid);
            if (characterItem != null && !characterItem.IsInactiveEventItem)
            {
                int[] dropTile = GetDropTile();
                Vector2 position = new Vector2( dropTile[0], dropTile[1] );
                // The new character goes on the entity's drop tile with rotation 0.
                long serverInstanceId = location.GetServerEntityIdForNewEntity();
                int rotation = 0;
                location.CreateEntity(serverInstanceId, characterRewardUid, position, (float)rotation, (Entity newEntity) =>
                {
                    if (newEntity == null)
                    {
                        return;
                    }

                    // The link is set only for a non-zero id; from then on HideAttached and
                    // ShowAttached track the character.
                    if (serverInstanceId != 0L)
                    {
                        // setup ent-ent connections
                        Owner.RewardCharacterServerId = serverInstanceId;
                    }

                    events.FireEvent(GameEventType.ENTITY_ADDED_TO_WORLD, characterRewardUid);

                }, CreateEntityFlags.None);
            }

        }

        private void UpdatePositionOnServer(bool canPlaceIt)
        {
            SendPlaceEntityCommand(canPlaceIt);
        }

        /// <summary>
        /// Also scheduled from HidePlacementModelWithParticles after a delay, so Owner is checked
        /// here and in HideCollisionFootprint.
        /// </summary>
        private void ClearPlacementObjects()
        {
            HideCollisionFootprint();

            if (placementObject != null)
            {
                ClearPlacementModel();
            }

            if (Owner != null)
            {
                EntityPlacementEffectsModule effectsModule = Owner.GetModule<EntityPlacementEffectsModule>();
                if (effectsModule != null)
                {
                    effectsModule.ClearMovementParticles();
                }
            }
        }

        private void SendPlaceEntityCommand(bool canPlaceIt)
        {
			long serverInstanceId = Owner.ServerInstanceId;
			int[] tile = GetDropTile();
            string playerId = Service.Get<GamePlayer>().PlayerId;

            var cmd = new PlayerEntityPlaceCommand(serverInstanceId, tile, playerId,
                delegate(PlayerEntityPlaceResponse response)
                {
                    // On a non-zero status only an error is logged; PlacementComplete still runs
                    // with canPlaceIt, so the entity keeps its new local position.
                    if (response.Status == 0u)
                    {
                        Service.Get<Princess.Game.BILogging.BI>().SendMoveBuildingAction(Owner.UID, Owner.Item.EntityType, Owner.Item.GetEventOrContentGroup, Owner.Item.ContentGroupUnlockLevel.ToString());
                        Log.Info("Server API - Successfully moved entity ID {0}", Owner.ServerInstanceId);
                        //Show effects that simulate putting entity on the ground
                        EntityPlacementEffectsModule effectsModule = Owner.GetModule<EntityPlacementEffectsModule>();
                        if (effectsModule != null)
                        {
                            effectsModule.CreatePlacementEffect();
                        }

                        Service.Get<GameEvents>().FireEvent(GameEventType.ENTITY_MOVED_IN_WORLD, true, Owner.Item.Uid);

                        if (Owner.Item.EntityType == "et_decor")
                        {
                            Service.Get<GameEvents>().FireEvent(GameEventType.ENTITY_DECOR_MOVED_IN_WORLD, true, Owner.Item.Uid);
                        }
                    }
                    else
                    {
                        Log.Error("Server API - Error while trying to move an entity. Error Code: {0} - {1}", response.Status, response.Reason);
                    }
                    PlacementComplete(canPlaceIt);
                });
            Service.Get<IServerAPI>().Sync(cmd);
        }

        private int[] GetDropTile()
        {
            // Example: a tile position of (3, 7) gives [3, 7]; the int casts truncate any fraction
            // toward zero.
            Vector2 pos = GameWorld.GetTilePosition(Owner.Position);
            return new []{ (int)pos.x, (int)pos.y };
        }

        private void HidePlacementModelWithParticles()
        {
            if (placementObject != null)
            {
                Renderer[] renderers = placementObject.GetComponentsInChildren<Renderer>();
                for (int i = 0; i < renderers.Length; ++i)
                {
                    // keep the poof particle mesh visible
                    if (renderers[i].name == "particle_mesh_poof")
                    {
                        continue;
                    }
                    // All other renderers are disabled, so only the poof stays visible until
                    // ClearPlacementObjects runs.
                    renderers[i].enabled = false;
                }
            }

            EntityPlacementEffectsModule effectsModule = Owner.GetModule<EntityPlacementEffectsModule>();
            if (effectsModule != null)
            {
                effectsModule.ClearMovementParticles();
            }

            if (Owner.IsConstructState)
            {
                Service.Get<Location>().SetConstructionFootprint(Owner.SceneInstanceId);
            }

            // Clears the remaining placement objects after a delay of 4 on the timed-event clock.
            Service.Get<GameEvents>().StartTimedEvent(4f, ClearPlacementObjects);
        }

        private void ClearPlacementModel()
        {
            // destroy the placement object if one was created
            if (placementObject != null)
            {
                // Task-busy is restored here only when a placement object existed.
                if(setTaskBusyOnDrop)
                {
                    setTaskBusyOnDrop = false;
                    Owner.SetTaskBusy(true);
                }

                SetTransparency(false);
                placementObject.transform.SetParent(null);
                GameObject.Destroy(placementObject);
                placementObject = null;
            }
        }

        private void ShowCollisionFootprint()
        {
            GamePlayer player = Service.Get<GamePlayer>();
            FootprintObject footprintObject = player.FootprintObject;

            if (footprintObject == null)
            {
                return;            
            }

            // Places the shared footprint under the entity and makes its collider tall;
            // HideCollisionFootprint undoes both.
            footprintObject.Place(Owner, true);

            EntityFootprintModule footprintModule = Owner.GetModule<EntityFootprintModule>();
            if (footprintModule != null)
            {
                footprintModule.SetColliderTall();
            }
            
        }

        private void HideCollisionFootprint()
        {
            if (Owner == null)
            {
                Log.Warning("Called HideCollisionFootprint when Owner is null!");
                return;
            }

            FootprintObject footprintObject = Service.Get<GamePlayer>().FootprintObject;
            if (footprintObject != null)
            {
                footprintObject.Hide();
            }

            // remove collision area to make mouse drag easier
            EntityFootprintModule footprintModule = Owner.GetModule<EntityFootprintModule>();
            if (footprintModule != null)
            {               
                footprintModule.SetColliderNormal();
            }

        }

        internal void SetPlacementValidity(bool isPlacementValid)
        {
            // Goes through the property, so the collision-change event fires only when validity
            // changes.
            IsPlacementValid = isPlacementValid;
        }
    }
}
