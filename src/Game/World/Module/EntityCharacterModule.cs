/*
 * Runs a world character's behaviour state machine, its lock, quest and busy indicators, its
 * reaction to level-ups and its outfit. Attach builds the character's item instance, registers it
 * with the player's CharacterModule and subscribes to the character's XP, level and
 * level-up-duration player scalars. Detach undoes each of those steps. SetActionState is the hub:
 * every transition cancels both timers, stops or starts pathing and refreshes the busy indicator.
 * Timers and pathing callbacks re-enter through UpdateActiveState and the DestinationReached
 * handlers, which gives the Idle → Wander → Idle loop. Outfit changes wait for a server response,
 * while a saved outfit is applied directly on Load.
 */
namespace Princess.Game.World.Module
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	using Boomlagoon.JSON;

	using UnityEngine;

	using Princess.Game;
	using Princess.Game.BILogging;
	using Princess.Game.Config;
	using Princess.Game.Data;
	using Princess.Game.Data.Items;
	using Princess.Game.Events;
	using Princess.Game.Player;
	using Princess.Game.Player.Module;
	using Princess.Game.Server.Commands;
	using Princess.Game.Server.Veltanor;
	using Princess.Game.Tasking;
	using Princess.Game.UX.Screens;
	using Princess.Utils;
	using Princess.Utils.Diagnostics;
	using Princess.Utils.GUI;

	/// <summary>
	/// Attached to a character entity, and persisted under the "currentOutfit" key.
	/// </summary>
	public class EntityCharacterModule : Module<Princess.Game.World.Entity>, IDebugGUI, IPersistable
	{
		/// <summary>
		/// Values of the character animator's "state" integer (see Utilities.CharAnimState).
		/// </summary>
		public enum AnimationState
		{
			IDLE = 0,
			MOVE = 1,
			TASK = 100,
			/// <summary>
			/// CelebratingLevelUp passes the literal 103 to Owner.SetAnimationState, which is this
			/// value.
			/// </summary>
			NODDING = 103
		}

		/// <summary>
		/// The celebration timer is the "level_up" clip length times this count, so a 2 second clip
		/// keeps the character celebrating for 6 seconds.
		/// </summary>
		private const int	   CELEBRATION_ANIM_PLAY_COUNT 	= 3;
		/// <summary>
		/// If the level-up duration scalar changes more than this many seconds after the last level
		/// change, OnLevelDurationSet reports the level as one higher.
		/// </summary>
		private const float   MAX_LEVEL_TIME_DIFFERENCE 	= 5.0f;

		private int				levelUpEventId 				= 0;
		/// <summary>
		/// One field is shared by every quest listener, so each quest update removes whatever
		/// indicator the previous update added before it adds its own.
		/// </summary>
		private Action			questIndicatorRemovalCallback;
		/// <summary>
		/// Removal callback for the Hidden or CharacterTasking indicator;
		/// UpdateActionStateIndicator replaces it on every state change.
		/// </summary>
		private Action			busyIndicatorRemovalCallback;
		/// <summary>
		/// Holds the requested outfit uid while a server outfit change is in flight, and is empty
		/// otherwise; GetCurrentOutfitIcon prefers it over ActiveOutfit.
		/// </summary>
		private string			pendingOutfitUid 			= string.Empty;
		/// <summary>
		/// GameTime of the most recent level change, read by OnLevelDurationSet.
		/// </summary>
		private float			timeOfLastLevelUp 			= 0.0f;
		/// <summary>
		/// Found lazily the first time the entity becomes visible; it stays null, and the search
		/// repeats, while no SphereCollider exists under the root.
		/// </summary>
		private SphereCollider 	collider;
		/// <summary>
		/// Null whenever no idle timer is pending; transitions and ClearTimedEvent reset it, and
		/// timer callbacks test it before acting.
		/// </summary>
		private TimedEvent 		idleTimedEvent;
		private TimedEvent		celebrationTimedEvent;

	#region IDebugGUI

		string IDebugGUI.DisplayName { get { return "Character Module"; } }

	#endregion


	#region IPersistable

		/// <summary>
		/// An empty or missing saved value leaves ActiveOutfit unchanged; otherwise the outfit is
		/// applied locally without contacting the server.
		/// </summary>
		void IPersistable.Load(JSONObject json) {
			var outfit = json[PersistenceName].Str;
			if(!string.IsNullOrEmpty(outfit))
			{
				InitCurrentOutfit( outfit );
			}
		}
		/// <summary>
		/// Saves ActiveOutfit, not pendingOutfitUid, so an outfit change still waiting on the
		/// server is not persisted.
		/// </summary>
		void IPersistable.Save(JSONObject json) { json[PersistenceName] = ActiveOutfit; }
		void IPersistable.Init() { }

		public override string PersistenceName { get { return "currentOutfit"; } }

	#endregion
				
		public string				CharacterUid { get { return Owner.Item.Uid; } }
		/// <summary>
		/// Player scalar names are built from the item uid; for an item uid "c1" these are "c1_xp"
		/// and "c1_level".
		/// </summary>
		public string				CharXPScalar { get { return Item.Uid + "_xp"; } }
		public string 				CharLevelScalar { get { return Item.Uid + "_level"; } }

		/// <summary>
		/// Created in Attach; Item, Unlocked, CanUnlock and MoveSpeed all dereference it, so they
		/// cannot be used before Attach.
		/// </summary>
		public CharacterItem.Instance ItemInstance { get; private set; }
		public float				MoveSpeed 			{ get { return Item.MoveSpeed; } }
		public string 				ActiveOutfit 		{ get; set; }
		public bool 				ShouldPlayCelebrationAnimation { get; set; }

		/// <summary>
		/// False in Wander, Idle and CelebratingLevelUp, and also once the active task has started
		/// its delay-out. Any other state, including Locked, IdleDelay, Tasking and TaskingMobile,
		/// counts as busy.
		/// </summary>
		public bool					IsBusy				{ get
			{
				if(ActionState == CharacterActionState.Wander ||
					ActionState == CharacterActionState.Idle ||
					ActionState == CharacterActionState.CelebratingLevelUp)
				{
					return false;
				}
				else if(Owner.CharacterActiveTask != null && Owner.CharacterActiveTask.HasDelayOutStarted)	//just exiting a task
				{
					return false;
				}
				else
				{
					return true;
				}
			} }

		public CharacterActionState	ActionState			{ get; private set; }
		public CharacterItem 		Item 				{ get { return ItemInstance.Item; } }

		public bool			Unlocked			{ get { return ItemInstance.Unlocked; } }

		/// <summary>
		/// For an item uid "c1" this gives "c1_levelup_duration".
		/// </summary>
		private string CharacterLevelUpDurationScalar { get { return string.Format("{0}_levelup_duration", Item.Uid); } }

		public bool			CanUnlock	{ get { return ItemInstance.ActiveCharacterUnlockItem.CanComplete; } }

		public override void Attach()
		{
			Owner.OnVisibilityChanged += OnVisibilityChanged;

			// Must come first, because almost every property used below reads through
			// ItemInstance.
			ItemInstance = new CharacterItem.Instance(Owner, Owner.Item as CharacterItem);

			// Register the item instance with the character module
			CharacterModule module = Service.Get<GamePlayer>().GetModule<CharacterModule>();
			if(module != null)
			{
				module.Add(ItemInstance);
			}

			// If the character is unlocked then set the action state
			if( ItemInstance.Unlocked )
			{
				SetUnlocked();
			}
			else
			{
				// Wait for the character to be unlocked.
				ItemInstance.UnlockEvent += OwnerUnlockEvent;

				SetActionState( CharacterActionState.Locked );
			}
			// Handle level updated events.
			PlayerData playerData = Service.Get<PlayerData>();
			int level = playerData.GetScalar( this.CharLevelScalar );
			// A level of 0 is treated as unset and seeded to 1. This happens before OnLevelChanged
			// is subscribed, so the seed sends no BI event and starts no celebration.
			if( level == 0 )	// Set the level scalar to 1.
			{
				playerData.SetScalar( CharLevelScalar, 1 );
			}

			CharacterLevelUpData levelUpData = Service.Get<CharacterLevelUpData>();
			if(levelUpData != null)
			{
				// Caps the XP scalar at the level-up data's MaxXp. The cap is skipped when that
				// service is absent.
				playerData.SetScalarCap(CharXPScalar, levelUpData.MaxXp);
			}

			// These three subscriptions are removed in Detach; the handlers must stay as method
			// groups so that removal matches.
			playerData.ScalarEventHandler(CharXPScalar).Changed += CharacterXpChanged;

			playerData.ScalarEventHandler( CharLevelScalar ).Changed += OnLevelChanged;

			playerData.ScalarEventHandler( CharacterLevelUpDurationScalar ).Changed += OnLevelDurationSet;

			ActiveOutfit = Item.DefaultOutfit;
			ShouldPlayCelebrationAnimation = false;

			// Remove the handler once this character has been created
			var entityCreatedRemovalKey = 0;
			entityCreatedRemovalKey = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_CREATED, (args) =>
				{
					Entity entity = args[0] as Entity;
					if(entity != null && entity.UID == CharacterUid)
					{
						Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_CREATED, entityCreatedRemovalKey);

						// Wait until the character is loaded before checking for an active quest
						SetupLockedIndicator();
					
						QuestModule questModule = Service.Get<GamePlayer>().GetModule<QuestModule>();
						if(questModule != null)
						{
							// Each active quest whose giver is this character gets a scalar
							// listener that drives the quest indicator.
							foreach(KeyValuePair<string, QuestItem.Instance> entry in questModule.ActiveQuests)
							{
								var quest = entry.Value;
								if(quest.QuestGiver == Owner.UID)
								{
									AddQuestListenerForIndicator(quest.Item.Uid);
								}
							}
						}
					}
				});
		}

		/// <summary>
		/// Sends the BI event and sets ShouldPlayCelebrationAnimation even when SetActionState then
		/// refuses the celebration because the character is busy.
		/// </summary>
		private void OnLevelChanged(string scalar, int oldValue, int newValue)
		{
			Service.Get<BI>().SendCharacterLevelUpAction(Item.Uid, newValue, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString());

			ShouldPlayCelebrationAnimation = true;
			SetActionState(CharacterActionState.CelebratingLevelUp);

			// Recorded so a duration value that arrives shortly afterwards can be matched to this
			// level change.
			timeOfLastLevelUp = Service.Get<GameEvents>().GameTime;
		}

		/// <summary>
		/// Example: the level scalar changes to 4 at GameTime 100. A duration arriving at 103
		/// (difference 3) is reported with level 4; one arriving at 107 (difference 7) is reported
		/// with level 5. newValue is passed through as the duration.
		/// </summary>
		private void OnLevelDurationSet(string scalar, int oldValue, int newValue)
		{
			// This value needs to correspond to the current level not the new level for BI.
			int level = Service.Get<PlayerData>().GetScalar(CharLevelScalar);
			float timeDifference = Service.Get<GameEvents>().GameTime - timeOfLastLevelUp;
			if( timeDifference > MAX_LEVEL_TIME_DIFFERENCE )
			{
				level++;
			}

			string actionStream = string.Format("{0}|{1}", "character_level_up", level);
			Service.Get<BI>().SendTimingAction( string.Format("character_level_up_{0}", Item.Uid), actionStream, newValue, Item.Uid);
		}

		private void CharacterXpChanged(string scalar, int oldValue, int newValue)
		{
			// Forwards both the old and the new XP to CharacterLevelUpData, keyed by the entity's
			// character uid.
			Service.Get<CharacterLevelUpData>().UpdateCharacterXp(this.CharacterUid, oldValue, newValue);
		}

		/// <summary>
		/// Reverses Attach: it unsubscribes the visibility and scalar handlers, deregisters the
		/// item instance and cancels both timers.
		/// </summary>
		public override void Detach()
		{
			Owner.OnVisibilityChanged -= OnVisibilityChanged;

			// De-Register the item instance with the character module
			CharacterModule module = Service.Get<GamePlayer>().GetModule<CharacterModule>();
			if(module != null)
			{
				module.Remove(ItemInstance);
			}

			// Unregister for level up event.
			Service.Get<PlayerData>().ScalarEventHandler(CharXPScalar).Changed -= CharacterXpChanged;

			Service.Get<PlayerData>().ScalarEventHandler( CharLevelScalar ).Changed -= OnLevelChanged;

			Service.Get<PlayerData>().ScalarEventHandler( CharacterLevelUpDurationScalar ).Changed -= OnLevelDurationSet;

			// OwnerUnlockEvent already unsubscribed itself once unlocked, so this is only needed
			// while the character is still locked.
			if(ItemInstance != null && !ItemInstance.Unlocked)
			{
				// Stop waiting for the character to be unlocked.
				ItemInstance.UnlockEvent -= OwnerUnlockEvent;
			}

			// Cancelled so neither timer can call UpdateActiveState, and thereby SetActionState,
			// after the module is detached.
			ClearTimedEvent(ref idleTimedEvent);
			ClearTimedEvent(ref celebrationTimedEvent);

			base.Detach();
		}

		/// <summary>
		/// Each time the entity becomes visible, it moves the collider to the character layer on
		/// first discovery. It then resets the radius from the CHARACTER_COLLISION_RADIUS constant
		/// when that constant exists.
		/// </summary>
		private void OnVisibilityChanged(bool visible)
		{
			if(visible)
			{
				// found collider
				if(collider == null)
				{
					collider = FindSphereCollider(Owner.UnityObject.Root);
					if(collider != null) { collider.gameObject.layer = Constants.Layer.CHARACTER_LAYER; }
				}

				ConstantItem constantItem;
				if(collider != null && Service.Get<GameData>().TryGetItem("CHARACTER_COLLISION_RADIUS", out constantItem))
				{
					collider.radius = constantItem.FloatValue;
				}
			}
		}

		/// <summary>
		/// Depth-first search: it checks the transform itself, then each child subtree in order. It
		/// returns the first SphereCollider found, or null if none exists.
		/// </summary>
		private SphereCollider FindSphereCollider(Transform xform)
		{
			SphereCollider foundColl = xform.GetComponent<SphereCollider>();
			if(foundColl != null)
			{
				return foundColl;
			}
			else
			{
				foreach(Transform child in xform)
				{
					SphereCollider coll = FindSphereCollider(child);
					if(coll != null)
					{
						return coll;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Takes the field by ref so the caller's field is nulled as well, which the null checks in
		/// timer callbacks rely on.
		/// </summary>
		private void ClearTimedEvent(ref TimedEvent timedEvent)
		{
			if(timedEvent != null)
			{
				Service.Get<GameEvents>().StopTimedEvent(timedEvent);
				timedEvent = null;
			}
		}

		private void OwnerUnlockEvent()
		{
			ItemInstance.UnlockEvent -= OwnerUnlockEvent;

			SetUnlocked();
		}

		private void SetUnlocked()
		{
			SetActionState(CharacterActionState.Idle);
		}

		public void ShowUnlockScreen()
		{
			// The screen opens only when an unlock item exists and its scaled cost is not zero.
			if( ItemInstance.ActiveCharacterUnlockItem != null && !ItemInstance.ActiveCharacterUnlockItem.IsScaledCostZero)
			{
				CharacterUnlockScreen unlockScreen = new CharacterUnlockScreen(Owner, ItemInstance, ItemInstance.ActiveCharacterUnlockItem);
				unlockScreen.Load();
			}
		}

		/// <summary>
		/// Only for a locked owner. The indicator starts as Collect when the unlock can already be
		/// completed, otherwise as Lock.
		/// </summary>
		private void SetupLockedIndicator()
		{
			if(Owner.IsCharacterLocked)
			{
				var indicatorModule = Owner.GetModule<EntityIndicatorModule>();
				if(indicatorModule != null)
				{
					var indicatorState = ItemInstance.ActiveCharacterUnlockItem.CanComplete ?
						EntityIndicatorModule.IndicatorState.Collect : EntityIndicatorModule.IndicatorState.Lock;
					var indicatorRemovalCallback = indicatorModule.AddIndicator(indicatorState);

					var eventListenerId = 0;
					// The id is captured by the lambda so the handler can remove itself once the
					// character is unlocked. Events for other entities are ignored.
					eventListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.CHARACTER_UNLOCK_UPDATE, (args) =>
						{
							string uid = args[0] as string;
							if( uid != Owner.UID )
							{
								return;
							}

							if( !Owner.IsCharacterLocked )
							{
								indicatorRemovalCallback.Invoke();
								indicatorRemovalCallback = null;

								Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHARACTER_UNLOCK_UPDATE, eventListenerId);
							}
							else if( ItemInstance.ActiveCharacterUnlockItem.CanComplete )
							{
								indicatorRemovalCallback.Invoke();
								indicatorRemovalCallback = indicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.Unlocked);
								Service.Get<AudioManager>().PlaySound("UI/Character/Unlock", "#8 Character Icon switched to Unlocked");
							}
						});
				}
			}
		}

		public void AddQuestListenerForIndicator(string questUid)
		{
			// The quest's state is read from the player scalar named by the quest uid.
			var questScalarBindId = Service.Get<PlayerData>().RegisterScalarUpdate(questUid, QuestScalarListener);

			// now run an initial update
			string initialValue = Service.Get<PlayerData>().GetScalar(questUid).ToString();
			string initialOldValue = initialValue;
			int initialRegisteredId = questScalarBindId;
			string initialUid = questUid;

			// Calls the listener once by hand with the current value as both old and new, so the
			// indicator matches the quest's state right away.
			QuestScalarListener(initialValue, initialOldValue, initialUid, initialRegisteredId);
		}
		/// <summary>
		/// Removes the previous quest indicator, then parses the scalar string as an int
		/// QuestState. Available shows QuestNew and Completed shows QuestComplete; other states
		/// show nothing. Collected also unregisters this binding, so that quest sends no further
		/// updates.
		/// </summary>
		private void QuestScalarListener(string newValue, string oldValue, string scalarUid, int bindId)
		{
			if(questIndicatorRemovalCallback != null)
			{
				questIndicatorRemovalCallback.Invoke();
				questIndicatorRemovalCallback = null;
			}

			QuestItem.QuestState state = (QuestItem.QuestState)Convert.ToInt32(newValue);
			
			var indicatorModule = Owner.GetModule<EntityIndicatorModule>();
			if(indicatorModule != null)
			{
				if(state == QuestItem.QuestState.Available)
				{
					questIndicatorRemovalCallback = indicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.QuestNew);
				}
				else if(state == QuestItem.QuestState.Completed)
				{
					questIndicatorRemovalCallback = indicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.QuestComplete);
				}
			}
			if(state == QuestItem.QuestState.Collected)
			{
				Service.Get<PlayerData>().UnregisterScalarUpdate(bindId);
			}
		}

		/// <summary>
		/// Only Tasking blocks quests here; other busy states do not. It returns true at the first
		/// active quest given by this character whose AdvanceQuest succeeds. No module or no match
		/// gives false.
		/// </summary>
		public bool TryToAdvanceQuest()
		{
			// don't allow quests to process if the character is busy
			if(ActionState == CharacterActionState.Tasking)
			{
				return false;
			}

			GamePlayer player = Service.Get<GamePlayer>();
			if(player == null)
			{
				return false;
			}
			QuestModule questModule = player.GetModule<QuestModule>();
			if(questModule == null)
			{
				return false;
			}

			foreach(KeyValuePair<string, QuestItem.Instance> entry in questModule.ActiveQuests)
			{
				var quest = entry.Value;
				if(quest.QuestGiver == Owner.UID && quest.AdvanceQuest())
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Picks an idle duration between the wander-wait constants, with defaults of 5 and 10
		/// seconds. It may also play an idle override, then schedules UpdateActiveState, which
		/// moves the character to Wander.
		/// </summary>
		private void SetActionStateIdle()
		{
			float minWanderTime = 5.0f;
			float maxWanderTime = 10.0f;

			var gameData = Service.Get<GameData>();
			if(gameData != null)
			{
				ConstantItem minWanderTimeConstant = null;
				if(gameData.TryGetItem("MIN_WANDER_WAIT_TIME", out minWanderTimeConstant))
				{
					minWanderTime = minWanderTimeConstant.FloatValue;
				}

				ConstantItem maxWanderTimeConstant = null;
				if(gameData.TryGetItem("MAX_WANDER_WAIT_TIME", out maxWanderTimeConstant))
				{
					maxWanderTime = maxWanderTimeConstant.FloatValue;
				}
			}

			// Clamps an inverted range: min 8 and max 6 becomes 8..8, giving exactly 8 seconds.
			maxWanderTime = Mathf.Max(maxWanderTime, minWanderTime);
			float idleTime = UnityEngine.Random.Range(minWanderTime, maxWanderTime);

			// A roll below 0.3 plays idle_active, a roll from 0.3 up to 0.45 plays wave, and
			// higher rolls play no override.
			float val = UnityEngine.Random.Range(0.0f, 1.0f);
			// Both triggers are cleared first so one left set by an earlier idle cannot fire
			// alongside the new choice.
			Owner.ResetAnimationTrigger("idle_active");
			Owner.ResetAnimationTrigger("wave");
			if(val < 0.3f)
			{
				// play the idle_active as override, if it exists
				Animator anim = Owner.Animator;
				if(anim != null)
				{
					EntityCharacterAnimationModule animationModule = Owner.GetModule<EntityCharacterAnimationModule>();
					if(animationModule != null && Owner != null)
					{
						float clipLength = animationModule.GetAnimationOverrideClipLength( "idle_active" );
						// The idle is extended to cover the whole clip plus one second: a 6 second
						// idle with a 7.5 second clip becomes 8.5 seconds.
						idleTime = Mathf.Max(idleTime, clipLength + 1.0f); //add a buffer time for safety
						Owner.SetAnimationTrigger("idle_active");
					}
				}
			}
			else if(val < 0.45f)
			{
				// play the wave an animation override, if it exists
				Animator anim = Owner.Animator;
				if(anim != null)
				{
					EntityCharacterAnimationModule animationModule = Owner.GetModule<EntityCharacterAnimationModule>();
					if(animationModule != null)
					{
						float clipLength = animationModule.GetAnimationOverrideClipLength( "wave" );
						idleTime = Mathf.Max(idleTime, clipLength + 1.0f); //add a buffer time for safety
						Owner.SetAnimationTrigger("wave");
					}
				}
			}

			// Stored so the next transition can cancel it through ClearTimedEvent.
			idleTimedEvent = Service.Get<GameEvents>().StartTimedEvent(idleTime, () => {
					UpdateActiveState();
				});
		}

		public void SetActionState(CharacterActionState next)
		{
			// When supressing wander, do not goto wander - go to idle instead
			if( next == CharacterActionState.Wander )
			{
				int wanderState = Service.Get<PlayerData>().GetScalar("suppress_wander");
				if( wanderState == 1 )
				{
					next = CharacterActionState.Idle;
				}
			}

			// Returns before anything changes, so the current state, its timers and its pathing
			// are left intact.
			if(next == CharacterActionState.CelebratingLevelUp
				&& ActionState != CharacterActionState.Idle
				&& ActionState != CharacterActionState.Wander)
			{
				// a busy character skips the celebration
				return;
			}

			ActionState = next;
			var pathing = Owner.GetModule<EntityPathingModule>();

			// Every transition cancels both timers, so a timer belonging to the previous state can
			// never fire into the new one.
			ClearTimedEvent(ref idleTimedEvent);
			ClearTimedEvent(ref celebrationTimedEvent);

			switch(next)
			{
				case CharacterActionState.Locked:
				{
					// stop moving and wait to be unlocked
					StopPathing();
					break;
				}
				case CharacterActionState.Busy:
				{
					// play default idle and let the character keep their position
					StopPathing();
					break;
				}
				case CharacterActionState.Idle:
				{
					// play default idle and let the character keep their position
					StopPathing();
					SetActionStateIdle();
					break;
				}
				case CharacterActionState.Wander:
				{
					// pick an end position for the character and move there
					MoveToNextWanderTile(DestinationReached);
					break;
				}
				case CharacterActionState.Tasking:
				{
					// do nothing for now
					break;
				}
				case CharacterActionState.TaskingMobile:
				{
					// idle some, then move to another mobile tile
					StopPathing();

					// With MobileIdleFirst, it calls the arrival handler directly as a successful
					// arrival, so the character idles before its first move.
					if(Owner.CharacterActiveTask.Item.MobileIdleFirst)
					{
						TaskingDestinationReached(pathing, true);				
					}
					else
					{
						MoveToNextWanderTile(TaskingDestinationReached);
					}
					break;
				}
				case CharacterActionState.IdleDelay:
				{
					// IdleDelay only plays the idle animation; it does not stop pathing or start a
					// timer.
					Owner.SetAnimationState( 0, "idle" );
					break;
				}
				case CharacterActionState.CelebratingLevelUp:
				{
					StopPathing();
					// Without an animation module no timer starts, so the character stays in this
					// state until something else calls SetActionState.
					Owner.SetAnimationState( 103, string.Empty );
					EntityCharacterAnimationModule animModule = Owner.GetModule<EntityCharacterAnimationModule>();
					if(animModule != null)
					{
						float baseAnimLength = animModule.GetAnimationOverrideClipLength("level_up");
						float timerDelay = baseAnimLength * (float)CELEBRATION_ANIM_PLAY_COUNT;
						celebrationTimedEvent = Service.Get<GameEvents>().StartTimedEvent(timerDelay, () => {
							UpdateActiveState();
						});
					}
					break;
				}
			}

			// update any indicators accordingly
			UpdateActionStateIndicator();

			if(GameConfig.IsDevEnvironment && Cheats.ShowInGameDebugText)
			{
				WorldDebugText.SetDebugText(Owner.UnityObject.RootObject, new Vector3(0.0f, 22.0f, 0.0f), "State: " + ActionState.ToString());
			}
		}

		private void StopPathing()
		{
			// Returns early when there is no pathing module or no active path. Otherwise it stops
			// and unhooks both arrival handlers, so an interrupted path cannot call back into the
			// state machine.
			EntityPathingModule pathing = Owner.GetModule<EntityPathingModule>();
			if(pathing == null)
			{
				return;
			}

			if(!pathing.IsPathing)
			{
				return;
			}

			pathing.Stop(false);

			pathing.OnDestinationReached -= DestinationReached;
			pathing.OnDestinationReached -= TaskingDestinationReached;
		}

		/// <summary>
		/// Always removes the previous busy indicator. Busy adds Hidden, Tasking adds
		/// CharacterTasking, and every other state leaves no busy indicator.
		/// </summary>
		private void UpdateActionStateIndicator()
		{
			if(busyIndicatorRemovalCallback != null)
			{
				busyIndicatorRemovalCallback.Invoke();
				busyIndicatorRemovalCallback = null;
			}

			var indicatorModule = Owner.GetModule<EntityIndicatorModule>();
			if(indicatorModule != null)
			{
				if(ActionState == CharacterActionState.Busy)
				{
					busyIndicatorRemovalCallback = indicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.Hidden);
				}
				else if(ActionState == CharacterActionState.Tasking)
				{
					busyIndicatorRemovalCallback = indicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.CharacterTasking);
				}
			}
		}

		/// <summary>
		/// Timer callbacks land here; the null checks make a call with no pending timer do nothing.
		/// Idle moves on to Wander, and CelebratingLevelUp returns to Idle. Any other state is
		/// ignored.
		/// </summary>
		public void UpdateActiveState()
		{
			switch(ActionState)
			{
				case CharacterActionState.Idle:
				{
					if(idleTimedEvent == null)
					{
						return;
					}
					ClearTimedEvent(ref idleTimedEvent);
					if(ActionState == CharacterActionState.Idle)
					{
						SetActionState(CharacterActionState.Wander);
					}
					break;
				}
				case CharacterActionState.CelebratingLevelUp:
				{
					if(celebrationTimedEvent == null)
					{
						return;
					}
					// This timer has already fired, so the field is only nulled, not stopped.
					celebrationTimedEvent = null;
					SetActionState(CharacterActionState.Idle);
					break;
				}
			}
		}

		/// <summary>
		/// Validates the outfit and builds its prefab path. It then sends a server command and
		/// applies the outfit only when the response status is 0. A uid equal to the character's
		/// own item uid selects the character's default art. Unknown or unowned outfits are logged
		/// and rejected.
		/// </summary>
		public void ChangeOutfit(string selectedOutfit)
		{
			// don't swap if already using that outfit
			if(ActiveOutfit == selectedOutfit)
			{
				return;
			}

			// don't allow the character to swap to a locked outfit
			string outfitArt = "Art/Prefab/Entity/"; // hard coding this path is a bad idea, but no other way to get it :(
			if(selectedOutfit == Item.Uid)
			{
				outfitArt += Item.InWorldArt;
			}
			else
			{
				OutfitItem outfitItem;
				if(!Service.Get<GameData>().TryGetItem(selectedOutfit, out outfitItem))
				{
					Log.Error( "EntityCharacterModule cannot find outfit item with uid: {0}", selectedOutfit );
					return;
				}
				if(!outfitItem.IsOwned)
				{
					Log.Error("EntityCharacterModule is trying to swap to a locked outfit: {0}", selectedOutfit);
					return;
				}

				outfitArt += outfitItem.InWorldArt;
			}

			// Until the response arrives, GetCurrentOutfitIcon shows this outfit, even though
			// ActiveOutfit and the prefab still hold the old one.
			pendingOutfitUid = selectedOutfit;

			// build a command for the server so that the choice can be shared across devices
			var command = new PlayerOutfitChangeCommand(CharacterUid, selectedOutfit, (PlayerOutfitChangeResponse response) =>
				{
					if(response.Status == 0)
					{	
						// send bi then continue
						Service.Get<BI>().SendOutfitChangedAction(selectedOutfit, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString());

						ActiveOutfit = selectedOutfit;
						Owner.SwapPrefab(outfitArt);
						UpdateCharacterIndicator(selectedOutfit);
					}
					else
					{
						Log.Error("Server API - Unable to complete change outfit {0} for character. Status Code: {1}", selectedOutfit, response.Status);
					}
					// Cleared on success and on failure alike, so a failed change falls back to
					// showing ActiveOutfit.
					pendingOutfitUid = string.Empty;
				});

			// send the command to the server
			Service.Get<IServerAPI>().Sync(command);
		}
		/// <summary>
		/// Runs the same validation and path building as ChangeOutfit, but applies the outfit at
		/// once with no server command, no BI event and no pending state.
		/// </summary>
		public void InitCurrentOutfit(string currentOutfit)
		{
			// don't swap if already using that outfit
			if(ActiveOutfit == currentOutfit)
			{
				return;
			}

			// don't allow the character to swap to a locked outfit
			string outfitArt = "Art/Prefab/Entity/"; // hard coding this path is a bad idea, but no other way to get it :(
			if(currentOutfit == Item.Uid)
			{
				outfitArt += Item.InWorldArt;
			}
			else
			{
				OutfitItem outfitItem;
				if(!Service.Get<GameData>().TryGetItem(currentOutfit, out outfitItem))
				{
					Log.Error( "EntityCharacterModule::InitCurrentOutfit cannot find outfit item with uid: {0}", currentOutfit );
					return;
				}
				if(!outfitItem.IsOwned)
				{
					Log.Error("EntityCharacterModule::InitCurrentOutfit is trying to swap to a locked outfit: {0}", currentOutfit);
					return;
				}

				outfitArt += outfitItem.InWorldArt;
			}

			ActiveOutfit = currentOutfit;
			Owner.SwapPrefab(outfitArt);
			
			UpdateCharacterIndicator(currentOutfit);
		}

		public string GetCurrentOutfitIcon()
		{
			var gameData = Service.Get<GameData>();
			if(gameData == null)
			{
				Log.Error("GameData Null in EntityCharacterModule");
				return string.Empty;
			}
			OutfitItem outfitItem;
			// Uses the pending outfit while a change is in flight, otherwise the active one. A
			// failed lookup is logged and returns an empty string.
			if(!gameData.TryGetItem(string.IsNullOrEmpty(pendingOutfitUid) ? ActiveOutfit : pendingOutfitUid, out outfitItem))
			{
				Log.Error( "EntityCharacterModule::GetCurrentOutfitIcon cannot find outfit item with uid: {0}", string.IsNullOrEmpty(pendingOutfitUid) ? ActiveOutfit : pendingOutfitUid );
				return string.Empty;
			}
			return outfitItem.Icon;
		}

		/// <summary>
		/// Asks the indicator screen to refresh its character icon; the newOutfit argument is not
		/// read.
		/// </summary>
		private void UpdateCharacterIndicator(string newOutfit)
		{
			var indicatorModule = Owner.GetModule<EntityIndicatorModule>();
			if(indicatorModule != null)
			{
				var indicatorScreen = indicatorModule.IndicatorScreen;
				if(indicatorScreen != null)
				{
					indicatorScreen.SetCharacterIcon();
				}
			}
		}

		/// <summary>
		/// One-shot: it unsubscribes itself, then goes Idle whether or not the path succeeded.
		/// </summary>
		private void DestinationReached(EntityPathingModule pathing, bool pathingSuccess)
		{
			pathing.OnDestinationReached -= DestinationReached;

			SetActionState(CharacterActionState.Idle);
		}

		/// <summary>
		/// Drives the mobile-tasking loop of move, idle, move. It unsubscribes itself and cancels
		/// any idle timer. It returns if the state is no longer TaskingMobile, retries the move
		/// after 0.1 seconds on failure, and otherwise idles before the next move.
		/// </summary>
		private void TaskingDestinationReached(EntityPathingModule pathing, bool pathingSuccess)
		{
			pathing.OnDestinationReached -= TaskingDestinationReached;
			ClearTimedEvent(ref idleTimedEvent);

			// bail if character is no longer mobile
			if(ActionState != CharacterActionState.TaskingMobile)
			{
				return;
			}

			// if we failed, then try again in a little bit
			if(!pathingSuccess)
			{
				// NOTE: technically the character could get stuck if no other open tile exists, but that should never happen...but who knows? :)
				Service.Get<GameEvents>().StartTimedEvent(0.1f, () => {
					MoveToNextWanderTile(TaskingDestinationReached);
				});
			}
			else
			{
				// The idle time stays 0, so the next move starts immediately, unless the task's
				// assets are still loading or this character's task animation at its own index has
				// a Loop. In those cases it becomes the idle clip length.
				float idleTime = 0.0f;
				EntityCharacterAnimationModule anim = Owner.GetModule<EntityCharacterAnimationModule>();
				if(anim != null)
				{
					for(int i = 0; i < Owner.CharacterActiveTask.Characters.Count; ++i)
					{
						if(!Owner.CharacterActiveTask.AreAssetsLoaded)
						{
							idleTime = anim.GetAnimationOverrideClipLength( "idle" );
						}
						
						if(Owner.CharacterActiveTask.Characters[i] == Owner && Owner.CharacterActiveTask.AreAssetsLoaded)
						{
							ReadOnlyCollection<string> animationUids = Owner.CharacterActiveTask.CharacterAnimations;
							
							if(animationUids == null || animationUids.Count <= i)
							{
								continue;
							}

							string animUid = animationUids[i];
							CharacterTaskAnimationItem taskItem = Service.Get<GameData>().GetItem<CharacterTaskAnimationItem>(animUid);
							if(!string.IsNullOrEmpty( taskItem.Loop ))
							{
								idleTime = anim.GetAnimationOverrideClipLength( "idle" );	// mobile idle is idle
							}
						}
					}
				}

				// idle at the next tile for a bit
				idleTimedEvent = Service.Get<GameEvents>().StartTimedEvent(idleTime, () => {
					// Null here means a transition or another arrival cleared this timer, so the
					// move is abandoned.
					if(idleTimedEvent == null)
					{
						return;
					}

					idleTimedEvent = null;

					// then move on
					MoveToNextWanderTile(TaskingDestinationReached);
				});
			}
		}

		/// <summary>
		/// Makes up to 5 attempts to pick a wander tile and start moving there. On success, cb is
		/// registered for arrival. Otherwise cb is invoked immediately with false, and with a null
		/// pathing module when the entity has none.
		/// </summary>
		private void MoveToNextWanderTile(EntityPathingModule.DestinationReachedHandler cb)
		{
			// direct the character towards its post
			var pathing = Owner.GetModule<EntityPathingModule>();
			if(pathing == null)
			{
				cb(null, false);
				return;
			}

			// give 5 tries to find a good location - it is possible for no valid tiles to be available!
			Vector2 wanderTile;
			bool foundTile = false;
			// Ends at the first attempt where both picking a tile and starting the move succeed.
			for(uint i = 0; i<5 && !foundTile; i++)
			{
				// grab a new wander tile, and move towards it		// NOTE: the wander tile might be the current tile
				if(!pathing.PickNextWanderTile(out wanderTile) || !pathing.MoveToTile(wanderTile, ItemInstance.Item.MoveSpeed, 1f))
				{
					foundTile = false;
				}
				else
				{
					// leave the loop, if we found something good
					foundTile = true;
				}
			}

			if(foundTile)
			{
				// register the callback
				pathing.OnDestinationReached += cb;
			}
			else
			{
				cb(pathing, false);
			}
		}
		
		/// <summary>
		/// Linear search of the item instance's outfits that returns the first whose item uid
		/// matches. On a miss it returns false with a null instance.
		/// </summary>
		public bool TryGetOutfit(string outfitUid, out OutfitItem.Instance outfitInstance)
		{
			outfitInstance = null;
			for(int i=0; i<ItemInstance.Outfits.Count; ++i)
			{
				OutfitItem.Instance instance = ItemInstance.Outfits[i];
				if(instance.Item.Uid == outfitUid)
				{
					outfitInstance = instance;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Shows the current action state in the debug GUI.
		/// </summary>
		public void DrawGUI()
		{
			DebugGUI.Field("ActionState", ActionState.ToString());
		}
	}
}
