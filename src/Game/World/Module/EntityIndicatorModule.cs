/*
 * Keeps a queue of indicator states for one entity and shows at most one pooled indicator screen
 * for it. The screen displays the front entry of the queue and, for unlocked characters that are
 * not busy, a portrait. Callers add entries through AddIndicator and get back a closure that
 * removes that entry. Every add, removal, visibility change or character unlock ends in
 * UpdateState, which acquires, updates or releases the screen. A building-collect entry is held
 * back while the player scalar suppress_building_collect_indicators is nonzero, and a one-shot
 * scalar listener reruns UpdateState when it returns to zero.
 */
using System;
using System.Collections.Generic;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.GUI;
using UnityEngine;
using Princess.Game;
using Princess.Game.Cameras;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.World;
using Princess.Game.World.EntityStates;
using Princess.Game.World.Module;
using Princess.Utils.Diagnostics;

namespace Princess.Game.World.Module
{
	public class EntityIndicatorModule : Module<Entity>, IDebugGUI 
	{
		/// <summary>
		/// Collect and Lock share their values with BuildingCollect and Locked, so they compare
		/// equal to them. AddIndicator refuses UnsetState and EmptyState, and UpdateState passes
		/// UnsetState to the screen when no queued indicator should show.
		/// </summary>
		public enum IndicatorState
		{
			UnsetState = 0,
			EmptyState,
			Hidden,
			Locked,
			Unlocked,
			MomentComplete,
			CharacterTasking,
			QuestComplete,
			BuildingCollect,
			QuestNew,
			BuildingOccupied,
			BuildingConstruction,
			ChunkUnlocking,
			IndicatorTimerComplete,
			ChestLocked,
			ChestUnlocking,
			VideoAdReady,
			EventCollect,
			SpawnableCollect,
			Collect = BuildingCollect,
			Lock = Locked,
		};
			
		/// <summary>
		/// Pending indicators with their timing data, read through Peek so that only the front
		/// entry is displayed; Detach sets this to null.
		/// </summary>
		PriorityQueue<IndicatorState, IndicatorData> indicatorQueue = new PriorityQueue<IndicatorState, IndicatorData>();	
		/// <summary>
		/// Borrowed from the ScreenManager IndicatorPool; it is non-null only while shown, and
		/// HideIndicatorScreen returns it to the pool.
		/// </summary>
		IndicatorScreen indicatorScreen;
        /// <summary>
        /// Point computed in UpdateIndicatorVisibility and reused by UpdateState, so a newly
        /// acquired screen is placed where the last visibility update put it.
        /// </summary>
        Vector3 screenPoint;
        int characterUnlockedEventId;
        /// <summary>
        /// Nonzero while the suppression listener is registered; zero means none, which both
        /// SetBuildingCollectScalarChangeCallback and Detach check.
        /// </summary>
        int showBuildingCollectListenerId;
		/// <summary>
		/// Remover for the current chest entry, kept so that CreateTreasureChestIndicator can drop
		/// the old chest entry before adding another.
		/// </summary>
		Action treasureChestIndicatorRemovalCallback;
        static Action vo;

		string IDebugGUI.DisplayName { get { return "Indicator Module"; } }
		void IDebugGUI.DrawGUI() 
		{
			// Dequeues from a copy so the debug listing does not drain the live queue.
			PriorityQueue<IndicatorState, IndicatorData> indicatorQueueClone = new PriorityQueue<IndicatorState, IndicatorData>(indicatorQueue);
			while(indicatorQueueClone.Count > 0)
			{
				GUILayout.Label("  " + indicatorQueueClone.Dequeue().Key, new GUILayoutOption[0]);
			}
		}
			
		public IndicatorScreen IndicatorScreen { get { return indicatorScreen; } }
		public bool CanBeSeen { get; set; }

		public override void Attach()
		{
			// Only characters that are still locked listen for unlocks; the handler removes itself
			// once this owner's unlock arrives.
			if (Owner.IsCharacter && !Owner.Unlocked)
			{
				characterUnlockedEventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.CHARACTER_UNLOCKED, CharacterUnlockedCallback);
			}

			UpdateState();
		}
		
		public override void Detach()
		{
			GameEvents gameEvents = Service.Get<GameEvents>();

			HideIndicatorScreen();
			indicatorQueue = null;
			// Called even when Attach registered nothing, in which case characterUnlockedEventId
			// still holds its default of zero.
			gameEvents.RemoveEventHandler(GameEventType.CHARACTER_UNLOCKED, characterUnlockedEventId);

            var playerData = Service.Get<PlayerData>();
            if (playerData != null &&
                showBuildingCollectListenerId != 0)
            {
                playerData.UnregisterScalarUpdate(showBuildingCollectListenerId);
            }
		}

        void CharacterUnlockedCallback(object[] args)
        {
			if (args == null)
				return;
			
            // The first argument is looked up as a CharacterUnlockItem id; unlocks of other
            // characters are ignored and leave the handler registered.
            var unlockedChar = Service.Get<GameData>().GetItem<CharacterUnlockItem>(args[0].ToString());
            if (unlockedChar == null)
				return;
			
			if (unlockedChar.CharacterUid == Owner.UID)
			{
				UpdateState();
				Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHARACTER_UNLOCKED, 
				                                             characterUnlockedEventId);
			}
        }

		public void UpdateState()
		{
			EntityCharacterModule characterModule = Owner.GetModule<EntityCharacterModule>();
			// A mobile task in its complete state makes the portrait show even while the character
			// module reports busy.
			bool forceShowCharacterModule = (Owner.CharacterActiveTask != null && 
			                                 Owner.CharacterActiveTask.Item.Mobile && 
			                                 Owner.CharacterActiveTask.IsInCompleteState);
			bool showCharacterModule = Owner.IsCharacter && Owner.Unlocked && characterModule != null && (!characterModule.IsBusy || forceShowCharacterModule);
			
			bool showIndicatorModule = false;
			if (indicatorQueue.Count > 0)
			{
				showIndicatorModule = true;
				var indicator = indicatorQueue.Peek();
				if (indicator.Key == IndicatorState.BuildingCollect)
				{
					// A value of zero means not suppressed. Because only the front entry is
					// checked, suppression hides the whole queue while a building-collect entry is
					// at the front.
					showIndicatorModule = Service.Get<PlayerData>().GetScalar( "suppress_building_collect_indicators", null ) == 0;

					if (!showIndicatorModule && showBuildingCollectListenerId == 0)
					{
						SetBuildingCollectScalarChangeCallback();
					}
				}
			}
				
			// Either the portrait or a queued indicator is enough to show the screen, but nothing
			// shows while CanBeSeen is false.
			bool showIndicatorScreen = (CanBeSeen && (showCharacterModule || showIndicatorModule));
			if (!showIndicatorScreen)
			{
				HideIndicatorScreen();
				return;
			}

			// A screen is acquired only on the first visible update; Owner and the icon name are
			// set before Load and Setup, and later calls only update the existing screen.
			if (indicatorScreen == null)
			{
				string workerOutfitIcon = String.Empty;
				if (characterModule != null)
				{
					workerOutfitIcon = characterModule.GetCurrentOutfitIcon();
				}

				indicatorScreen = Service.Get<ScreenManager>().IndicatorPool.Acquire();
				indicatorScreen.Owner = Owner;
                indicatorScreen.CharacterIconName = workerOutfitIcon;
                indicatorScreen.Load();
                indicatorScreen.Setup();
				indicatorScreen.Visible = true;
			}

			indicatorScreen.SetCharacterPortraitVisibility(showCharacterModule);
			
			if (showIndicatorModule)
			{
				var indicator = indicatorQueue.Peek();
				var indicatorData = indicator.Value;
				var indicatorState = indicator.Key;
					
				if (indicatorData != null)
				{
					if (indicatorData.IndicatorTotalTime > 0)
					{
						// The timer length is the whole seconds between start and end, so an end
						// 30.7 seconds after the start gives 30; entries with a zero total time
						// get no timer.
						indicatorScreen.SetIndicatorTimer(indicatorData.IndicatorStartTime, (int)(indicatorData.IndicatorEndTime - indicatorData.IndicatorStartTime).TotalSeconds);
					}
				}

				indicatorScreen.SetIndicatorState(indicatorState);
			}
			else
			{
				indicatorScreen.SetIndicatorState(IndicatorState.UnsetState);
			}

            indicatorScreen.RefreshScreenPosition(screenPoint);
		}
		
		private void HideIndicatorScreen()
		{
			if (indicatorScreen != null)
			{
				indicatorScreen.Visible = false;
				// The screen is reset before it goes back to the pool, and clearing the field lets
				// the next UpdateState acquire a fresh one.
				indicatorScreen.Reset();
				Service.Get<ScreenManager>().IndicatorPool.Release(indicatorScreen);
				indicatorScreen = null;
			}
		}
		
		private void SetBuildingCollectScalarChangeCallback()
		{
		    if (showBuildingCollectListenerId != 0)
				return;

			var playerData = Service.Get<PlayerData>();
		    if (playerData == null)
				return;

			// The listener fires on each change but acts only when the new value converts to zero;
			// it then unregisters itself by its own bindId and clears the id so that a later
			// suppression can register again.
			showBuildingCollectListenerId = playerData.RegisterScalarUpdate( "suppress_building_collect_indicators", ( string newValue, string oldValue, string updateUid, int bindId ) => {
				if ( Convert.ToInt32( newValue ) == 0 )
				{
					UpdateState();
					playerData.UnregisterScalarUpdate( bindId );
					showBuildingCollectListenerId = 0;
				}
			});
		}

		public Action AddIndicator(IndicatorState indicatorState, int time = 0)
        {
			if (indicatorState == IndicatorState.UnsetState || indicatorState == IndicatorState.EmptyState)
			{
				Log.Error("trying to set an invalid indicator state: " + indicatorState.ToString());
				return () => {};
			}

			IndicatorData indicatorData = new IndicatorData();
			// With no running action, the start is now and the end is now plus time, but the total
			// is kept only in the Ready or Uninitialized states, so other states show no timer. If
			// an action is running but the state is not Action, the data keeps its defaults.
			if (Owner.StateMachine.activeAction == null || Owner.StateMachine.TimeToCompleteCurrentAction <= 0)
			{	
				if (Owner.StateMachine.CurrentState == EntityState.Ready || Owner.StateMachine.CurrentState == EntityState.Uninitialized)
				{
					indicatorData.IndicatorTotalTime = time;					
				}
				indicatorData.IndicatorStartTime = DateTime.Now;
				indicatorData.IndicatorEndTime = DateTime.Now.AddSeconds(time);
			}
			else if (Owner.StateMachine.CurrentState == EntityState.Action)
			{
				indicatorData.IndicatorTotalTime = time;
				// Backdates the start by the elapsed part of time; for example, time 60 with 45
				// seconds left gives timeIn 15, a start 15 seconds ago and an end
				// ActiveActionDuration minus 15 seconds from now.
				var timeIn = (int)(time - Owner.StateMachine.TimeToCompleteCurrentAction);
				indicatorData.IndicatorStartTime = DateTime.Now.AddSeconds(-timeIn);
				indicatorData.IndicatorEndTime = DateTime.Now.AddSeconds((Owner.StateMachine.ActiveActionDuration - timeIn));
			}
			
			var newValue = new KeyValuePair<IndicatorState, IndicatorData>(indicatorState, indicatorData);
			indicatorQueue.Enqueue(newValue);
			
            UpdateState();
			// The closure captures the exact pair that was enqueued, including its own
			// IndicatorData instance, so calling it removes this entry and refreshes the screen.
			return RemoveItemLambda(newValue);
        }
		
		Action RemoveItemLambda(KeyValuePair<IndicatorState, IndicatorData> indicatorItem)
		{
			return () => {
				indicatorQueue.Remove(indicatorItem);
				UpdateState();
			};
		}
		
        public void VisibilityChanged(bool visible)
        {
            CanBeSeen = visible;
            UpdateState();
        }
		
		public void DisableTimerIndicator()
		{
			if (indicatorScreen != null)
			{
				indicatorScreen.DisableIndicatorTimer();
			}
		}
		
        public void UpdateIndicatorVisibility(bool visible, Vector3 worldPosition, Vector3 screenPosition)
        {
			// Projects the world position to viewport space through the main camera, then back out
			// through the UI camera to get the UI-space point; it is stored even when hidden.
			screenPoint = Service.Get<LocationCamera>().MainCamera.WorldToViewportPoint(worldPosition);
            screenPoint = Service.Get<UXCamera>().UICamera.ViewportToWorldPoint(screenPoint);
            // VisibilityChanged runs only on an actual change, because it reruns UpdateState.
            if (CanBeSeen != visible)
            {
                VisibilityChanged(visible);
            }

            if (!visible)
            {	// not handling update if not visible
                return;
            }

            if (IndicatorScreen == null)
            {
                return;
            }

            IndicatorScreen.RefreshScreenPosition(screenPoint);
        }

		public void DestroyTreasureChestIndicator()
		{
			if(treasureChestIndicatorRemovalCallback != null)
			{
				treasureChestIndicatorRemovalCallback();
				treasureChestIndicatorRemovalCallback = null;
			}
		}

		public void CreateTreasureChestIndicator(IndicatorState state)
		{
			// After the old chest entry is removed and UpdateState has run, nothing is added if a
			// screen is still showing; states other than the two chest states only clear.
			DestroyTreasureChestIndicator();
			
			if (IndicatorScreen != null)
				return;

			switch(state)
			{
				case IndicatorState.ChestLocked:
					treasureChestIndicatorRemovalCallback = AddIndicator(IndicatorState.ChestLocked);
					break;
				case IndicatorState.ChestUnlocking:
					// The unlocking timer spans the owner's active action duration, truncated to
					// whole seconds.
					treasureChestIndicatorRemovalCallback = AddIndicator(IndicatorState.ChestUnlocking,(int)Owner.StateMachine.ActiveActionDuration);
					break;
				default:
					break;
			}
		}
			
	}
}
