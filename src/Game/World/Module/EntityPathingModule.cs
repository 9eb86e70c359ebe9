/*
 * Moves an entity along a tile path on each PhysicsUpdate, subscribing only while in the Pathing
 * or Stopping state. MoveToTile and MoveToPosition ask Location for a path, take its last element
 * as the first destination and switch to Pathing. Update steps toward each destination and takes
 * the next element once the entity is within one tick's distance. Runs of tiles in another content
 * group are crossed at once with teleport depart and arrive effects. At the end, yaw settles to
 * zero and OnDestinationReached fires with true; a failed path search fires it with false.
 */
using System;
using System.Collections.Generic;
using Princess.Game.Events;
using Princess.Game.Data.Items;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.GUI;
using UnityEngine;

namespace Princess.Game.World.Module
{
	public class EntityPathingModule : Module<Entity>, IDebugGUI
	{
		public delegate void DestinationReachedHandler(EntityPathingModule module, bool pathingSuccess);
		public event DestinationReachedHandler OnDestinationReached;

		private enum PathingState
		{
			Stopped = 0,
			Stopping,
			Pathing,
			Paused,
		}

		/// <summary>
		/// Elements are consumed from the end, so the last element is always the next target; the
		/// list is cleared whenever the state leaves Pathing.
		/// </summary>
		private List<Vector2> currentPath = new List<Vector2>();
		private PathingState state = PathingState.Stopped;
		private Vector3 destinationPosition = Vector3.zero;
		/// <summary>
		/// Prevents Update from being subscribed to PhysicsUpdate twice or removed when it is not
		/// subscribed.
		/// </summary>
		private bool frameUpdateListening = false;
		/// <summary>
		/// World units per second; the move methods set it to ten times the requested speed.
		/// </summary>
		private float worldSpeed = 1.0f;
		private float walkAnimationSpeed;
		/// <summary>
		/// Tile under the owner at Attach; wander targets are picked around this tile, not the
		/// current one.
		/// </summary>
		private Vector2 startingTile;

		string IDebugGUI.DisplayName { get { return "Entity Pathing Module"; } }
		void IDebugGUI.DrawGUI() 
		{
			DebugGUI.Field("State", state.ToString());
			DebugGUI.ToggleField("Listening", frameUpdateListening);
		}

		public bool IsPathing { get { return state == PathingState.Pathing; } }
		
		public override void Attach()
		{
			startingTile = GameWorld.GetTilePosition(Owner.Position);
			walkAnimationSpeed = 1.0f;
        }

		public override void Detach()
		{
			SetState(PathingState.Stopped);
		}

		public void ResetPath()
		{
			currentPath.Clear();
		}
		
		private bool IsTileInContentGroup(Vector2 tile)
		{			
			var tileCG = Service.Get<Location>().ContentGroupForTile(tile);
			// Tiles with no content group, or with the owner item's group, count as inside; only a
			// different nonempty group is excluded.
			if(!string.IsNullOrEmpty(tileCG) && tileCG != Owner.Item.ContentGroup)
			{
				return false;
			}
			
			return true;
		}

		private float GetTilePathPenalty(Vector2 tile)
		{
			// The path search may still route through foreign tiles at a cost of 200 each, while
			// wander picking rejects any nonzero penalty.
			return IsTileInContentGroup(tile) ? 0.0f : 200.0f;
		}

		public bool MoveToTile(Vector2 tile, float speed, float animSpeed)
		{
			bool foundPath = Service.Get<Location>().GetPath(Owner.Tile, tile, 0.1f, ref currentPath, (t) => { return GetTilePathPenalty(t); });
			if (foundPath == true)
			{
				// Tile coordinates are scaled by 10 into world space, so tile (3, 4) becomes the
				// destination (30, 0, 40).
				worldSpeed = speed * 10.0f;
				walkAnimationSpeed = animSpeed;
				
				// A successful search that returns an empty path changes no state and fires no
				// event.
				if (currentPath.Count > 0)
				{
					Vector2 nextTile = currentPath[currentPath.Count - 1];
					currentPath.RemoveAt(currentPath.Count - 1);
					destinationPosition = new Vector3(nextTile.x * 10.0f, 0.0f, nextTile.y * 10.0f);
					
					SetState(PathingState.Pathing);
				}
			}
			else
			{
				// Failure is reported synchronously through the same event with false before
				// returning.
				if (OnDestinationReached != null)
				{
					OnDestinationReached(this, false);
				}
			}
			
			return foundPath;
		}

		public bool MoveToPosition(Vector3 worldPosition, float speed, float animSpeed)
		{
			Vector2 tile = GameWorld.GetTilePosition(worldPosition);
			bool foundPath = Service.Get<Location>().GetPath(Owner.Tile, tile, 0.1f, ref currentPath, (t) => { return GetTilePathPenalty(t); });
			
			if (foundPath == true)
			{
				worldSpeed = speed * 10.0f;
				walkAnimationSpeed = animSpeed;
				if (currentPath.Count > 0)
				{
					// HACK: At this point, we have a list of all the tiles we need to move through, however have no way of adjusting the
					// initial point to start AT our worldPosition. We override the initial point to the correct world position, to ensure
					// we do not get snapping when first starting.
					currentPath[0] = new Vector2(worldPosition.x / 10.0f, worldPosition.z / 10.0f);
					
					Vector2 nextTile = currentPath[currentPath.Count - 1];
					currentPath.RemoveAt(currentPath.Count - 1);
					destinationPosition = new Vector3(nextTile.x * 10.0f, 0.0f, nextTile.y * 10.0f);
				
					SetState(PathingState.Pathing);
				}
			}
			else
			{
				if (OnDestinationReached != null)
				{
					OnDestinationReached(this, false);
				}
			}
			
			return foundPath;
		}

		public void Stop(bool skipStopping = false)
		{
			// Stopping keeps listening so that Update can settle the yaw and still fire
			// OnDestinationReached with true. skipStopping goes straight to Stopped without the
			// settling or the event.
			SetState(skipStopping ? PathingState.Stopped : PathingState.Stopping);
		}

		public void Update(float dt)
		{
			// If any owner object is missing, pathing stops and the listener unsubscribes instead
			// of moving.
			if (Owner == null || Owner.UnityObject == null || Owner.SceneObject == null || Owner.SceneObject.RootObject == null)
			{
				SetState(PathingState.Stopped);
				return;
			}

			// Movement is on the XZ plane; y is zeroed so the arrival distance ignores height.
			Vector3 destPos = destinationPosition;
			destPos.y = 0;
			Vector3 currentPos = Owner.Position;
			currentPos.y = 0;

			Vector3 direction = destPos - currentPos;
			direction.y = 0;

			Transform xform = Owner.Xform.transform;
			Vector3 normalVec = direction.normalized;
			float dist = worldSpeed * dt;

			bool pathingComplete = false;
				
			if (Owner.Animator && Owner.Animator.isInitialized) 
			{
				int animState = Utilities.GetCharacterAnimatorState(Owner.Animator);
				// Reasserts the walk animation on each tick if something else changed it while
				// pathing.
				if (state == PathingState.Pathing && animState != (int)Utilities.CharAnimState.Walk)
				{
					Owner.SetAnimationState((int)Utilities.CharAnimState.Walk, String.Empty, null, walkAnimationSpeed);
				}
			}

			// Arrival means being within one tick's step; for example, speed 0.5 gives worldSpeed
			// 5, and with dt 0.02 that is a step of 0.1. The next element is then targeted, and
			// direction is recomputed so that this same tick moves toward it.
			if (direction.magnitude <= dist)
			{				
				if (currentPath.Count > 0)
				{
					EntityTeleportEffectModule teleportEffect = Owner.GetModule<EntityTeleportEffectModule>();
					Vector2 nextTile = TargetNextTileInPath();

					// For a foreign next tile, the entity is placed there for the depart effect,
					// then the loop keeps taking elements and moving the entity until it reaches a
					// tile in its own group, where the arrive effect plays.
					if (currentPath.Count > 0 && !IsTileInContentGroup(nextTile))
					{
						// Set character position to that of next (out-of-bounds) tile
						// to play teleport depart effect there
						Owner.Position = destinationPosition;
						
						if (teleportEffect != null)
						{
							teleportEffect.CreateTeleportDepartEffect();
						}
							
						// Update current & next tiles in path until
						// we no longer step through non-owned ip content groups
						while(currentPath.Count > 0 && !IsTileInContentGroup(nextTile))
						{
							// for characters destination iniside non-ip content group force movement to complete
							nextTile = TargetNextTileInPath();							
							
							// Update world position to correct collision check in quick tight loop
							Owner.Position = destinationPosition;
						}
						
						// The path ran out inside foreign tiles: the entity is left on the last
						// tile in the Pathing state, so the next tick finds an empty path within
						// reach and completes.
						if (currentPath.Count <= 0)
						{
							Log.Warning("EntityPathingModule error: never found owned IP content group tile before path end while moving through non-owned IP content group tiles.");
							return;
						}
							
						if (teleportEffect != null)
						{
							teleportEffect.CreateTeleportArriveEffect();
						}
					}

					// Target next tile in the path
					destPos = destinationPosition;
					direction = destPos - currentPos;
					normalVec = direction.normalized;
					
					if (state != PathingState.Pathing)
					{
						SetState(PathingState.Pathing);
					}
				}
				else
				{
					pathingComplete = true;
				}
			}

			// Paused and Stopping also take this branch, so the entity stops translating and only
			// rotates.
			if (pathingComplete || state == PathingState.Paused || state == PathingState.Stopping)
			{
				if (pathingComplete)
				{
					Owner.Position = destPos;
				}

				if (state == PathingState.Pathing)
				{
					SetState(PathingState.Stopping);
				}

				float ea = xform.eulerAngles.y;
				// Yaw eases toward 0 by a factor of 10·dt per tick until it is within 2 degrees,
				// then snaps to 0. Only at the snap does OnDestinationReached fire with true, and
				// that includes a Stop without skipStopping.
				if (Mathf.Abs(Mathf.DeltaAngle(0.0f, ea)) > 2.0f)
				{
					xform.eulerAngles = new Vector3(
						xform.eulerAngles.x,
						Mathf.LerpAngle(ea, 0.0f, 10.0f * dt), // NOTE: Hardcoded Slerp time to steady angle
						xform.eulerAngles.z);
				}
				else
				{
					xform.eulerAngles = new Vector3(xform.eulerAngles.x, 0.0f, xform.eulerAngles.z);

					if (state == PathingState.Stopping)
					{
						SetState(PathingState.Stopped);
					}

					if (OnDestinationReached != null)
					{
						OnDestinationReached(this, true);
					}
				}
			}
			else
			{
				// Turns toward the negated travel direction and advances exactly dist along the
				// travel direction, without snapping to the destination.
				xform.rotation = Quaternion.Slerp(xform.rotation, Quaternion.LookRotation(-normalVec), 10.0f * dt); // NOTE: Hardcoded Slerp to avoid hardcoding NPC turning speed in game data        
				Owner.Position = Owner.Position + normalVec * dist;
			}
		}

		private Vector2 TargetNextTileInPath()
		{
			// On an empty path it returns Vector2.zero and leaves destinationPosition unchanged,
			// so callers check Count first.
			if (currentPath.Count > 0)
			{
				Vector2 nextTile = currentPath[currentPath.Count - 1];
				currentPath.RemoveAt(currentPath.Count - 1);
				destinationPosition = new Vector3(nextTile.x * 10.0f, 0.0f, nextTile.y * 10.0f);
				return nextTile;
			}
			
			return Vector2.zero;
		}
		
		private void SetState(PathingState next)
		{
			// Any state other than Pathing clears the path, so Stop and Detach discard the
			// remaining tiles.
			state = next;

			if (state != PathingState.Pathing)
			{
				ResetPath();
			}

			switch (state)
			{
				case PathingState.Pathing:
				{
					Owner.SetAnimationState((int)Utilities.CharAnimState.Walk, String.Empty, null, walkAnimationSpeed);
					StartUpdateListening();
					break;
				}

				case PathingState.Stopping:
				{
					Owner.SetAnimationState((int)Utilities.CharAnimState.Idle, String.Empty, null, 1.0f);
					StartUpdateListening();
					break;
				}

				default:
				{
					StopUpdateListening();
					break;
				}
			}
		}

		private void StartUpdateListening()
		{
			if (!frameUpdateListening)
			{
				frameUpdateListening = true;
				Service.Get<GameEvents>().PhysicsUpdate += Update;
			}
		}
		
		private void StopUpdateListening()
		{
			if (frameUpdateListening)
			{
				frameUpdateListening = false;
				Service.Get<GameEvents>().PhysicsUpdate -= Update;
			}
		}

		////////////// STATIC HELPER METHODS //////////////////////

		public static Vector2 PickRandomTileInRadius(int minRadius, int maxRadius)
		{
			// Draws a distance in [minRadius, maxRadius + 1) and a uniform angle; the int casts
			// truncate toward zero, so distance 2.7 at angle π gives (-2, 0).
			float rand = UnityEngine.Random.Range(minRadius, maxRadius+1.0f);
			float rand2 = UnityEngine.Random.Range(0.0f, 2.0f * Mathf.PI);
			
			float randX = rand * Mathf.Cos(rand2);
			float randZ = rand * Mathf.Sin(rand2);
			
			int tileX = (int)randX;
			int tileY = (int)randZ;
			
			return new Vector2(tileX, tileY);
		}

		public bool PickNextWanderTile(out Vector2 tile)
		{
			// The cast assumes the owner's item is a CharacterItem and throws InvalidCastException
			// otherwise.
			var charItem = (CharacterItem)Owner.Item;
			tile = startingTile + PickRandomTileInRadius(charItem.MinWanderTileRadius, charItem.WanderTileRadius);

			// Returns false when the pick is the current tile, lies outside the owner's content
			// group, has no Location, or exceeds ChunkDefaultWeight; tile still holds the rejected
			// pick.
			if (tile == Owner.Tile)
			{
				return false;
			}
			
			//Get path penalty, we do not want to wander into spaces that are not avaiable to us.
			float penalty = GetTilePathPenalty(tile);
			if(penalty != 0)
			{
				return false;
			}

			//Next, check to make sure the path weight of that tile is not over 1, this prevents character from trying to wander onto buildings, and other non walk tiles.
			Location loc = Service.Get<Location>();
			if (loc == null)
			{
				return false;
			}

			byte pathValue = loc.GetPathMeshValue((int)tile.x, (int)tile.y);
			if (pathValue > PathTypeManager.ChunkDefaultWeight)
			{
				return false;
			}

			return true;
		}
	}
}
