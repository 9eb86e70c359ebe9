using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using UnityEngine;

using Princess.Game;
using Princess.Game.Cameras;
using Princess.Game.Config;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Server;
using Princess.Game.Server.Commands;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Game.BILogging;
using Princess.Game.Data.Tables;
using Princess.Game.Server.Veltanor;
using Princess.Game.UX;
using Princess.Game.UX.Screens;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.GUI;
using Boomlagoon.JSON;

namespace Princess.Game.Data.Items
{
	/// <summary>
	/// Static definition of one timed moment loaded from a metadata row; the nested Instance runs a
	/// single live play-through of it.
	/// </summary>
	public class TaskItem : GameItem, IComparable<TaskItem>
	{
		#region Client side states

		/// <summary>
		/// Numeric values are compared with &lt; and &gt;, so the declaration order is the
		/// progression order. Value 5 is not used.
		/// </summary>
		public enum TaskState
		{
			Uninitialized = -1,
			Unavailable = 0,

			// Server side states
			Initialize = 1,
			Begin = 2,
			MoveToPlace = 3,
			MovementComplete = 4,
			Churning = 5,
			Running = 6,
			Complete = 7,
			CompleteWaiting = Complete,
			Reward = 8,
			DelayOut = 9,
			DelayOutComplete = 10,
			Collect = 11,
			Close = 12,
			Offering = 13,
			Awarding = 14,
			Ready = 15
		}

		/*
		States for showing exclamation taskIndicators.
		Very similar to game objects Indicator States
		They really do live very close together
		but originally they belonged to different objects for
		different reasons.
		*/
		[Flags]
		public enum TaskItemFlags
		{
			/// <summary>
			/// Bits are read as a single integer by CompareTo, so a higher bit outranks every lower
			/// bit when sorting.
			/// </summary>
			None = 0x0000,
			Unlocked = 0x0002,
			Resource = 0x0004,
			Event = 0x0008,
			Active = 0x0010,
			Guidance = 0x0020
		}

		#endregion

		#region Fields and Consts

		private List<string> characters;
		private List<string> outfits;
		private List<string> startConditions;
		private List<string> rewards;
		private List<string> eventRewards;
		private List<string> visibleConditions;
		private IntroductionScreen introductionScreen;

		public BitFlags SortFlags;

		private int taskCompleteListenerId = 0;

		#endregion

		#region Properties

		/// <summary>
		/// Every field is optional in the row. The Try getters supply the defaults, and
		/// zoomOverride defaults to -1 so that HasZoomOverride is false.
		/// </summary>
		public TaskItem(Utils.MetaData.Row row, Utils.MetaData.Catalog catalog)
			: base(row, catalog)
		{
			characters = row.TryGetArrayOfStrings("characters");
			outfits = row.TryGetArrayOfStrings("outfits");
			startConditions = row.TryGetArrayOfStrings("startConditions");

			TaskTime = row.TryGetInt("taskTime");
			rewards = row.TryGetArrayOfStrings("rewards");
			eventRewards = row.TryGetArrayOfStrings("eventRewards");

			Destination = row.TryGetString("destination");
			Mobile = row.TryGetBool("mobile");
			MobileIdleFirst = row.TryGetBool("mobileIdleFirst");
			IsExterior = row.TryGetBool("isExterior");
			ZoomOverride = row.TryGetFloat("zoomOverride", -1.0f);

			TaskAnimation = row.TryGetString("taskAnimation");

			CharacterXP = row.TryGetInt("characterXP");
			OutfitReward = row.TryGetString("outfitReward");

			visibleConditions = row.TryGetArrayOfStrings("visible");

			PropPrefab = row.TryGetString("propPrefab");
		}

		public int TaskTime { get; private set; }
		public string Destination { get; private set; }
		public bool Mobile { get; private set; }
		public bool MobileIdleFirst { get; private set; }
		public bool IsExterior { get; private set; }
		public float ZoomOverride { get; private set; }
		public string TaskAnimation { get; private set; }
		public int CharacterXP { get; private set; }
		public string OutfitReward { get; private set; }
		public string PropPrefab { get; private set; }

		public ReadOnlyCollection<string> Characters
		{
			get { return characters.AsReadOnly(); }
		}

		public ReadOnlyCollection<string> Outfits
		{
			get { return outfits.AsReadOnly(); }
		}

		/// <summary>
		/// The content group comes from the first listed character only. A missing character list
		/// or an unknown character gives an empty string.
		/// </summary>
		public override string ContentGroup
		{
			get
			{
				if(this.characters == null || this.characters.Count < 1)
				{
					Log.Error("Task {0} has no characters", Uid);
					return String.Empty;
				}

				CharacterItem character = Service.Get<GameData>().GetItem<CharacterItem>(this.characters[0]);

				if(character != null)
				{
					return character.ContentGroup;
				}

				return String.Empty;
			}
		}

		public bool HasDestination
		{
			get { return !String.IsNullOrEmpty(Destination); }
		}

		public bool HasZoomOverride
		{
			// -1 is the "no override" default set in the constructor, so only values above -1
			// count as an override.
			get { return ZoomOverride > -1; }
		}

		public bool UnlockedFlag
		{
			get { return SortFlags.IsSetInt((int)TaskItemFlags.Unlocked); }
			set { SortFlags.SetValueInt(value, (int)TaskItemFlags.Unlocked); }
		}

		public bool ResourceFlag
		{
			get { return SortFlags.IsSetInt((int)TaskItemFlags.Resource); }
			set { SortFlags.SetValueInt(value, (int)TaskItemFlags.Resource); }
		}

		public bool ActiveFlag
		{
			get { return SortFlags.IsSetInt((int)TaskItemFlags.Active); }
			set { SortFlags.SetValueInt(value, (int)TaskItemFlags.Active); }
		}

		public bool EventFlag
		{
			get { return SortFlags.IsSetInt((int)TaskItemFlags.Event); }
			set { SortFlags.SetValueInt(value, (int)TaskItemFlags.Event); }
		}

		public bool GuidanceFlag
		{
			get { return SortFlags.IsSetInt((int)TaskItemFlags.Guidance); }
			set { SortFlags.SetValueInt(value, (int)TaskItemFlags.Guidance); }
		}

		/// <summary>
		/// Checked in order: disabled, start conditions, an unlocked destination entity if one is
		/// named, then every required outfit at MaxUnlocked.
		/// </summary>
		public bool IsUnlocked
		{
			get
			{
				//If is disabled the moment should not be unlocked
				if(IsDisabled)
				{
					return false;
				}

				// check unlock conditions
				if(!Service.Get<PlayerData>().Has(startConditions))
				{
					return false;
				}

				if (HasDestination)
				{
					Entity destination = Service.Get<Location>().GetFirstUnlockedEntity(Destination);
					if (destination == null)
					{
						return false;
					}
				}

				// make sure you have the outfits
				return HaveOutfits();
			}
		}

		/*
			Check if the moment is available on the preview section of moment window
		*/
		public bool IsVisible 
		{
			get
			{
				// All visibility conditions must hold. An empty list makes the task visible.
				foreach(string s in visibleConditions)
				{
					if(!Service.Get<PlayerData>().Has(s))
					{
						return false;
					}
				}
				return true;
			}
		}

		public bool HasResourceDrop
		{
			// Any reward whose string contains "soft" or "xp" anywhere is skipped. The first
			// remaining reward that is an active resource drop makes this true.
			get
			{
				if (Rewards != null && Rewards.Count > 0)
				{
					foreach (string r in Rewards)
					{
						//Ignore soft currency and xp, they don't drop resources
						if (r.Contains("soft") || r.Contains("xp"))
						{
							continue;
						}

						else if (CheckResourceDrop(r))
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		public bool IsQuestActive
		{
			// Quest steps are searched first, then daily objectives. The first entry whose key
			// matches this Uid decides the result, even if that entry is already complete.
			get
			{
				GamePlayer gamePlayer = Service.Get<GamePlayer>();
            
				if (gamePlayer != null)
				{
					// Check for tasks embedded in quests
					QuestModule questModule = gamePlayer.GetModule<QuestModule>();
					if (questModule != null)
					{
						foreach(QuestItem.Instance questInstance in questModule.ActiveQuests.Values)
						{
							// The steps are copied into a list so they can be indexed.
							List<QuestObjectiveItem.Instance> steps = new List<QuestObjectiveItem.Instance>(questInstance.Steps);
							for(int i = 0; i < steps.Count; i++)
							{
								if (steps[i].Key == this.Uid)
								{
									return !steps[i].IsComplete;
								}
							}
						}
					}

					// Check for tasks embedded in daily objectives
					DailyQuestModule dailyQuestModule = gamePlayer.GetModule<DailyQuestModule>();
					if(dailyQuestModule != null)
					{
						foreach(DailyObjectiveItem.Instance dailyInstance in dailyQuestModule.ActiveDailyObjectives)
						{
							if(dailyInstance.activeObjective.Key == this.Uid)
							{
								return !dailyInstance.activeObjective.IsComplete;
							}
						}
					}
				}

				return false;
			}
		}

		public bool IsTandem
		{
			// A task with two or more characters is a tandem moment.
			get { return (characters.Count > 1); }
		}

		bool HasCollected
		{
			// Collected means the stored scalar has reached Collect (11) or any later state.
			get { return Service.Get<PlayerData>().GetScalar(Uid) >= (int) TaskState.Collect; }
		}

		public bool HasStarted { get; set; }

		public ReadOnlyCollection<string> Rewards
		{
			// While an event is active the event reward list replaces the normal one completely;
			// the two lists are never merged.
			get
			{
				//If an event is active use those instead
				if(IsActiveEventItem)
				{
					return eventRewards.AsReadOnly();
				}
				return rewards.AsReadOnly();
			}
		}

		public ReadOnlyCollection<string> StartConditions
		{
			get { return startConditions.AsReadOnly(); }
		}

		#endregion

		#region Methods

		/// <summary>
		/// A scalar of 0 means the player has not suppressed the screen.
		/// </summary>
		public bool ShouldAutoShowSpeedUp()
		{
			// If the user has checked the "don't show again" checkbox, then don't show this screen
			return Service.Get<PlayerData>().GetScalar("suppress_exterior_moment_speed_up_screen") == 0;
		}

		public bool HaveOutfits()
		{
			// Every listed outfit must be at MaxUnlocked. An empty outfit list passes.
			foreach (string outfit in outfits)
			{
				if (Service.Get<PlayerData>().GetScalar(outfit) < (int)OutfitItem.OutfitStatus.MaxUnlocked)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// True when any required outfit that exists in game data has no unlock requirements. Uids
		/// not found in game data are skipped.
		/// </summary>
		public bool HasAHiddenOutfit()
		{
			GameData data = Service.Get<GameData>();
			if (data == null)
			{
				return false;
			}
			foreach (string rawOutfitUid in outfits)
			{
				OutfitItem outfit;

				if (data.TryGetItem<OutfitItem>(rawOutfitUid, out outfit))
				{
					if (!outfit.HasUnlockRequirements)
					{
						return true;
					}
				}
			}
			return false;
		}

		public bool RequiresOutfit(string outfit)
		{
			foreach (string s in outfits)
			{
				if (outfit == s)
				{
					return true;
				}
			}
			return false;
		}

		public override void Init()
		{
			base.Init();

			// early out if this is a disabled task item
			if (IsDisabled)
			{
				return;
			}
		}

		/// <summary>
		/// Flags feed CompareTo, so call this again before sorting whenever quest, unlock, drop or
		/// event status changes.
		/// </summary>
		public void InitializeFlags(bool isGuidance)
		{
			ActiveFlag = IsQuestActive;
			UnlockedFlag = IsUnlocked;
			ResourceFlag = HasResourceDrop;
		    GuidanceFlag = isGuidance;
		    EventFlag = IsActiveEventItem;
		}

		public bool CheckResourceDrop(string rewardString)
		{
			// Only the item uid from the parsed reward is used; the count and the operation are
			// ignored.
			GameData.ParseReward(rewardString, out int itemCount, out string itemUid, out GameData.ScalarOperation operation);

			return Service.Get<PlayerData>().IsActiveResourceDrop(itemUid);
		}

		/// <summary>
		/// Sorts higher flag values first. Example: Unlocked|Active (0x12) against Unlocked (0x02)
		/// gives 2 - 18 = -16, so this task comes first.
		/// </summary>
		public int CompareTo(TaskItem that)
		{
			int flagComp = that.SortFlags.GetInt() - SortFlags.GetInt();

			if(flagComp != 0)
			{
				return flagComp;
			}

			// sort by duration otherwise
			int durationComp = TaskTime - that.TaskTime;

			if(UnlockedFlag && that.UnlockedFlag && durationComp != 0)
			{
				return durationComp;
			}

			return String.Compare(Title, that.Title, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns the first listed character whose uid differs from the one given, looked up among
		/// unlocked entities. Returns null if no such character or entity exists.
		/// </summary>
		public Entity GetPartnerEntity(string characterUid)
		{
			Entity partnerCharacter = null;
			for(int i = 0; i < characters.Count; i++)
			{
				if(characterUid == characters[i])
					continue;

				partnerCharacter = Service.Get<Location>().GetFirstUnlockedEntity(characters[i]);
				break;
			}
			return partnerCharacter;
		}

		public bool IsPartnerUnlocked(string characterUid)
		{
			//If there is more than one character then this moment must have a partner
			if(characters.Count < 2)
			{
				return true;
			}

			Entity partnerCharacter = GetPartnerEntity(characterUid);	
			if(partnerCharacter == null)
			{
				return false;
			}

			return partnerCharacter.Unlocked;
		}

		public bool HasTaskAnimationPropPrefab
		{
			get
			{
				TaskAnimationItem taskAnimationItem = TaskAnimationItem;
				if(taskAnimationItem == null)
				{
					return false;
				}

				return !string.IsNullOrEmpty(taskAnimationItem.PropPrefab);
			}
		}

		public bool HasPropPrefab
		{
			get
			{
				return !string.IsNullOrEmpty(PropPrefab);
			}
		}

		public TaskAnimationItem TaskAnimationItem
		{
			get
			{
				if (string.IsNullOrEmpty(TaskAnimation))
				{
					return null;
				}

				return Service.Get<GameData>().GetItem<TaskAnimationItem>(TaskAnimation);
			}
		}

		public bool IsDestinationUnlocked()
		{
			if (string.IsNullOrEmpty(Destination))
				return true;

			Entity destEntity = Service.Get<Location>().GetFirstUnlockedEntity(Destination);
			if (destEntity == null)
				return false;

			return true;
		}

		/// <summary>
		/// Only exterior tasks move the camera. A non-zero cheat zoom beats both the row's override
		/// and the caller's default, and the camera then follows the target.
		/// </summary>
		public void StartExteriorMomentZoom(Entity followTarget, float defaultEpicZoomTo = 0f)
		{
			if (IsExterior)
			{
				LocationCamera camera = Service.Get<LocationCamera>();
				if(HasZoomOverride && Cheats.LocationCameraMomentPercentZoom == 0)
				{
					camera.ZoomToPercent(ZoomOverride);
				}
				else
				{
					if(Cheats.LocationCameraMomentPercentZoom != 0f)
					{
						defaultEpicZoomTo = Cheats.LocationCameraMomentPercentZoom;
					}
					camera.ExteriorDefaultZoomTo(defaultEpicZoomTo);
				}
				camera.FollowTarget = followTarget;
			}
		}

		/// <summary>
		/// Returns false and opens the tandem speed-up screen when the partner is busy with another
		/// task. The requested task may then start later from the screen's callback.
		/// </summary>
		public bool PartnerIsFree(string characterUid)
		{
			// Get partner character entity
			bool requestIsFree = true;
			Entity partnerCharacter = GetPartnerEntity(characterUid);

			// Need to check if this partner character has any moment in progress
			// So we need to know if the character is still in an existing moment
			// If already doing something
			if(partnerCharacter != null && partnerCharacter.CharacterActiveTask != null)
			{
				requestIsFree = false;
				// The uid is captured now so the completion listener can still match it after the
				// partner's task has ended.
				string activeTaskUid = partnerCharacter.CharacterActiveTask.Item.Uid;

				// Requested character is doing something else
				// Speedup for the request character moment will be shown
				Service.Get<ScreenManager>().ShowTandemMomentSpeedUpScreen(partnerCharacter, null, Uid, delegate (object result, object cookie)
				{
					// Player decided to speedup all characters
					List<string> args = cookie as List<string>;

					// A non-null first cookie element means the player chose to speed up.
					if(args != null && args[0] != null)
					{
						// Partner moment will be finished first
						// We will wait for that moment to be finished
						// Then request moment will start
						if(partnerCharacter.CharacterActiveTask != null)
						{
							// If the partner is still busy, wait for its TASK_COMPLETED event. The
							// handler removes itself through the stored listener id before
							// starting this task.
							taskCompleteListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.TASK_COMPLETED,delegate(object[] eventArgs)
							{
								if(eventArgs != null && eventArgs[0].ToString() == activeTaskUid)
								{
									// Remove the listener
									Service.Get<GameEvents>().RemoveEventHandler(GameEventType.TASK_COMPLETED, taskCompleteListenerId);
									// Check if destination is free
									if(DestinationIsNotOccupied(characterUid))
									{
										StartCharacterTask(characterUid);
									}
								}
							});
						}
						// Just start it
						else
						{
							if (DestinationIsNotOccupied(characterUid))
							{
								StartCharacterTask(characterUid);
							}
						}
					}
				});
			}

			return requestIsFree;
		}

		/// <summary>
		/// Only exterior tasks with a destination can be blocked. The first exterior task already
		/// at the destination opens its speed-up screen, and this task starts only if the cookie
		/// returns that task's uid.
		/// </summary>
		public bool DestinationIsNotOccupied(string characterUid)
		{
			bool isFree = true;

			// Only in non-tandem case in exteriors, we can send through speedup
			// if the requested destination is already occupied
			if(IsExterior)
			{
				if(HasDestination)
				{
					Entity destEntity = Service.Get<Location>().GetFirstEntity(Destination);

					// Check if the destination is already occupied by another exteriors moment
					if(destEntity != null && destEntity.ActiveTasks.Count > 0)
					{
						foreach (KeyValuePair<string, TaskItem.Instance> moment in destEntity.ActiveTasks)
						{
							// If the moment is exterior then we will stop
							// and send exterior speedup
							if(moment.Value.Item.IsExterior)
							{
								isFree = false;
								Service.Get<ScreenManager>().ShowSpeedUpScreen(moment.Value.CharacterEntity, null, delegate(object result, object cookie)
								{
									if(cookie != null)
									{
										string moment_key = cookie as String;
										if(moment_key != null && moment.Value.Item.Uid == moment_key)
										{
											StartCharacterTask(characterUid); 
										}
									}
									// The tutorial dialog closes whatever the player picked.
									CloseFairyGodMotherDialog();
								});
								ShowFairyGodMotherDialog();
								break;
							}
						}
					}
				}
			}
			return isFree;
		}

		void ShowFairyGodMotherDialog()
		{
			// Shown only while the tutorial scalar is above zero. The server is then told the
			// screen was viewed.
			if (Service.Get<PlayerData>().GetScalar("tutorial_fgm_location_moment") > 0)
			{
				introductionScreen = new IntroductionScreen();
				introductionScreen.ScreenLoadedEvent += delegate()
				{
					introductionScreen.Enable("tutorial_fgm_location_moment_text", false, SpriteAlignment.TopRight.ToString());
				};
				introductionScreen.Load();

				// Mark the dialog as viewed
				PlayerScreenAcknowledgeViewedCommand viewCommand = new PlayerScreenAcknowledgeViewedCommand("tutorial_fgm_location_moment", Service.Get<GamePlayer>().PlayerId, delegate(PlayerScreenAcknowledgeViewedResponse response)
				{
					if (response.Status != (uint)StatusCode.OK)
					{
						Log.Error("Failed to mark FGM Dialog {0} viewed. Status Code: {1}", "tutorial_fgm_location_moment", response.Status);
					}
				});
				Service.Get<IServerAPI>().Sync(viewCommand);
			}
		}

		void CloseFairyGodMotherDialog()
		{
			if(introductionScreen != null)
			{
				introductionScreen.Disable();
				introductionScreen.Close();
			}
		}

		void StartCharacterTask(string characterUid)
		{
           // Uses the first entity with this uid, locked or not, and assumes it exists.
           Entity partnerCharacter = Service.Get<Location>().GetFirstEntity(characterUid);
           partnerCharacter.GetModule<EntityTaskModule>().StartTask(Uid);
		}

		public void DebugSetTaskAnimation(string uid)
		{
		}

		#endregion

		#region Instance

		/// <summary>
		/// Instanced objects for a particular instance of a task.
		/// Keep track of the Item (ex: id, rewards...), and instance specific objects (ex: characters in task)
		/// Also store state
		/// </summary>
		public class Instance : IDebugGUI, IPersistable
		{
			#region Fields and Consts

			/// <summary>
			/// Used by OnAllAssetsLoaded as the state to enter once assets are ready. Start
			/// overwrites it.
			/// </summary>
			public TaskState desiredInitialState = TaskState.Begin;
			public CharacterActionState CharacterState;

			const string PERSIST_KEY_ENDTIME = "endTime";
			const string PERSIST_KEY_CURRENTSTATE = "currentState";
			const string PERSIST_KEY_KEY = "key";

			TaskAnimationItem taskAnimation = null;
			List<string> pendingRewards = null;

			int meetupCount = 0;

			TimedEvent endEvent = null;

			bool hasInitialized = false;
			bool hasSetTimer = false;

			TaskState serverLoadState;

			Action buildingOccupiedIndicatorRemovalCallback = null;
			Action momentCompleteIndicatorRemovalCallback = null;
			Action momentCompleteIndicatorRemovalCallbackTwo = null;

			// what did we last tap on
			bool characterClicked = false;

			// Bool for when the character is tapped along the device edge where the screens tap data won't be enough to spawn doobers at the point tapped
			bool fakeTappedCharacter = false;

			// Bool for if the outfit was unlocked so that we only send player logs when the outfit is unlocked and not when you unlock the state first
			bool outfitUnlocked = false;

			/// <summary>
			/// Highest state sent to the server and not yet applied. It prevents the same request
			/// being sent twice while a reply is pending.
			/// </summary>
			TaskState lastSentState = TaskState.Unavailable;

			/// <summary>
			/// Guards StateMoveToPlace so that re-entering the state does not restart pathing or
			/// reset meetupCount.
			/// </summary>
			bool isMovingToPlace = false;
			public bool CheckNotificationPermissionFlag = false;
			Vector3 userTapLocation = Vector3.zero;

			// Local variable to track if the player confirms that they want to speed up a task.  If so, then execute SetTaskTimer here.  Otherwise, we call
			// SetTaskTimer when the response from the server is received.
			PlayerTaskSpeedUpCommand pendingPlayerTaskSpeedUpCommand = null;

			// offset the doobers icon location from the top of the moments object.
			int DOOBER_ICON_OFFSET = 25;

			#endregion

			#region Debug GUI

			private bool modulessection = true;
			private bool activeTasks = true;
			private string newPosX = "0";
			private string newPosZ = "0";
			TimedEvent debugLoopEvent;

			#endregion
			#region Properties

			/// <summary>
			/// If asset setup throws, the task is forced to Complete before the exception is passed
			/// on to the caller.
			/// </summary>
			public Instance(TaskItem item)
			{
				Item = item;
				State = TaskState.Unavailable;
				HasCompleted = false;
				try
				{
					TaskAssets = new TaskAssets(this.Item);
				}
				catch(Exception e)
				{
					SetState(TaskState.Complete);
					throw e;
				}
				if(Princess.Game.Config.GameConfig.IsDevEnvironment && Princess.Utils.Cheats.ShowInGameDebugText)
				{
					DebugAndTestLoop();
				}
			}

			public TaskItem Item { get; private set; }

			public TaskState State { get; private set; }

			public float TaskEndTime { get; private set; }

			public Entity DestinationEntity
			{
				get { return TaskAssets == null ? null : TaskAssets.DestinationEntity; }
			}

			public Entity CharacterEntity
			{
				get  { return TaskAssets == null ? null : TaskAssets.CharacterEntity; }
			}

			public bool CharactersMoving
			{
				get
				{
					return State == TaskState.MoveToPlace;
				}
			}

			public bool IsInSyncedAnimationState
			{
				get
				{
					// Covers Running (6) through DelayOutComplete (10), including Complete and
					// Reward, while the character and prop animations must stay in step.
					return State >= TaskState.Running && State <= TaskState.DelayOutComplete;
				}
			}

			public bool IsExteriorTask {
				get
				{
					return Item != null && Item.IsExterior;
				}
			}

			public TaskAssets TaskAssets {
				get;
				private set;
			}

			bool hasTaskAnimationPropPrefab
			{
				get
				{
					return taskAnimation != null && !string.IsNullOrEmpty(taskAnimation.PropPrefab);
				}
			}

			public bool AreAssetsLoaded
			{
				get { return TaskAssets == null ? false : TaskAssets.AreAssetsLoaded; }
			}

			public bool HasDelayOutStarted
			{
				get { return TaskAssets == null ? false : TaskAssets.HasDelayOutStarted; }
			}

			bool hasDestination
			{
				get { return DestinationEntity != null; }
			}

			public bool IsInCompleteState
			{
				get { return State == TaskState.Complete; }
			}

			public bool HasCompleted { get; private set; }

			public ReadOnlyCollection<Entity> Characters
			{
				get { return TaskAssets == null || TaskAssets.CharEntityList == null ? null : TaskAssets.CharEntityList.AsReadOnly(); }
			}

			public ReadOnlyCollection<string> CharacterAnimations
			{
				get
				{
					if (taskAnimation != null && taskAnimation.CharacterAnimations != null)
					{
						return taskAnimation.CharacterAnimations.AsReadOnly();
					}
					return null;
				}
			}

			public float TaskTimeRemaining
			{
				// Falls back to Unity real time when no GameEvents service exists. The two clocks
				// may differ.
				get
				{
					//If the event is null use the unity time instead
					GameEvents game_event = Service.Get<GameEvents>();
					if(game_event == null)
						return TaskEndTime - Time.realtimeSinceStartup;

					return TaskEndTime - game_event.GameTime; 
				}
			}

			public int TaskSecondsRemaining
			{
				get { return (int)TaskTimeRemaining; }
			}

			public bool FakeTappedCharacter
			{
				set { fakeTappedCharacter = value; }
			}

			public Vector3 UserTapLocation
			{
				set { userTapLocation = value; }
			}

			public string SpeedUpCost
			{
				get
				{
					// No cost string is returned once the timer has run out. Example: 0.9 s
					// remaining truncates to 0, which also counts as no cost.
					int secondsRemaining = TaskSecondsRemaining;
					if(secondsRemaining > 0)
					{
						return SpeedUpCostTable.GetSpeedUpCost(secondsRemaining);
					}
					return string.Empty;
				}
			}

			#endregion

			#region State Machine

			/// <summary>
			/// The state handler runs immediately only for locally applied states. States sent to
			/// the server run their handler from the response callback.
			/// </summary>
			public void SetState(TaskState newState)
			{
				if (SendSetStateCommand(newState))
				{
					UpdateState();
				}
			}

			public void Start(TaskState desiredInitialState = TaskState.Begin)
			{
				this.desiredInitialState = desiredInitialState;

				// Only a fresh start sets an end time. It adds a 2 s margin, e.g. GameTime 100 and
				// TaskTime 60 give 162. SetTaskTimer in Running replaces it.
				if(desiredInitialState == TaskState.Begin)
					TaskEndTime = Service.Get<GameEvents>().GameTime + Item.TaskTime + 2f;

				SetState(TaskState.Initialize);
			}

			/// <summary>
			/// Sets up the character click handlers.
			/// </summary>
			void SetupClickHandlers()
			{
				// if user clicks on any character involved, call CharacterClicked.
				foreach (Entity ent in TaskAssets.CharEntityList)
				{
					ent.UserClickedEvent += CharacterClicked;
				}
			}

			void UpdateState()
			{
				switch (State)
				{
					case TaskState.Initialize:
						StateInitialize();
						break;
					case TaskState.Begin:
						StateBegin();
						break;
					case TaskState.MoveToPlace:
						StateMoveToPlace();
						break;
					case TaskState.MovementComplete:
						StateMovementComplete();
						break;
					case TaskState.Running:
						StateRunning();
						break;
					case TaskState.DelayOut:
						StateDelayOut();
						break;
					case TaskState.DelayOutComplete:
						StateDelayOutComplete();
						break;
					case TaskState.Complete:
						StateComplete();
						break;
					case TaskState.Reward:
						StateReward();
						break;
					case TaskState.Collect:
						StateCollect();
						break;
					case TaskState.Close:
						StateClose();
						break;
				}
			}

			private bool SendSetStateCommand(TaskState newState)
			{
				// we will want to send all server communication states. setting State as intended.
				// we will also want to send server kickstart states, to set local state to what the server has
				if (newState > serverLoadState)
				{
					switch (newState)
					{
						case TaskState.Begin:
						case TaskState.Running:
						case TaskState.Collect:

							// stop if we've already sent this request, but not got the result yet
							if (newState <= lastSentState)
							{
								return false;
							}
							lastSentState = newState;

							// send to server
							string playerId = Service.Get<GamePlayer>().PlayerId;

							// Notes whether the outfit reward was already owned before this step,
							// so that the acquisition is logged only once.
							if (!string.IsNullOrEmpty(Item.OutfitReward))
							{
								int value = Service.Get<PlayerData>().GetScalar(Item.OutfitReward);
								if(value >= (int)OutfitItem.OutfitStatus.MaxUnlocked)
								{
									outfitUnlocked = true;
								}
							}

							PlayerTaskStateSetCommand setStateCommand = new PlayerTaskStateSetCommand(Item.Uid, (int)newState, playerId,
							    delegate(PlayerTaskStateSetResponse response)
							    {
							        if (response.Status == (uint) StatusCode.OK)
							        {
							            // The server's reply is the only place these three states
							            // are applied. Rewards granted by the server are held
							            // until StateCollect shows them.
							            State = newState;

							            pendingRewards = response.Rewards();

							            UpdateState();
							        }
							        else
							        {
							            Service.Get<IServerAPI>().ServerError(string.Format("Failed to set task {0}, new state {1}.", Item.Uid, newState.ToString()), response.Status);
							        }
							    });
							Service.Get<IServerAPI>().Sync(setStateCommand);

							// Don't set a state if sending to the server
							return false;
					}
				}

				// Every locally applied state is also stored as a player scalar under the task
				// uid. PerformInitialServerCleanup reads this scalar back.
				State = newState;
				Service.Get<PlayerData>().SetScalar(Item.Uid, (int) newState);
				return true;
			}

			void OnAllDelayOutAnimationsCompleted()
			{
				if (State == TaskState.DelayOut)
				{
					SetState(TaskState.DelayOutComplete);
				}
			}

			void OnAllAssetsLoaded()
			{
				// Update all the character's indicators
				UpdateAllCharacterIndicators();

				// start the state machine
				SetState(desiredInitialState);
			}

			void OnFinalDestinationReached(EntityPathingModule pathing, bool pathingSuccess)
			{
				// Unsubscribes as each character arrives, so one character cannot be counted
				// twice.
				if (pathing != null)
				{
					pathing.OnDestinationReached -= OnFinalDestinationReached;
				}

				// See if all characters have reached their destinations.
				// If so start the task-running phase.
				if (--meetupCount > 0)
				{
					return;
				}

				// Ignores arrivals once the task has left MoveToPlace, for example after a
				// speed-up.
				if (CharactersMoving)
				{
					// everyone has arrived: task is actually running
					SetState(TaskState.Running);
				}
			}

			void StateInitialize()
			{
				// we want to kick this off once only
				if (!hasInitialized)
				{
					hasInitialized = true;
					meetupCount = 0;

					// get the task animation item to determine how many characters we need
					taskAnimation = Item.TaskAnimationItem;

					// early exit conditions
					// ex: we don't know who the character is, or location doesn't exist
					if (TaskAssets.CharEntityList.Count <= 0)
					{
						Log.Error("Character {0} not found for task {1}", Item.characters.Count > 0 ? Item.characters[0] : String.Empty, Item.Uid);
						SetState(TaskState.Close);
						return;
					}
					if (Item.HasDestination && TaskAssets.DestinationEntity == null)
					{
						Log.Error("Destination entity {0} not found for task: {1}", Item.Destination, Item.Uid);
						SetState(TaskState.Close);
						return;
					}

					// Registers with the destination only once, so repeated initialization cannot
					// add duplicates.
					if (hasDestination && !DestinationEntity.HasActiveTask(Item.Uid))
					{
						DestinationEntity.AddActiveTask(this);
					}

					TaskAssets.AssignCharactersToTask(this);

					SetupClickHandlers();

					try
					{
						// prepare and load assets, callbacks are set, and will call OnAllAssetsLoaded when everything's loaded
						// if location isn't loaded, this will load it as needed
						// if they're loaded, it simply moves to the next state, ie: TaskBegin
						TaskAssets.PrepareAndLoadAssets( OnAllAssetsLoaded );
					}
					catch(Exception e)
					{
						SetState(TaskState.Complete);
						throw e;
					}
				}
				// if we've initialized
				// if the state is active return
				// if not, restart initialization (ex: other task just finished and is no longer activating this task)
				else if (AreAssetsLoaded)
				{
					OnAllAssetsLoaded();
				}
			}

			void StateBegin()
			{
				// Clears the timer flag so that StateRunning sets a fresh full-length timer for
				// this run.
				hasSetTimer = false;
				// BILogging
				Service.Get<BI>().SendMomentStartAction(Item.Uid, Item.TaskTime, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString());

				if (hasDestination)
				{
					DestinationEntity.PlayBounce();
				}

				if (!string.IsNullOrEmpty(Item.OutfitReward))
				{
					EntityCharacterModule entCharacterModule = CharacterEntity.GetModule<EntityCharacterModule>();
					OutfitItem.Instance outfit;
					if (entCharacterModule != null && entCharacterModule.TryGetOutfit(Item.OutfitReward, out outfit))
					{
						Service.Get<BI>().SendInAppCurrencyActionMultiple(outfit.ScaledCost, outfit.Item.Uid, 1, outfit.Item.ContentGroup, "outfit_crafting", "consumable", true);
					}
				}

				//Flag the task for a review of app permissions when the minigame is over and the reward is given
				//This is to avoid a jarring transition from animations and gameplay to coming back to this screen
				//We also then have it so that the screen doesn't show up whenever the app is backgrounded
				CheckNotificationPermissionFlag = true;

				//If we have a destination then go towards it
				//Otherwise skip past the moving to place state
				TaskState newState = TaskState.Running;
				if(hasDestination)
				{
					newState = TaskState.MoveToPlace;
				}

				SetState(newState);
			}

			void StateMoveToPlace()
			{
				if(isMovingToPlace)
				{
					return;
				}
				isMovingToPlace = true;
				// this will increment back to 0 after all have moved
				meetupCount = TaskAssets.CharEntityList.Count;
				// Get all of the characters to autonomously move to their destinations.
				TaskAssets.StartCharactersMoveToPlace(OnFinalDestinationReached);
			}

			void StateMovementComplete()
			{
				SetState(TaskState.Running);
			}

			void StateRunning()
			{
				// then set the timer
				if (!hasSetTimer)
				{
					SetTaskTimer(Item.TaskTime);
				}

				// Only interior destinations are marked busy. Exterior destinations are checked
				// through DestinationIsNotOccupied.
				if (!Item.IsExterior && hasDestination)
				{
					DestinationEntity.SetTaskBusy(true);
				}

				TaskAssets.UpdateTaskVisuals(this);
				Service.Get<GameEvents>().FireEvent(GameEventType.TASK_RUNNING, new[] {(object)CharacterEntity.UID});
			}

			/// <summary>
			/// Example: GameTime 500 with 30 s remaining gives TaskEndTime 530. Any earlier timer
			/// is stopped so that only one completion event is pending.
			/// </summary>
			void SetTaskTimer(int taskDurationRemaining)
			{
				hasSetTimer = true;

				int taskDuration = taskDurationRemaining;

				TaskEndTime = Service.Get<GameEvents>().GameTime + taskDurationRemaining;
				if (endEvent != null)
					Service.Get<GameEvents>().StopTimedEvent(endEvent);
				// A non-positive duration is clamped to 0, so the event fires at once.
				endEvent = Service.Get<GameEvents>().StartTimedEvent(Mathf.Max(0, taskDuration), OnTaskTimeElapsed);
			}

			void StateComplete()
			{
				HasCompleted = true;
				// unallocate events
				if (endEvent != null)
					Service.Get<GameEvents>().StopTimedEvent(endEvent);

				// make visuals reflect completion
				if (TaskAssets != null)
				{
					TaskAssets.UpdateTaskVisuals(this);

					// draw indicator on the appropriate object
					if (momentCompleteIndicatorRemovalCallback == null)
					{
						// Interior tasks mark the destination building; exterior or
						// destination-less tasks mark the character. The callbacks are kept so
						// RemoveIndicators can undo the marks.
						Entity ent;
						if(hasDestination && !Item.IsExterior)
						{
							ent = DestinationEntity;
						}
						else
						{
							ent = CharacterEntity;
						}
						EntityIndicatorModule indicatorModule = ent.GetModule<EntityIndicatorModule>();
						if (indicatorModule != null)
						{
							// In a tandem the second character gets its own indicator. Only the
							// first two characters are marked.
							if(TaskAssets.CharEntityList.Count > 1)
							{
								if(momentCompleteIndicatorRemovalCallbackTwo == null)
								{
									if(TaskAssets.CharEntityList.Count > 2)
									{
										Log.Error("Moment {0} has more than two characters associated with it.", Item.Uid);
									}
									ent = TaskAssets.CharEntityList[1];
									EntityIndicatorModule indicatorModuleTwo = ent.GetModule<EntityIndicatorModule>();
									if(indicatorModuleTwo != null)
									{
										momentCompleteIndicatorRemovalCallbackTwo = indicatorModuleTwo.AddIndicator(EntityIndicatorModule.IndicatorState.MomentComplete);
									}
								}
							}
							momentCompleteIndicatorRemovalCallback = indicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.MomentComplete);
						}
					}
				}

				if(CharacterEntity != null)
				{
					Service.Get<GameEvents>().FireEvent(GameEventType.TASK_READY_TO_COLLECT, new[] {(object)CharacterEntity.UID});
				}
			}

			void StateReward()
			{
				if (Item.Mobile)
				{
					for (int charIndex = 0; charIndex < TaskAssets.CharEntityList.Count; ++charIndex)
					{
						Entity ent = TaskAssets.CharEntityList[charIndex];
						EntityCharacterModule charModule = ent.GetModule<EntityCharacterModule>();
						if (charModule != null)
						{
							charModule.SetActionState(CharacterActionState.TaskingMobile);
						}
					}
				}

				if (!Item.IsExterior)
				{
					TaskAssets.PlayInteriorCompletionEffects();
				}

				RemoveIndicators();

				// Reward leads straight into Collect, which is one of the server-confirmed states.
				SetState(TaskState.Collect);
			}

			void StateCollect()
			{
				if (pendingRewards != null && pendingRewards.Count > 0)
				{
					SceneObject dooberSO = CharacterEntity.SceneObject;

					// If the character was not clicked, then check for the destination entity before defaulting to the character for the source of the doober effect
					if(hasDestination && !characterClicked)
					{
						dooberSO = DestinationEntity.SceneObject;
					}

					if(dooberSO != null)
					{
						if(fakeTappedCharacter)
						{
							// For edge taps the doobers start from the tap point relative to the
							// object, lowered by the info attach height plus DOOBER_ICON_OFFSET.
							Vector3 offset = userTapLocation - dooberSO.Position;
							float infoAttachYLoc = dooberSO.ActiveObject.InfoAttach.position.y + DOOBER_ICON_OFFSET;
							Service.Get<ScreenManager>().CreateMultipleDoobers(dooberSO, pendingRewards, new Vector3(offset.x, -infoAttachYLoc, offset.z));
							fakeTappedCharacter = false;
							userTapLocation = Vector3.zero;
						}
						else
						{
							Service.Get<ScreenManager>().CreateMultipleDoobers(dooberSO, pendingRewards, Vector3.zero);
						}
					}
					else
					{
						Log.Error("We should be showing doobers but we can't because we do not have a doober location.");
					}

					Service.Get<BI>().SendInAppCurrencyActionMultiple(pendingRewards, Item.Uid, 1, Item.GetEventOrContentGroup, "moment_reward", "consumable", false);
					pendingRewards = null;

					// Reset the characterClicked flag because the time has passed that the character would have been clicked
					characterClicked = false;
				}

				// outfit reward
				if (!string.IsNullOrEmpty(Item.OutfitReward))
				{
					EntityCharacterModule charModule = CharacterEntity.GetModule<EntityCharacterModule>();
					if (charModule != null)
					{
						charModule.ChangeOutfit(Item.OutfitReward);
					}
					if(!outfitUnlocked)
					{
						int value = Service.Get<PlayerData>().GetScalar(Item.OutfitReward);
						if(value >= (int)OutfitItem.OutfitStatus.MaxUnlocked)
						{
							Service.Get<BI>().SendOutfitAcquiredAction(Item.OutfitReward, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString());
							outfitUnlocked = false;
						}
					}
				}

				// Pulls the end time back to now so that the remaining time is never positive
				// after collection.
				if(TaskEndTime > Service.Get<GameEvents>().GameTime)
				{
					TaskEndTime = Service.Get<GameEvents>().GameTime;
				}
				Service.Get<GameEvents>().FireEvent(GameEventType.CHARACTER_TASK_COMPLETED, new[] { (object)Item.Uid });

				// DelayOut runs only when an animation item exists. Without one the task closes at
				// once.
				if (taskAnimation != null)
				{
					SetState(TaskState.DelayOut);
				}
				else
				{
					SetState(TaskState.Close);
				}
			}

			void StateDelayOut()
			{
				TaskAssets.StartDelayOutAnimations(this, OnAllDelayOutAnimationsCompleted);

				// Update all the character's indicators
				UpdateAllCharacterIndicators();
			}

			void StateDelayOutComplete()
			{
				RemoveIndicators();

				SetState(TaskState.Close);
			}

			void StateClose()
			{
				// Visuals and character state are reset before TASK_COMPLETED fires, so listeners
				// that start a new task find the characters free.
				TaskAssets.TurnOffVisualsUpdateEventLoop();

				TaskAssets.ResetCharacterState();

				Service.Get<GameEvents>().FireEvent(GameEventType.TASK_COMPLETED, new[] { (object)Item.Uid });

				// Update all the character's indicators
				UpdateAllCharacterIndicators();

				if (hasDestination)
				{
					DestinationEntity.VisibilityCulling = true;
					DestinationEntity.RemoveActiveTask(Item.Uid);
				}

				TaskModule taskmodule = Service.Get<GamePlayer>().GetModule<TaskModule>();
				if (taskmodule != null)
				{
					taskmodule.RemoveTask(Item.Uid);
				}

				// Removes the click handlers and unloads the assets, so this instance must not be
				// used after Close.
				Destroy();
			}
			#endregion

			public void CheckNotificationPermission()
			{
				//We don't want to check notifications if this flag isn't on
				if (!CheckNotificationPermissionFlag)
				{
					return;
				}

				//We want to make sure we don't trigger this notification permissions screen repeatedly
				CheckNotificationPermissionFlag = false;

				//Ensure that the screen hasn't already been seen
				if (Service.Get<PlayerData>().GetScalar("player_notification_state") != (int) PlayerData.NotificationPermissionState.NOT_SHOWN)
				{
					return;
				}
				
				//We don't want to show this if tutorial isn't complete
				if (!PlayerData.IsTutorialComplete)
				{
					return;
				}

				// The moment has to be long enough to trigger
				int taskTime = Item.TaskTime;
				// Default threshold is 86400 s. The constant is given in minutes, e.g. 30 becomes
				// 1800 s.
				int minTaskTime = 86400;
				
				ConstantItem taskTimeConstant;
				if (Service.Get<GameData>().TryGetItem("PUSH_MIN_MOMENT_TIME_MINUTES", out taskTimeConstant))
				{
					minTaskTime = 60 * taskTimeConstant.IntValue;
				}

				if (taskTime < minTaskTime)
				{
					return;
				}

				// The player's age has to be over a certain age before showing this popup
				int age = Service.Get<GamePlayer>().Age;
				// Used when the PUSH_MIN_AGE constant is absent.
				int minAge = 18;

				ConstantItem ageConstant;
				if (Service.Get<GameData>().TryGetItem("PUSH_MIN_AGE", out ageConstant))
				{
					minAge = ageConstant.IntValue;
				}

				if (age < minAge)
				{
					return;
				}

				NotificationPermissionScreen notificationInUseScreen = Service.Get<ScreenManager>().GetScreen<NotificationPermissionScreen>();
				// The screen is created only if none is already open.
				if(notificationInUseScreen == null)
				{
					notificationInUseScreen = new NotificationPermissionScreen (this);
					notificationInUseScreen.Load();
				}
			}

			public void UpdateAllCharacterIndicators()
			{
				for (int i = 0; i < this.Characters.Count; i++)
				{
					EntityIndicatorModule indicator = Characters[i].GetModule<EntityIndicatorModule>();
					if (indicator != null)
					{
						indicator.UpdateState();
					}
				}
			}

			/// <summary>
			/// Polls every 0.5 s until assets load, so a timer that fires before loading finishes
			/// is not lost.
			/// </summary>
			void OnTaskTimeElapsed()
			{
				// Check to see if assets are loaded
				if(!AreAssetsLoaded)
				{
					Log.Info("OnTaskTimeElapsed for {0}: AreAssetsLoaded==false, so the state machine isn't active yet, so we're delaying until it is.", Item.Uid);
					Service.Get<GameEvents>().StartTimedEvent(0.5f, delegate()
					{
						OnTaskTimeElapsed();
					});
					return;
				}

				// we don't want shenanigans with the timer between states etc, so check it here
				if (State == TaskState.Running)
				{
					// set to complete and update, time has elapsed, the task is waiting for user input to finish
					SetState(TaskState.Complete);
				}
			}

			/// <summary>
			/// A tap on a completed task collects it; a tap on a running task offers a speed-up.
			/// </summary>
			void CharacterClicked(Vector3 hitPoint)
			{
				// if we are completing action by tapping, don't complete on double tap.
				if(State == TaskState.Complete)
				{
					characterClicked = true;
					Reward();
				}
				else if (State == TaskState.Running)
				{
					Service.Get<ScreenManager>().ShowSpeedUpScreen(CharacterEntity, null, null);
				}
			}

			void BuildingClicked(Vector3 hitPoint)
			{
				// if we are completing action by tapping, don't complete on double tap.
				if (State == TaskState.Complete)
				{
					Reward();
				}
			}

			public void Reward()
			{
				SetState(TaskState.Reward);
			}

			/// <summary>
			/// Calculates the normalized animation time, which should go from 0-1 repeatedly per animation frame.
			/// The synchronization hinges on the ANIMATION having the Exact Same Length as the Task Timing.
			/// </summary>
			/// <returns><c>true</c> while the intro animation is playing (or the time cannot be determined), <c>false</c> otherwise.</returns>
			/// <param name="normalizedAnimationTime">Normalized animation time as an out param.</param>
			public bool GetNormalizedAnimationTime(out float normalizedAnimationTime)
			{
				float realtimeDelayOutDuration = 0;
				normalizedAnimationTime = 0;

				// Return value true means the intro clip is still playing or the time cannot be
				// determined.
				if (Item.TaskTime == 0)
				{
					Log.Warning("Task duration is zero for task " + Item.Uid);
					return true;
				}

				if(CharacterEntity == null)
				{
					return true;
				}
				EntityCharacterAnimationModule charAnim = CharacterEntity.GetModule<EntityCharacterAnimationModule>();
				if(charAnim == null)
				{
					return true;
				}

				if(HasDelayOutStarted)
				{
					// During delay-out the time comes from the task_out clip, clamped to its
					// length, and always returns false.
					realtimeDelayOutDuration = Service.Get<GameEvents>().GameTime - TaskAssets.DelayOutStartTime;

					float animationOverrideClipLength = charAnim.GetAnimationOverrideClipLength("task_out");
					if(animationOverrideClipLength == 0)
					{
						return false;
					}
					realtimeDelayOutDuration = Mathf.Clamp(realtimeDelayOutDuration, 0, animationOverrideClipLength);

					normalizedAnimationTime = realtimeDelayOutDuration / animationOverrideClipLength;
					return false;
				}
				else
				{
					// Example: a 2 s intro, a 4 s loop and 9 s elapsed leave 7 s after the intro.
					// Repeating over 4 s gives 3 s, so the normalized time is 0.75.
					float realtimeTaskDuration = Item.TaskTime - TaskTimeRemaining;

					// Start with the inTime.
					// Then the (longer) loopTime portion repeats as much as possible.

					// Calculate the In Time Normalization, up to 1.0
					float realtimeInDuration = charAnim.GetAnimationOverrideClipLength("task_in");
					if(realtimeInDuration == 0)
					{
						return true;
					}

					if (realtimeTaskDuration < realtimeInDuration)
					{
						normalizedAnimationTime = realtimeTaskDuration / realtimeInDuration;
						return true;
					}

					float realtimeLoopDuration = charAnim.GetAnimationOverrideClipLength("task_loop");
					if(realtimeLoopDuration == 0)
					{
						return true;
					}

					// Calculate the Loop Time Normalization, up to 1.0
					float realtimeAfterLoopDuration = realtimeTaskDuration - realtimeInDuration;
					realtimeAfterLoopDuration = Mathf.Repeat(realtimeAfterLoopDuration, realtimeLoopDuration);

					normalizedAnimationTime = realtimeAfterLoopDuration / realtimeLoopDuration;
					return false;
				}
			}

			void RewardTask()
			{
				Service.Get<GameData>().GiveRewards(Item.Rewards, false);
			}

			#region Indicators

			public void ShowBuildingOccupiedIndictor()
			{
				//Don't draw the indicator if its already drawn
				if (buildingOccupiedIndicatorRemovalCallback == null)
				{
					EntityIndicatorModule indicatorModule = DestinationEntity.GetModule<EntityIndicatorModule>();
					if (indicatorModule != null)
					{
						buildingOccupiedIndicatorRemovalCallback = indicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.BuildingOccupied);
					}
				}
			}

			private void RemoveIndicators()
			{
				if (buildingOccupiedIndicatorRemovalCallback != null)
				{
					buildingOccupiedIndicatorRemovalCallback();
					buildingOccupiedIndicatorRemovalCallback = null;
				}

				if (momentCompleteIndicatorRemovalCallback != null)
				{
					momentCompleteIndicatorRemovalCallback();
					momentCompleteIndicatorRemovalCallback = null;
				}

				if (momentCompleteIndicatorRemovalCallbackTwo != null)
				{
					momentCompleteIndicatorRemovalCallbackTwo();
					momentCompleteIndicatorRemovalCallbackTwo = null;
				}
			}
			#endregion

			public void Destroy()
			{
				// remove any callbacks the items are listening for
				if (hasDestination)
				{
					DestinationEntity.UserClickedEvent -= BuildingClicked;
				}

				foreach (Entity charEntity in TaskAssets.CharEntityList)
				{
					charEntity.UserClickedEvent -= CharacterClicked;
				}

				// unload all the associated assets
				TaskAssets.UnloadAssets();
			}

			/// <summary>
			/// Returns false only when the player cannot afford the cost; no callback is made in
			/// that case. Every other outcome returns true, and the callback receives false when
			/// the request is ignored.
			/// </summary>
			public bool PayToFinish(Action<bool> completeCallback = null)
			{
				bool replyExpected = true;
				if (!Service.Get<PlayerData>().Has(SpeedUpCost))
				{
					// you don't have enough dough, other systems will be checking this and displaying alerts
					replyExpected = false;
				}
				else if (State != TaskState.Running)
				{
					Log.Info("ignoring PayToFinish on task {0} because its state is not Running (its {1})", Item.Uid, State.ToString());

					if (completeCallback != null)
					{
						completeCallback(false);
					}
				}
				else if (pendingPlayerTaskSpeedUpCommand != null)
				{
					Log.Info("ignoring duplicate PlayerTaskSpeedUpCommand for {0}", Item.Uid);

					if (completeCallback != null)
					{
						completeCallback(false);
					}

				}
				else
				{
					string playerId = Service.Get<GamePlayer>().PlayerId;

					pendingPlayerTaskSpeedUpCommand = new PlayerTaskSpeedUpCommand(Item.Uid, playerId,
					    delegate(PlayerTaskSpeedUpResponse response)
					    {
					        pendingPlayerTaskSpeedUpCommand = null;
                            //Play payment sound
					        bool success = ( response.Status == (uint)StatusCode.OK );
                            if (success)
                            {
                                Service.Get<AudioManager>().PlaySound("UI/SpendCoin", string.Empty);
                                //Log the in game currency action associated with speeding up a moment
                                float timeRemaining = TaskEndTime - Service.Get<GameEvents>().GameTime;
                                // The logged cost is recomputed from the time left when the reply
                                // arrives.
                                string cost = SpeedUpCostTable.GetSpeedUpCost((int)timeRemaining);
                                if (!string.IsNullOrEmpty(cost))
                                {
                                    string igvUid;
                                    int costAmount;
                                    GameData.ScalarOperation operation;
                                    GameData.ParseReward(cost, out costAmount, out igvUid, out operation);
                                    if (Service.Get<BI>().InAppCurrencyEnabled(igvUid))
                                    {
                                        int amountLeft = Service.Get<PlayerData>().GetScalar(igvUid);
                                        Service.Get<BI>().SendInAppCurrencyAction(igvUid, -costAmount, Item.Uid, 1, Item.GetEventOrContentGroup, "speedup_moment_speedup", "consumable", amountLeft);
                                    }
                                }

	                            	Service.Get<BI>().SendMomentSpeedUpAction(Item.Uid, Item.TaskTime, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString());
                                Reward();
                            }
                            else
                            {
                                Service.Get<IServerAPI>().ServerError(string.Format("Failed to speedup task {0}.", Item.Uid), response.Status);
                            }

					        if (completeCallback != null)
					        {
					            completeCallback(success);
					        }
					    });

					Service.Get<IServerAPI>().Sync(pendingPlayerTaskSpeedUpCommand);
				}

				return replyExpected;
			}

			/// <summary>
			/// Pre TaskPopup consumes ads in one action.  We need to do partial end task logic
			/// when receiving the reward, and call this method when the ad is completed; after the fade to black.
			/// This prevents things from being removed while we are blacked out, which looks funny.
			/// </summary>
			public void WatchToFinish(Action<bool> completeCallback = null)
			{
				// Completes the task on the client at once with no server speed-up command, and
				// logs the skipped cost as rewarded-ads currency.
				if (State != TaskState.Running)
				{
					Log.Info("ignoring WatchToFinish on task {0} because its state is not Running (its {1})", Item.Uid, State.ToString());
					if(completeCallback != null)
					{
						completeCallback(false);
					}
					return;
				}
				if (pendingPlayerTaskSpeedUpCommand != null)
				{
					Log.Info("ignoring duplicate PlayerTaskSpeedUpCommand for {0}", Item.Uid);
					if(completeCallback != null)
					{
						completeCallback(false);
					}
					return;
				}

				// sets the task to end on the clientside
				Reward();
				
				string contentGroup = "speed_up";
				Service.Get<BI>().SendMoPubAdAction("rewarded_video", contentGroup, "reward_received");

				PlayerData playerData = Service.Get<PlayerData>();
				if (playerData != null && !String.IsNullOrEmpty(SpeedUpCost))
				{
					string storedCurrencyUid;
					int cost;
					GameData.ScalarOperation operation;
					GameData.ParseReward(SpeedUpCost, out cost, out storedCurrencyUid, out operation);
					int storedCurrencyValue = playerData.GetScalar(storedCurrencyUid);
					Service.Get<BI>().SendInAppCurrencyAction(storedCurrencyUid, cost, String.Empty, 0, contentGroup, "rewarded_ads", "consumable", storedCurrencyValue);
				}

				if(completeCallback != null)
				{
					completeCallback(true);
				}
			}

			/// <summary>
			/// Does nothing unless the task is in DelayOut and the delay-out animations have
			/// started.
			/// </summary>
			public void SkipDelayOutAnimsAndClose() // don't hook this up to the UI
			{
				if (State != TaskState.DelayOut)
				{
					return;
				}

				if (!HasDelayOutStarted)
				{
					return;
				}

				if (TaskAssets != null)
				{
					TaskAssets.ShowTeleportEffectsOnCharacterReset = true;
				}

				OnAllDelayOutAnimationsCompleted();
			}

			#region Persistable

			//We use this to track the state - if a player finishes a task outside of the app.
			void IPersistable.Load(JSONObject json)
			{
				// The saved state comes from LocalStateToSaveState, so it is Running, Close or
				// Unavailable before cleanup adjusts it.
				serverLoadState = (TaskState) (int) json[PERSIST_KEY_CURRENTSTATE];
				
				ulong endTime = (ulong) json[PERSIST_KEY_ENDTIME];
				//Performs client logic by taking into account the persisted endTime and the current time
				PerformInitialServerCleanup(endTime);

				// Running and later states resume with the time left on the server clock, clamped
				// to 0.
				if (serverLoadState >= TaskState.Running)
				{
					int taskDurationRemaining = (int)(endTime - Service.Get<IServerAPI>().ServerTime);

					SetTaskTimer(Mathf.Max(0, taskDurationRemaining));
				}
				Start(serverLoadState);
			}

			void IPersistable.Save(JSONObject json)
			{
				// Stored as an absolute server time. Example: server time 1000 with 30 s remaining
				// saves 1030.
				json[PERSIST_KEY_ENDTIME] = (double)(ulong)((long)Service.Get<IServerAPI>().ServerTime + TaskSecondsRemaining);
				json[PERSIST_KEY_CURRENTSTATE] = (int) LocalStateToSaveState(State);
				json[PERSIST_KEY_KEY] = Item.Uid;
			}

			void IPersistable.Init()
			{
			}

			#endregion

			#region IDebugGUI

			string IDebugGUI.DisplayName
			{
				get { return "Moment: " + Item.Uid; }
			}

			void IDebugGUI.DrawGUI()
			{
				DebugGUI.Space(10);
				DebugGUI.BeginBoxPanel();

				GUILayout.Label(Item.Uid);

				DebugGUI.Field("State", Enum.GetName(typeof(TaskState), State));
				DebugGUI.Field("Time Remaining", TaskSecondsRemaining);

				// calculate timing information to make syncing work easier
				if (State >= TaskState.Running && State <= TaskState.DelayOutComplete)
				{
					float normalizedAnimationTime = 0;
					DebugGUI.ToggleField("Is Intro Animation?", GetNormalizedAnimationTime(out normalizedAnimationTime));
					DebugGUI.Field("Animation Normalized Time", normalizedAnimationTime);
				}

				// Ends the timer after 1 s through the normal completion path.
				if (GUILayout.Button("Finish"))
				{ 
					SetTaskTimer(1);
				}

				DebugGUI.EndPanel();
			}

			#endregion

			#region Private
			/// <summary>
			/// Performs initial cleanup based off the persisted endTime
			/// </summary>
			/// <param name="endTime">End time.</param>
			private void PerformInitialServerCleanup(ulong endTime)
			{
				ulong serverTime = Service.Get<IServerAPI>().ServerTime;
				// A saved Begin or Running becomes Complete once the server time reaches the end
				// time. A saved Begin before that becomes Running.
				if (serverLoadState == TaskState.Begin)
				{
					// when we save task info we just store whether or not it is running
					// if it's still running that means the player swapped out mid stream
					// if the timer is done, we're done!
					if (serverTime < endTime)
					{
						serverLoadState = TaskState.Running;
					}
					else
					{
						serverLoadState = TaskState.Complete;
					}
				}
				else if (serverLoadState == TaskState.Running)
				{
					//If the time has passed the moment has completed
					if (serverTime >= endTime)
					{
						serverLoadState = TaskState.Complete;
					}
				}
				// If there is no cached state in the player data then heck it... lets refetch the state
				else if (serverLoadState == Princess.Game.Data.Items.TaskItem.TaskState.Unavailable && Service.Get<PlayerData>() != null)
				{
					// With nothing saved, the local scalar written by SendSetStateCommand is
					// converted as if it had been saved.
					int localState = Service.Get<PlayerData>().GetScalar(Item.Uid);
					serverLoadState = LocalStateToSaveState((TaskState)localState);
				}
			}

			private TaskState LocalStateToSaveState(TaskState state)
			{
				// Everything up to Complete restores as Running, so the timer decides whether the
				// task has finished. Reward and later states restore as Close because the rewards
				// were already handled.
				switch (state)
				{
				// the user is in the middle of a task, if we display
				// a tap to complete here, we'll save that, and when we
				// go to immediately restart this task in the local cache
				// we handle the begin state
				case TaskState.Unavailable:
				case TaskState.Initialize:
				case TaskState.Begin:
				case TaskState.MoveToPlace:
				case TaskState.MovementComplete:
				case TaskState.Running:
				case TaskState.Complete:
					return TaskState.Running;
				// if we get into collect state, the task was
				// most of the way done, but we saved there
				// so move along.
				case TaskState.Reward:
				case TaskState.DelayOut:
				case TaskState.DelayOutComplete:
				case TaskState.Collect:
				case TaskState.Close:
					return TaskState.Close;
				default:
					Log.Error("unknown task state: {0}", state.ToString());
					return TaskState.Unavailable;
				}
			}
		
			void DebugAndTestLoop()
			{
				if(!GameConfig.IsDevEnvironment)
					return;

				if(!Cheats.ShowInGameDebugText)
					return;

				// Waits in 0.5 s steps until the characters and assets exist.
				if(TaskAssets.CharEntityList == null || AreAssetsLoaded == false)
				{
					debugLoopEvent = Service.Get<GameEvents>().StartTimedEvent(0.5f, this.DebugAndTestLoop);
					return;
				}

				// Build the debug text
				string debugText = "Task State: " + State;

				float activePropNormalizedTime = 0f;
				float timeDifference;

				// Get animation synchro problems
				if (IsInSyncedAnimationState && IsExteriorTask)
				{
					// If the task is odd and has props involved, compare norm times
					if (Item.HasTaskAnimationPropPrefab || Item.HasPropPrefab)
					{
						Animator propAnimator = TaskAssets.GetPropAnimator();
						if (propAnimator != null)
						{
							debugText += "\nProps: " + propAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime;
							activePropNormalizedTime = propAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime;
						}

						// Check all charactera animators against compare the props animator
						foreach (Entity charEntity in TaskAssets.CharEntityList)
						{
							if (charEntity.Animator != null)
							{
								debugText += "\n" + charEntity.AssetName + ": " + charEntity.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime;

								timeDifference = activePropNormalizedTime - charEntity.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
								// More than 0.01 normalized time between the prop and a character
								// is logged as a desync.
								if (Mathf.Abs(timeDifference) > 0.01f)
								{
									debugText += " - WARNING: Time delta: " + timeDifference;

									Log.Error("Character in task animation sync error: " + charEntity.AssetName + " - " + timeDifference);
								}
							}
						}
					}
				}

				// Check animation visiblity desyncs
				if (hasDestination)
				{
					foreach (Entity charEntity in TaskAssets.CharEntityList)
					{
						if(IsInSyncedAnimationState && IsExteriorTask)
						{
							// Check character visiblity vs DestinationEntity.Visible
							if (charEntity.Visible != DestinationEntity.Visible)
							{
								Log.Error("Character in task not aligned with DestinationEntity visiblity: " + charEntity.AssetName);

								debugText += "\nWARNING - misaligned visiblity: " + charEntity.AssetName;
							}
						}
					}
				}

				// Remove and stop text if closed
				GameObject debugTextAttachObj = hasDestination ? DestinationEntity.UnityObject.RootObject : CharacterEntity.UnityObject.RootObject;

				// Only one debug refresh is kept pending. It repeats every 0.1 s and stops once
				// the task reaches Close.
				if(debugLoopEvent != null)
				{
					Service.Get<GameEvents>().StopTimedEvent(debugLoopEvent);
					debugLoopEvent = null;
				}

				if(State == TaskState.Close)
				{
					WorldDebugText.SetDebugText(debugTextAttachObj, new Vector3(0, 22, 0), "CLOSED");
				}
				else
				{
					WorldDebugText.SetDebugText(debugTextAttachObj, new Vector3(0, 22, 0), debugText);
					debugLoopEvent = Service.Get<GameEvents>().StartTimedEvent(0.1f, this.DebugAndTestLoop);
				}
			}
			#endregion

		}
		#endregion
	}
}
