/*
 * Routes pointer events on world entities into taps, long-press edit mode and drags of the entity
 * being edited. The listener registers itself with the input manager when constructed and
 * unregisters in Dispose. OnPress records the pressed entity root in pickTarget, and OnDrag clears
 * that pick and moves the edit target instead. OnHold turns a long enough hold into edit mode, and
 * OnRelease either ends an edit or delivers the tap through Pick. Screens and the tutorial can
 * veto entity input through FilterInput, and the press, drag, hold and release handlers act only
 * for pointer id 0.
 */
using System;
using UnityEngine;
using Princess.Utils;
using Princess.Game.UserInput;
using Princess.Game.World.Module;
using Princess.Game.Player;
using Princess.Game.Player.Module.BankModule;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.Data;

namespace Princess.Game.World
{
	// An event that contains a OnEntityStateChangeEvent
	public class OnEntityStateChangeEventArgs : EventArgs
	{
		public Entity owner;
		public EntityStates.EntityState previousState; 
		public EntityStates.EntityState currentState;
		public bool payToAdvance;

		public OnEntityStateChangeEventArgs(Entity owner, EntityStates.EntityState previousState, EntityStates.EntityState currentState, bool payToAdvance)
		{
			this.owner = owner;
			this.previousState = previousState;
			this.currentState = currentState;
			this.payToAdvance = payToAdvance;
		}
	}


	/// <summary>
	/// Listens for user input on Entities
	/// </summary>
	public class EntityInputListener : IDisposable, IUserInputObserver
	{
		/// <summary>
		/// Entity root of the last press. A drag, a completed hold or a delivered tap clears it, so
		/// a later hold or release acts only on a press that has not been used yet.
		/// </summary>
		private GameObject pickTarget;

        /// <summary>
        /// Set in BeginEditMode from the PurchaseOnPlace flag. OnRelease uses it to choose between
        /// PurchaseOnPlace and Moved when it ends the edit.
        /// </summary>
        private bool purchaseOnPlace; // used to differentiate between the player movign an entity on screen vs just being dropped\

		/// <summary>
		/// Registration happens only here, so if no UserInputManager is available at construction
		/// this listener receives no input events.
		/// </summary>
		public EntityInputListener()
		{
			pickTarget = null;
			UserInputManager inputManager = Service.Get<UserInputManager>();
			if (inputManager != null)
			{
				inputManager.RegisterObserver(this);
			}
		}

        // True when the user clicked an Entity and the click event hasn't finished.
        private bool startClick { get; set; }

		/// <summary>
		/// Set only by BeginEditMode and cleared by EndEditMode. While it is set, a press on this
		/// entity starts a drag instead of a pick.
		/// </summary>
		public Entity EditTarget { get; private set; }
		
		public Entity ContextTarget { get; set; }

		/// <summary>
		/// True while the edit target may follow the pointer. BeginEditMode or a press on the edit
		/// target sets it, and each release clears it.
		/// </summary>
		public bool CanDragEditTarget { get; set; }

		/// <summary>
		/// Set on every press and release and cleared by a drag or zoom, so OnRelease tries to end
		/// an edit only when the press was not followed by a drag or zoom.
		/// </summary>
		public bool ShouldEndEdit { get; set; }

		/// <summary>
		/// Delivers a tap to the entity whose root is gob. Taps filtered by a screen or the
		/// tutorial are refused. An entity on a locked chunk tile is also ignored, unless the
		/// entity itself has a chunk module.
		/// </summary>
		private bool Pick(GameObject gob, Vector3 hitPoint)
		{
			Location location = Service.Get<Location>();
			Entity entity = location.GetEntity(gob.GetInstanceID());
			if (entity == null || FilterInput(entity, EntityTutorialSegment.InteractionType.Tap))
			{
				return false;
			}
			else if (!entity.HasModule<EntityChunkModule>() && location.IsChunkLocked(entity.Tile))
			{
				return false;
			}
			else
			{
				// give the entity a chance to eat the input
				entity.UserClicked(hitPoint);
				return true;
			}
		}

		/// <summary>
		/// Handles a hold on gob, and immovable or filtered entities return false. Before 1.5
		/// seconds with nothing being edited, it shows the click-and-hold screen at the ground
		/// offset from the entity and returns false, so OnHold keeps pickTarget for the next hold
		/// event. For example, holdTime 0.8 only shows the screen, while holdTime 1.6 goes on to
		/// edit mode.
		/// </summary>
		private bool PickAndHold(GameObject gob, float duration, Vector2 screenPosition, Vector3 groundPosition)
		{
			Location location = Service.Get<Location>();
			Entity entity = location.GetEntity(gob.GetInstanceID());

			if (entity == null || !entity.Moveable || FilterInput(entity, EntityTutorialSegment.InteractionType.EditMode))
			{
				return false;
			}

			bool editingEntity = EditTarget != null;
			if (!editingEntity && duration < 1.5f)
			{
				if (EditTarget == null)
				{
                    startClick = false;
					ClickAndHoldScreen clickAndHoldScreen = Service.Get<ClickAndHoldScreen>();
					if (clickAndHoldScreen != null)
					{
						clickAndHoldScreen.Visible = true;
						clickAndHoldScreen.WorldOffset = groundPosition - pickTarget.transform.position;
						clickAndHoldScreen.Enable(pickTarget.transform);
					}
				}
				return false;
			}

			// Once past the threshold, the hold screen is removed before edit mode starts or ends.
			ClickAndHoldScreen downloadingScreen = Service.Get<ClickAndHoldScreen>();
			if (downloadingScreen != null)
			{
				downloadingScreen.Disable();
			}

			GamePlayer gp = Service.Get<GamePlayer>();
			// If an edit is already active, the hold tries to end it. Otherwise the held entity
			// enters edit mode and is storable unless it has the @NOSTORE tag.
			if (gp.IsEditMode && EditTarget != null)
			{
				return gp.TryEndEdit(pickTarget, screenPosition, groundPosition, false, EntityEditFlags.None);
			}
			else
			{
				EntityEditFlags flags = EntityEditFlags.None;
				if (!entity.HasTag("@NOSTORE"))
				{
					flags |= EntityEditFlags.CanStore;
				}
				gp.BeginEditMode(new EntityEditModeData(entity, screenPosition, groundPosition, flags), true);
				return true;
			}
		}

		/// <summary>
		/// NOTE: Input can also be filtered by individual components of an entity.  See HarvestableModule.cs Harvest function for an example on that.
		/// </summary>
		/// <returns>True if the input should be ignored, not passed on to the tapped entity.</returns>
		private bool FilterInput(Entity tappedEntity, EntityTutorialSegment.InteractionType type)
		{
			return this.FilterEntityInputForScreen()
			     || this.FilterEntityInputForTutorial(tappedEntity, type);
		}

		private bool FilterEntityInputForTutorial(Entity tappedEntity, EntityTutorialSegment.InteractionType type)
		{
			// The tutorial module is consulted only when the player's tutorial_complete scalar is
			// non-zero. Otherwise the tutorial does not block input.
			if (Service.Get<PlayerData>().GetScalar( "tutorial_complete" )!=0)
			{
				GamePlayer player = Service.Get<GamePlayer>();
				if (player != null)
				{
					TutorialModule tutModule = player.GetModule<TutorialModule>();
					if (tutModule != null)
					{
						return tutModule.FilterInput(tappedEntity, type);
					}
				}
			}

			return false;
		}

		/// <summary>
		/// NOTE: this basically checks that there's no screen open (other than maybe a menu)
		/// </summary>
		/// <returns>True if the input should be ignored, not passed on to the tapped entity.</returns>
		private bool FilterEntityInputForScreen()
		{
			ScreenManager screens = Service.Get<ScreenManager>();

			// With no screen manager, no top screen can block input.
			if (screens == null)
			{
				return false;
			}

			return screens.FilterInputForTopScreen();
		}

		public EatResponse OnPress(int id, GameObject target, Vector2 screenPosition, Vector3 groundPosition)
		{
            startClick = false; // reset the startClick flag

			// Only pointer 0 counts, and a target without a parent is rejected before any entity
			// lookup.
			if (id != 0 || target==null || target.transform == null || target.transform.parent == null || target.transform.parent.gameObject == null)
			{
				return EatResponse.NotEaten;
			}

            // Arms ShouldEndEdit for the coming release. A drag or zoom after the press clears it.
            ShouldEndEdit = true;
			GameObject entityRoot = Service.Get<Location>().GetEntityRoot(target);
			if (entityRoot == null)
			{
				return EatResponse.NotEaten;
			}
			Entity pressed = Service.Get<Location>().GetEntity(entityRoot.GetInstanceID());
			if ( pressed == null)
			{
				// not an entity, so nothing to do
				return EatResponse.NotEaten;
			}
			// A press on the entity already being edited starts dragging it. A press on any other
			// entity becomes a pending pick, which OnHold or OnRelease resolves.
			if (EditTarget != null && entityRoot.GetInstanceID() == EditTarget.InstanceId)
			{
				// store off the fact that we are editing this item, so that OnDrag can move it
				CanDragEditTarget = true;
				EntityPlacementModule placement = EditTarget.GetModule<EntityPlacementModule>();
				if (placement != null)
				{
					placement.BeginUserDrag(screenPosition, groundPosition, true);
				}
			}
			else
			{
				pickTarget = entityRoot;
			}
            // Set in both branches. OnRelease delivers a tap only when this flag is true.
            startClick = true; // flag that the user clicked an entity
			return EatResponse.NotEaten;
		}

		public EatResponse OnDrag(int id, Vector2 screenPosition, Vector3 groundPosition)
		{
			if (id != 0)
			{
				return EatResponse.NotEaten;
			}

            // A drag cancels both the pending tap and the click-and-hold progress. If dragging is
            // allowed, it then moves the edit target and lets the location camera follow, and only
            // that case eats the event.
            ShouldEndEdit = false;
			// clear pending pick events, because a drag has happened
			pickTarget = null;
			ClickAndHoldScreen clickAndHoldScreen = Service.Get<ClickAndHoldScreen>();
			if (clickAndHoldScreen != null)
			{
				clickAndHoldScreen.Abort(true);
			}

			if (CanDragEditTarget)
			{
				// Edit mode ended while dragging was still allowed, so the flag is reset here.
				if (EditTarget == null)
				{
					CanDragEditTarget = false;
					return EatResponse.NotEaten;
				}
				EntityPlacementModule placement = EditTarget.GetModule<EntityPlacementModule>();
				if (placement != null)
				{
					placement.UserDrag(screenPosition, groundPosition);
				}

				if (Service.IsSet<Princess.Game.Cameras.LocationCamera>())
				{
					Service.Get<Princess.Game.Cameras.LocationCamera>().EditEntityMove(screenPosition, groundPosition);
				}

				return EatResponse.Eaten;
			}

			return EatResponse.NotEaten;
		}

		public EatResponse OnHold(int id, float holdTime, Vector2 screenPosition, Vector3 groundPosition)
		{
			if (id != 0)
			{
				return EatResponse.NotEaten;
			}

			// There is nothing to hold without a pending pick, for example after a drag.
			if (pickTarget == null)
			{
				return EatResponse.NotEaten;
			}

			if (!PickAndHold(pickTarget, holdTime, screenPosition, groundPosition))
			{
				return EatResponse.NotEaten;
			}
			// Once edit mode has started or ended, the camera drag is aborted and pickTarget is
			// cleared, so later hold events for this press do nothing.
			Service.Get<Princess.Game.Cameras.LocationCamera>().AbortDrag();
			pickTarget = null;
			return EatResponse.Eaten;
		}

		public EatResponse OnRelease(int id, GameObject target, Vector3 hitPoint, Vector2 screenPosition, Vector3 groundPosition)
		{
			if (id != 0)
			{
				return EatResponse.NotEaten;
			}

            // First tries to finish an edit when the press was not followed by a drag or zoom. If
            // that succeeds, the release is eaten and tap handling is skipped.
            if (ShouldEndEdit)
            {
                if (Service.Get<GamePlayer>().TryEndEdit(target, screenPosition, groundPosition, true, this.purchaseOnPlace ? EntityEditFlags.PurchaseOnPlace : EntityEditFlags.Moved))
                {
                    ShouldEndEdit = true;
                    return EatResponse.Eaten;
                }
            }

            ShouldEndEdit = true;

			// The placement drag is ended only when dragging was active for the edit target.
			if (EditTarget != null)
			{
				EntityPlacementModule placement = EditTarget.GetModule<EntityPlacementModule>();
				if (EditTarget != null && CanDragEditTarget && placement != null)
				{
					placement.EndUserDrag(true);
				}
			}
			CanDragEditTarget = false;

			ClickAndHoldScreen clickAndHoldScreen = Service.Get<ClickAndHoldScreen>();
			if (clickAndHoldScreen != null)
			{
				clickAndHoldScreen.Abort(true);
			}

            if (!startClick) // if the user didn't initiate a click, do nothing.
            {
                return EatResponse.NotEaten;
            }

			// A drag or a completed hold clears pickTarget, so those presses stop here without a
			// tap.
			if (pickTarget == null || target == null)
			{
				return EatResponse.NotEaten;
			}

			if (!Pick(pickTarget, hitPoint))
			{
				return EatResponse.NotEaten;
			}

			// A delivered tap aborts the camera drag and clears the pick, but the release is still
			// reported as not eaten.
			Service.Get<Princess.Game.Cameras.LocationCamera>().AbortDrag();
			pickTarget = null;
			return EatResponse.NotEaten;
		}

		public EatResponse OnZoom(int id, float delta)
		{
			// A zoom counts like a drag, so the next release does not try to end an edit.
			ShouldEndEdit = false;
			return EatResponse.NotEaten;
		}

		public void BeginEditMode(EntityEditModeData data)
		{
			EditTarget = data.Target;
			// Entities that drop on enter or are edited in place do not follow the pointer.
			this.CanDragEditTarget = !data.HasFlag(EntityEditFlags.DropOnEnter) && !data.HasFlag(EntityEditFlags.EditInPlace);
			this.purchaseOnPlace = data.HasFlag(EntityEditFlags.PurchaseOnPlace);
		}

		public void EndEditMode(bool success)
		{
			if (EditTarget != null)
			{				
				EditTarget = null;
			}
		}

		public void Dispose()
		{
			UserInputManager inputManager = Service.Get<UserInputManager>();
			inputManager.UnregisterObserver(this);
		}
	}

}
