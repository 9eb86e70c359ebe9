/*
 * Shows the edit bar attached to a world entity while it is being placed or edited, with confirm,
 * storage and cancel buttons. Confirm starts interactable only if the entity's placement module
 * reports a valid placement, and it is then kept in step by EDIT_ENTITY_COLLISION_CHANGE events.
 * Storage plays a press animation, waits for the clip's length, then collects the entity if it is
 * ready and hands it to the player's storage. A per-frame handler picks the bar's animator state.
 * Close must run to remove both the frame handler and the collision handler that OnScreenLoaded
 * registers.
 */
using UnityEngine;
using UnityEngine.UI;
using Princess.Utils;
using Princess.Game.UX;
using Princess.Game.World;
using Princess.Game.World.EntityStates;
using Princess.Game.World.Module;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;

namespace Princess.Game.UX.Screens
{
	public class EntityEditScreen : WorldScreen
	{
		private Entity owner;
		/// <summary>
		/// When false, or while the tutorial is incomplete, the bar stays in the placement-mode
		/// animator state.
		/// </summary>
		private bool canStore;
		/// <summary>
		/// When true, the storage button ends edit mode like cancel, and the bar plays the in-app
		/// edit state.
		/// </summary>
		private bool storeIsCancel;
		private GameObject editBarStateController = null;
		private Button confirmButton;
		private Button storageButton;
		private Button cancelButton;
		
		private Animator editStateAnimator;
		
		private const string PREFAB_PATH = "UI/Prefab/edit_mode/ui_edit_bar";
		
		private const string CONFIRM_BUTTON = "confirm_button";
		private const string STORAGE_BUTTON = "storage_button";
		private const string CANCEL_BUTTON = "cancel_button";
		
		private const string EDIT_BAR_STATE_CONTROLLER = "ui_edit_bar_state_controller";
		private const string PLACEMENT_MODE_STATE = "placementModeState";
		private const string EDIT_MODE_STATE = "editModeState";
		private const string IAP_EDIT_MODE_STATE = "inAppEditModeState";
		private const string STORAGE_CAP_REACHED_BUTTON_STATE = "capReached";
		private const string TRAY_BUTTON = "tray_button";
		private const string STORAGE_BUTTON_ANIMATOR = "storage_button";
		
		/// <summary>
		/// Handle returned by AddEventHandler; Close needs it to unregister the collision handler.
		/// </summary>
		private int collisionValidEvent;
		
		public EntityEditScreen(Entity owner, Transform attachTransform, bool canStore = false, bool storeIsCancel = false) : base(PREFAB_PATH, attachTransform, false)
		{	
			this.owner = owner;
			this.canStore = canStore;
			this.storeIsCancel = storeIsCancel;
			UseEntityCenter = false;
		}
		
		public override string ScreenTypeName { get { return "IndicatorScreen"; } }
		
		/// <summary>
		/// False when the entity has no placement module, so confirm starts disabled for such
		/// entities.
		/// </summary>
		private bool IsOwnerPlacementValid
		{
			get
			{
				EntityPlacementModule placementModule = owner.GetModule<EntityPlacementModule>();
				return (placementModule != null && placementModule.IsPlacementValid);
			}
		}
		
		/// <summary>
		/// Interactable only while the player scalar "tutorial_complete" is exactly 0; any other
		/// value disables cancel.
		/// </summary>
		private bool CancelButtonEnabled
		{
			get
			{
				int tutorialComplete = Service.Get<PlayerData>().GetScalar("tutorial_complete");
				return (tutorialComplete == 0);
			}
		}
		
		protected override void OnScreenLoaded()
		{
			TryGetElement(EDIT_BAR_STATE_CONTROLLER, out editBarStateController);
			
			// Hooked to every frame so the animator state is applied once the animator reports it
			// is initialized; this handler is removed in Close.
			Service.Get<GameEvents>().FrameUpdate += SetAnimatorState;
			
			confirmButton = GetElement<Button>(CONFIRM_BUTTON);
			confirmButton.onClick.AddListener(OnConfirmClicked);
			confirmButton.interactable = IsOwnerPlacementValid;
			
			storageButton = GetElement<Button>(STORAGE_BUTTON);
			storageButton.onClick.AddListener(storeIsCancel ? OnCancelClicked : OnStorageClicked);
			// Starts disabled and is enabled only if both the player and its StorageModule exist
			// and the player is below the storage cap.
			storageButton.interactable = false;
			
			GamePlayer gp = Service.Get<GamePlayer>();
			if (gp != null)
			{
				StorageModule sm = gp.GetModule<StorageModule>();
				if (sm != null)
				{
					storageButton.interactable = !sm.IsAtOrAboveStorageCap;
				}
			}
			
			cancelButton = GetElement<Button>(CANCEL_BUTTON);
			cancelButton.onClick.AddListener(OnCancelClicked);
			cancelButton.interactable = CancelButtonEnabled;
			
			// The collision handler is registered only after the buttons are fetched, because
			// EntityCollisionChange writes to confirmButton.
			base.OnScreenLoaded();
			
			collisionValidEvent = Service.Get<GameEvents>().AddEventHandler(
				GameEventType.EDIT_ENTITY_COLLISION_CHANGE,
				EntityCollisionChange
			);
		}

		/// <summary>
		/// Fetches the Animator again on every frame and does nothing until it reports
		/// isInitialized. Storage mode needs canStore and a completed tutorial; otherwise the
		/// placement state is used. In storage mode at or above the cap, the storage button's own
		/// animator also plays the cap-reached state before the bar plays the edit state.
		/// </summary>
		private void SetAnimatorState(float dt) {
			if (editBarStateController == null) {
				return;
			}
			else {
				editStateAnimator = editBarStateController.GetComponent<Animator>();
				if (editStateAnimator != null && editStateAnimator.isInitialized) {
					if (canStore == true && PlayerData.IsTutorialComplete == true) {
						if (storeIsCancel)
						{
							editStateAnimator.Play(IAP_EDIT_MODE_STATE);
						}
						else
						{
							GamePlayer gp = Service.Get<GamePlayer>();
							if (gp != null)
							{
								StorageModule sm = gp.GetModule<StorageModule>();
								if (sm != null && sm.IsAtOrAboveStorageCap)
								{
									if (storageButton != null)
									{
										Animator buttonAnimator = storageButton.GetComponent<Animator>();
										if (buttonAnimator != null)
										{
											buttonAnimator.Play(STORAGE_CAP_REACHED_BUTTON_STATE);
										}
									}
								}
							}
							editStateAnimator.Play(EDIT_MODE_STATE);
						}
					}
					else {
						editStateAnimator.Play(PLACEMENT_MODE_STATE);
					}
				}
			}
		}
		
		/// <summary>
		/// Expects element 0 of the event data to be a bool giving the current placement validity;
		/// the cast throws on any other type.
		/// </summary>
		private void EntityCollisionChange(object[] eventData)
		{
			bool entityIsPlacementValid = (bool)eventData[0];
			
			confirmButton.interactable = entityIsPlacementValid;
		}

		private void OnConfirmClicked()
		{
			Service.Get<AudioManager>().PlaySound("UI/Button","#11 Button Click - OnConfirmClicked");

			// Edit mode is ended before the state check, so the speed-up screen is offered only if
			// the entity is still Uninitialized afterwards.
			Service.Get<GamePlayer>().EndEditMode(IsOwnerPlacementValid);
			if(owner != null)
			{
				if(owner.GetModule<EntityStateMachineModule>().CurrentState == EntityState.Uninitialized)
				{
					//Should we try to skip the builder start?
					if(owner.IsBuilding && owner.HasSequence)
					{
						// The speed-up screen is shown only when the player scalar equals exactly
						// 1.
						if(( Service.Get<PlayerData>().GetScalar("tutorial_show_speedup_screen") == 1 ))
						{
							Service.Get<ScreenManager>().ShowSpeedUpScreen(owner);
						}
					}
				}
				
			}
		}

		/// <summary>
		/// Does nothing unless the storage element and its Animator exist. Storing is deferred
		/// through a timed event lasting the "Pressed" clip's length, so the depart effect and
		/// animation play before StorageAnimationComplete removes the entity.
		/// </summary>
		private void OnStorageClicked()
		{
			GameObject button;
			if (TryGetElement(STORAGE_BUTTON, out button))
			{
				if (button != null)
				{
					Animator animator = button.GetComponent<Animator>();
					if (animator != null)
					{
						animator.Play("Pressed");
						AudioUtils.PlaySound("UI/Button");
						GameEvents events = Service.Get<GameEvents>();
						if (events != null)
						{
							events.StartTimedEvent(Utilities.GetAnimationClipLength(animator, "Pressed"), StorageAnimationComplete);
						}
						EntityPlacementEffectsModule effectsModule = owner.GetModule<EntityPlacementEffectsModule>();
						if (effectsModule != null)
						{
							effectsModule.CreateBuildingDepartEffect();
						}
					}
				}
			}
		}

		private void StorageAnimationComplete()
		{
			// Collects pending output at the entity's position before storing it.
			if (owner.IsReadyToCollect)
			{
				EntityStateMachineModule sm = owner.GetModule<EntityStateMachineModule>();
				if (sm != null)
				{
					sm.Collect(owner.Position);
				}
			}
			GamePlayer gp = Service.Get<GamePlayer>();
			if (gp != null)
			{
				StorageModule sm = gp.GetModule<StorageModule>();
				if (sm != null && owner != null)
				{
					sm.StoreFromEditMode(owner);
				}
			}
			
		}

		private void OnCancelClicked()
		{
			Service.Get<AudioManager>().PlaySound("UI/Button","#11 Button Click - OnCancelClicked");

			// Passing false ends edit mode without accepting the placement, whatever its validity.
			Service.Get<GamePlayer>().EndEditMode(false);
		}

		public override void Close(object modalResult = null)
		{
			Service.Get<GameEvents>().RemoveEventHandler(GameEventType.EDIT_ENTITY_COLLISION_CHANGE, collisionValidEvent);
			Service.Get<GameEvents>().FrameUpdate -= SetAnimatorState;
			base.Close(modalResult);
		}
		
		
	}
}
