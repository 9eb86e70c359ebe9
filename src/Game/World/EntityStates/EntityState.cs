/*
 * Defines entity state objects for timed actions and collection, plus the shared base that routes
 * a tap. EntityStateBase.UserClicked asks ShowContextMenu first and runs PerformStep only when no
 * menu took the tap. The state classes keep no per-entity fields; the timer, the indicator removal
 * callback and the sequence step all live on fsm.Owner, so one instance of each state can serve
 * every state machine. EntityStateAction starts the action timer or finishes the action at once.
 * EntityStateCollect either collects immediately or shows a collect indicator, which it removes in
 * EndState.
 */
using System;

using UnityEngine;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Game.Player;
using Princess.Utils;
using Princess.Game.UX;
using Princess.Game.UX.Screens;

namespace Princess.Game.World.EntityStates
{
	/// <summary>
	/// Records a timed action whose EndTime is fixed at construction from Time.time. For example,
	/// Time.time 10 and duration 5 give EndTime 15.
	/// </summary>
	public class EntityFinishableAction
	{
		public float Duration; // stored for queries - otherwise it's the same as (EndTime - startTime)
		public float EndTime;
		public bool isFinished = false;

		public EntityFinishableAction(float duration) {
			Duration = duration;
			EndTime = Time.time + duration;
		}
	}

	public sealed class EntityStateAction : EntityStateBase
	{
		public override EntityState StateValue
		{
			get { return EntityState.Action; }
		}

		/// <summary>
		/// In the action state, every tap opens the speed-up screen and is consumed, so PerformStep
		/// is not reached.
		/// </summary>
		protected override bool ShowContextMenu(EntityStateMachine fsm)
		{
			if (fsm == null)
			{
				throw new ArgumentNullException("fsm");
			}

			if (fsm.Owner == null)
			{
				throw new InvalidOperationException("State machine has no fsm.Owner");
			}

			Service.Get<ScreenManager>().ShowSpeedUpScreen(fsm.Owner.Entity);
			return true;
		}

		protected override void PerformStep(EntityStateMachine fsm, Vector3 pos)
		{
			// nothing can be done with this state.
		}

		public override void BeginState(EntityStateMachine fsm)
		{
			// A missing item is logged, but BeginState still carries on.
			if (!fsm.Owner.Entity.HasItem)
			{
				Princess.Utils.Diagnostics.Log.Error( "{0} has no EntityItem", fsm.Owner );
			}
			Princess.Game.Data.Items.ISequenceStepItem seqItem = fsm.Owner.CurrentSequenceStep;
			
			if (seqItem == null) {
				return;
			}
            // A saved RemainingTime above -1 replaces the full ActionTime once, then is reset to
            // -1. For example, ActionTime 60 with RemainingTime 20 starts a 20 second timer that
            // still reports 60 as the total. A time of zero or less finishes the action
            // immediately.
            float actionTime = seqItem.ActionTime;
            if (seqItem.RemainingTime > -1)
            {
                actionTime = seqItem.RemainingTime;
                seqItem.RemainingTime = -1;
            }
			if (actionTime > 0)
			{
				fsm.Owner.StartActionTimer(actionTime, seqItem.ActionTime);
				if (fsm.Owner.Entity.IsChest)
                {
                    Princess.Game.World.Module.EntityIndicatorModule indicatorModule = fsm.Owner.Entity.GetModule<Princess.Game.World.Module.EntityIndicatorModule>();
                    if (indicatorModule != null) {
                        indicatorModule.CreateTreasureChestIndicator(EntityIndicatorModule.IndicatorState.ChestUnlocking);
                    }
				}
			}
			else
			{
				fsm.Owner.FinishAction(true, false);
			}
		}

		public override void EndState(EntityStateMachine fsm)
		{
			// The timer is stopped only while an action is active, so leaving after an immediate
			// FinishAction does nothing here.
			if (fsm.Owner.activeAction != null)
				fsm.Owner.StopActionTimer();
		}
    }

    /// <summary>Entity State Base class, describes the state of interactability for owner Entity</summary>
    public abstract class EntityStateBase
    {
        public abstract EntityState StateValue { get; }

        protected abstract void PerformStep(EntityStateMachine fsm, Vector3 pos);
        public abstract void BeginState (EntityStateMachine fsm);
        public abstract void EndState (EntityStateMachine fsm);

        /// <summary>
        /// Returns without PerformStep when ShowContextMenu reports that it consumed the tap.
        /// </summary>
        public void UserClicked(EntityStateMachine fsm, Vector3 pos)
        {
            if (ShowContextMenu(fsm))
            {
                return;
            }

            PerformStep(fsm, pos);
        }

        /// <summary>
        /// The default consumes nothing, so the tap goes on to PerformStep.
        /// </summary>
        protected virtual bool ShowContextMenu(EntityStateMachine fsm)
        {
            return false;
        }
    }


    public sealed class EntityStateCollect : EntityStateBase
    {
    	public override EntityState StateValue
    	{
    		get { return EntityState.Collect; }
    	}

        protected override bool ShowContextMenu(EntityStateMachine fsm)
        {
            if(fsm == null)
			{
				throw new ArgumentNullException("fsm");
			}

            if (fsm.Owner == null)
            {
                throw new InvalidOperationException("State machine has no fsm.Owner");
            }

            // The checks run in order. An IP unlock tag opens the story menu and consumes the tap.
            // A weighted reward opens a new mystery box speed-up screen only if none is open, and
            // consumes the tap only in that case. Otherwise a building ready to collect outside
            // construction just bounces, and the tap goes on to collect.
            if(fsm.Owner.HasIpUnlockTag)
            {
                StoryMenuScreen.Show(true, fsm.Owner.Owner.ServerInstanceId);
                return true;
            }

            if(fsm.Owner.Item.HasWeightedReward)
            {
				Princess.Game.UX.ScreenManager sm = Service.Get<Princess.Game.UX.ScreenManager>();
				if(sm!=null)
				{

					MysteryBoxSpeedupScreen mysteryBoxSpeedScreen = sm.GetScreen<Princess.Game.UX.Screens.MysteryBoxSpeedupScreen>();

					if (mysteryBoxSpeedScreen == null)
					{
						mysteryBoxSpeedScreen = new MysteryBoxSpeedupScreen(fsm.Owner.Entity);
						mysteryBoxSpeedScreen.Load();
						return true;
					}
				}

            }
            else if(!fsm.Owner.CurrentSequenceStep.HasTag("@CRAFTING") &&
                    fsm.Owner.CurrentSequenceStep.HasReward &&
                fsm.Owner.Entity.IsBuilding &&
                fsm.Owner.Entity.IsReadyToCollect &&
                    !fsm.Owner.Entity.IsConstructState)
            {
                fsm.Owner.Entity.PlayBounce();
            }

            return false;
        }

        protected override void PerformStep(EntityStateMachine fsm, Vector3 pos)
        {
            fsm.Owner.Collect(pos);

        }

        public override void BeginState(EntityStateMachine fsm)
        {
            // Auto-collecting entities outside construction collect straight away at a zero
            // position. They skip both the indicator and the ready-to-collect event.
            if( fsm.Owner != null && fsm.Owner.AutoCollect && fsm.Owner.Entity != null && !fsm.Owner.Entity.IsConstructState )
            {
                PerformStep(fsm, Vector3.zero);
            }
            else
            {

				//only show the collect indicator if it exists and if the entity is not under construction.
				if (!string.IsNullOrEmpty(fsm.Owner.CurrentActionEndItemIcon))
				{
					if (fsm.Owner.Entity.IsBuilding && fsm.Owner.Entity.IsReadyToCollect && !fsm.Owner.Entity.IsConstructState)
					{
						fsm.Owner.Entity.PlayBounce();
					}

					if (!fsm.Owner.Entity.IsConstructState)
					{
						Princess.Game.World.Module.EntityIndicatorModule indicatorModule = fsm.Owner.Entity.GetModule<Princess.Game.World.Module.EntityIndicatorModule>();
						if (indicatorModule != null)
						{
							if (fsm.Owner.Entity.IsChest || fsm.Owner.Entity.IsChunk)
							{
								// The returned removal callback is kept on the owner so that
								// EndState can remove this indicator.
								fsm.Owner.collectIndicatorRemovalCallback = indicatorModule.AddIndicator(Princess.Game.World.Module.EntityIndicatorModule.IndicatorState.MomentComplete);
							}
							else
							{
								EntityIndicatorModule.IndicatorState state = EntityIndicatorModule.IndicatorState.EmptyState;

								if (fsm.Owner.Entity.IsSpawnable)
								{
									state = EntityIndicatorModule.IndicatorState.SpawnableCollect;

								}
								else
								{
									 state = fsm.Owner.Entity.Item.IsActiveEventItem ? EntityIndicatorModule.IndicatorState.EventCollect : Princess.Game.World.Module.EntityIndicatorModule.IndicatorState.Collect;
								}
								
								fsm.Owner.collectIndicatorRemovalCallback = indicatorModule.AddIndicator(state);
							}
						}
					}

					if (fsm.Owner.Entity.IsConstructState)
					{
						Princess.Game.World.Module.EntityIndicatorModule indicatorModule = fsm.Owner.Entity.GetModule<Princess.Game.World.Module.EntityIndicatorModule>();
						if (indicatorModule != null)
						{
							indicatorModule.DisableTimerIndicator();
						}
					}
				}

                Service.Get<Princess.Game.Events.GameEvents>().FireEvent(Princess.Game.Events.GameEventType.ENTITY_READY_TO_COLLECT, fsm.Owner.Item.Uid);
            }

        }

		public override void EndState(EntityStateMachine fsm)
		{

			// Calls the removal once and then clears it, so a later EndState does not call it
			// again.
			if (fsm.Owner.collectIndicatorRemovalCallback != null)
			{
				fsm.Owner.collectIndicatorRemovalCallback();
				fsm.Owner.collectIndicatorRemovalCallback = null;
			}
		}
	}

}
