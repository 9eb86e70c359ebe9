/*
 * Defines a quest objective read from a catalog row, plus a per-player Instance that tracks
 * progress toward that objective. RegisterUpdateCallback uses the tracking type to pick either a
 * PlayerData scalar subscription or a GameEvents handler. Matching updates add to
 * objectiveCounter. Once IsComplete turns true, the instance removes its handler, sets
 * scalarUpdateId back to -1 and invokes the completion callback. The counter is persisted through
 * IPersistable under "currentCount". ShowMeTarget, EndTime and TotalTime resolve the guidance UID
 * and timings from other catalog items or the current Location, and GuideTo builds on them.
 */
using System;
using System.Collections.Generic;
using Boomlagoon.JSON;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.UX;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
	public class QuestObjectiveItem : GameItem
	{
		/// <summary>
		/// NotFound is the fallback the constructor assigns when the row's trackingType cannot be
		/// parsed. Each other value decides how an Instance measures progress and which event or
		/// scalar it listens to.
		/// </summary>
		public enum TrackingType
		{
			NotFound = 0,
			ScalarValue = 1,
			ScalarAdded = 2,
			EntityExistsInWorld = 3,
			CharacterTaskComplete = 4,
			CharacterLevel = 5,
			OutfitCrafted = 6,
			FacadeCrafted = 7,
			CharacterUnlocked = 8,
			ChunkAddedUnlocked = 9,
			ChunkTotalUnlocked = 10,
			MoveAnyEntity = 11,
			MoveAnyDecorEntity = 12,
			MoveSpecificEntity = 13,
			PlaceAnyDecor = 14,
			CollectFromAnyEntity = 15,
			CollectFromSpecificEntity = 16,
			PurchaseCurrency = 17,
			StoreEntity = 18,
			PullEntityFromStorage = 19
		}

		public class Instance : IDisposable, IPersistable
		{
			/// <summary>
			/// Progress for types that count events or gains. CurrentCount ignores it for
			/// EntityExistsInWorld, ScalarValue and CharacterLevel, which read live values instead.
			/// </summary>
			private int objectiveCounter;

			/// <summary>
			/// Holds the handle returned by either PlayerData.RegisterScalarUpdate or
			/// GameEvents.AddEventHandler, and the tracking type decides which registry it belongs
			/// to. A value of -1 means nothing is registered, and UnRegisterUpdateCallback returns
			/// early on it.
			/// </summary>
			private int scalarUpdateId = -1;

			public QuestObjectiveItem Item;

			public string Uid
			{
				get
				{
					return Item.Uid;
				}
			}

			public string Title
			{
				get
				{
					return Item.Title;
				}
			}

			public string Key
			{
				get
				{
					return Item.objectiveKey;
				}
			}

			public TrackingType TrackingType
			{
				get
				{
					return Item.trackingType;
				}
			}

			public string IconOverride
			{
				get
				{
					return Item.iconOverride;
				}
			}

			/// <summary>
			/// Resolves the UID that guidance should point at. Entity objectives use the key
			/// itself. Task, character-unlock and outfit objectives look up their catalog item and
			/// return the related character. ChunkAddedUnlocked prefers the first available locked
			/// chunk and otherwise falls back to the configured showMeTarget.
			/// </summary>
			public string ShowMeTarget
			{
				get
				{
					switch (Item.trackingType)
					{
					case TrackingType.EntityExistsInWorld:
						return Item.objectiveKey;
					case TrackingType.CharacterTaskComplete:
					{
						TaskItem item = Service.Get<GameData>().GetItem<TaskItem>(Item.objectiveKey);
						// The task item must list at least one character; the first one is taken
						// as the target.
						return item.Characters[0];
					}
					case TrackingType.CharacterUnlocked:
					{
						CharacterUnlockItem characterUnlockItem = Service.Get<GameData>().GetItem<CharacterUnlockItem>(Item.objectiveKey);
						return characterUnlockItem.CharacterUid;
					}
					case TrackingType.OutfitCrafted:
					{
						OutfitItem outfitItem = Service.Get<GameData>().GetItem<OutfitItem>(Item.objectiveKey);
						return outfitItem.Character;
					}
					case TrackingType.FacadeCrafted:
					{
						FacadeItem facadeItem = Service.Get<GameData>().GetItem<FacadeItem>(Item.objectiveKey);
						return facadeItem.Uid;
					}
					case TrackingType.ChunkAddedUnlocked:
					{
						List<EntityChunkModule> availableLockedChunks = GetAvailableLockedChunks();
						if (availableLockedChunks.Count > 0)
						{
							return availableLockedChunks[0].Item.Item.Uid;
						}
						return Item.showMeTarget;
					}
					default:
						return Item.showMeTarget;
					case TrackingType.ScalarValue:
					case TrackingType.ScalarAdded:
						return Item.showMeTarget;
					}
				}
			}

			/// <summary>
			/// Only entity-construction and task objectives carry timing; every other type reports
			/// 0.
			/// </summary>
			public float EndTime
			{
				get
				{
					switch (Item.trackingType)
					{
					case TrackingType.EntityExistsInWorld:
						return GetEntityEndTime();
					case TrackingType.CharacterTaskComplete:
						return GetTaskEndTime();
					default:
						return 0f;
					}
				}
			}

			public float TotalTime
			{
				get
				{
					switch (Item.trackingType)
					{
					case TrackingType.EntityExistsInWorld:
						return GetEntityConstructionTime();
					case TrackingType.CharacterTaskComplete:
						return GetTaskTotalTime();
					default:
						return 0f;
					}
				}
			}

			/// <summary>
			/// Checks only the configured field, not the resolved ShowMeTarget. An
			/// EntityExistsInWorld objective with no configured target therefore reports false even
			/// though ShowMeTarget returns its key.
			/// </summary>
			public bool HasShowMeTarget
			{
				get
				{
					return !string.IsNullOrEmpty(Item.showMeTarget);
				}
			}

			public int Count
			{
				get
				{
					return Item.count;
				}
			}

			/// <summary>
			/// Entity objectives count entities with the key in the current Location, or 0 when no
			/// Location service is set. ScalarValue and CharacterLevel read the player scalar
			/// directly, so a loaded counter has no effect on them. All other types return
			/// objectiveCounter.
			/// </summary>
			public int CurrentCount
			{
				get
				{
					switch (Item.trackingType)
					{
					case TrackingType.EntityExistsInWorld:
						return Service.IsSet<Location>() ? Service.Get<Location>().GetEntityCount(Item.objectiveKey) : 0;
					case TrackingType.ScalarValue:
					case TrackingType.CharacterLevel:
						return Service.Get<PlayerData>().GetScalar(Item.objectiveKey);
					default:
						return objectiveCounter;
					case TrackingType.OutfitCrafted:
					case TrackingType.FacadeCrafted:
					case TrackingType.CharacterUnlocked:
					case TrackingType.ChunkAddedUnlocked:
					case TrackingType.ChunkTotalUnlocked:
						return objectiveCounter;
					}
				}
			}

			/// <summary>
			/// OutfitCrafted and FacadeCrafted ignore Count and complete once the player scalar for
			/// the key reaches 2. Other types compare progress with Count: with Count 3 and a
			/// counter of 2 this is false, and one more matching event makes it 3 &gt;= 3, true. A
			/// Count of 0 is complete at once.
			/// </summary>
			public bool IsComplete
			{
				get
				{
					if (Item.trackingType == TrackingType.OutfitCrafted || Item.trackingType == TrackingType.FacadeCrafted)
					{
						return Service.Get<PlayerData>().GetScalar(Item.objectiveKey) >= 2;
					}
					return CurrentCount >= Count;
				}
			}

			public Instance(QuestObjectiveItem item)
			{
				Item = item;
				objectiveCounter = 0;
			}

			List<EntityChunkModule> GetAvailableLockedChunks()
			{
				return Service.Get<Location>().GetAvailableLockedChunks();
			}

			/// <summary>
			/// Finds the first entity matching ShowMeTarget, which for task objectives is the
			/// task's first character. It returns that entity's task end time only when its active
			/// task is this objective's task, and 0 otherwise.
			/// </summary>
			float GetTaskEndTime()
			{
				if (Service.IsSet<Location>())
				{
					Entity firstEntity = Service.Get<Location>().GetFirstEntity(ShowMeTarget);
					if (firstEntity != null)
					{
						EntityTaskModule module = firstEntity.GetModule<EntityTaskModule>();
						if (module != null && module.ActiveTaskInstance != null && module.ActiveTaskInstance.Item.Uid == Key)
						{
							return module.ActiveTaskInstance.TaskEndTime;
						}
					}
				}
				return 0f;
			}

			/// <summary>
			/// Looks for an entity in the construct state named by the entity item's
			/// ConstructStateUid and returns the end time of its active action. It returns 0 when
			/// there is no Location, no construct state, no such entity or no active action.
			/// </summary>
			float GetEntityEndTime()
			{
				if (Service.IsSet<Location>())
				{
					EntityItem item = Service.Get<GameData>().GetItem<EntityItem>(Item.objectiveKey);
					if (!string.IsNullOrEmpty(item.ConstructStateUid))
					{
						Entity firstEntity = Service.Get<Location>().GetFirstEntity(item.ConstructStateUid);
						if (firstEntity != null && firstEntity.StateMachine.activeAction != null)
						{
							return firstEntity.StateMachine.activeAction.EndTime;
						}
					}
				}
				return 0f;
			}

			float GetTaskTotalTime()
			{
				TaskItem item = Service.Get<GameData>().GetItem<TaskItem>(Item.objectiveKey);
				return item.TaskTime;
			}

			float GetEntityConstructionTime()
			{
				EntityItem item = Service.Get<GameData>().GetItem<EntityItem>(Item.objectiveKey);
				return item.RelativeConstructionTime;
			}

			void IPersistable.Load(JSONObject json)
			{
				// Requires "currentCount" in the saved object; the stored number is cast to int.
				objectiveCounter = (int)json["currentCount"];
			}

			void IPersistable.Save(JSONObject json)
			{
				// Written as a double, alongside the key, so the saved entry can be matched back
				// to its objective.
				json["currentCount"] = (double)objectiveCounter;
				json["key"] = Uid;
			}

			void IPersistable.Init()
			{
			}

			/// <summary>
			/// Must mirror the choice made in RegisterUpdateCallback. Event-based types remove from
			/// GameEvents using the same event type they registered with. ScalarValue, ScalarAdded,
			/// CharacterLevel and NotFound fall to the PlayerData branch. It does not reset
			/// scalarUpdateId itself; Dispose and the completion paths do that.
			/// </summary>
			public void UnRegisterUpdateCallback()
			{
				if (scalarUpdateId == -1)
				{
					return;
				}
				switch (Item.trackingType)
				{
				case TrackingType.EntityExistsInWorld:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_ADDED_TO_WORLD, scalarUpdateId);
					break;
				case TrackingType.CharacterUnlocked:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHARACTER_UNLOCKED, scalarUpdateId);
					break;
				case TrackingType.CharacterTaskComplete:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHARACTER_TASK_COMPLETED, scalarUpdateId);
					break;
				case TrackingType.OutfitCrafted:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.OUTFIT_CRAFTED, scalarUpdateId);
					break;
				case TrackingType.FacadeCrafted:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.FACADE_CRAFTED, scalarUpdateId);
					break;
				case TrackingType.ChunkAddedUnlocked:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHUNK_UNLOCKED, scalarUpdateId);
					break;
				case TrackingType.ChunkTotalUnlocked:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHUNK_UNLOCKED, scalarUpdateId);
					break;
				case TrackingType.MoveAnyEntity:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_MOVED_IN_WORLD, scalarUpdateId);
					break;
				case TrackingType.MoveSpecificEntity:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_MOVED_IN_WORLD, scalarUpdateId);
					break;
				case TrackingType.MoveAnyDecorEntity:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_DECOR_MOVED_IN_WORLD, scalarUpdateId);
					break;
				case TrackingType.PlaceAnyDecor:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_DECOR_ADDED_TO_WORLD, scalarUpdateId);
					break;
				case TrackingType.CollectFromAnyEntity:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.COLLECT_FROM_ENTITY, scalarUpdateId);
					break;
				case TrackingType.CollectFromSpecificEntity:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.COLLECT_FROM_ENTITY, scalarUpdateId);
					break;
				case TrackingType.PurchaseCurrency:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.IN_APP_PURCHASE_SUCCESSFUL, scalarUpdateId);
					break;
				case TrackingType.StoreEntity:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_STORED, scalarUpdateId);
					break;
				case TrackingType.PullEntityFromStorage:
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_PULLED_FROM_STORAGE, scalarUpdateId);
					break;
				case TrackingType.ScalarValue:
				case TrackingType.ScalarAdded:
				default:
					Service.Get<PlayerData>().UnregisterScalarUpdate(scalarUpdateId);
					break;
				}
			}

			/// <summary>
			/// Each call overwrites scalarUpdateId without removing an earlier registration, so
			/// call it once or unregister first. The handlers read the scalarUpdateId field when
			/// they fire, so they see the id assigned here.
			/// </summary>
			public void RegisterUpdateCallback(Action objectiveCompleteCallback)
			{
				switch (Item.trackingType)
				{
				case TrackingType.ScalarValue:
				case TrackingType.CharacterLevel:
				{
					PlayerData playerData = Service.Get<PlayerData>();
					// No counting happens here; each scalar change just rechecks IsComplete
					// against the live value.
					scalarUpdateId = playerData.RegisterScalarUpdate(Key, delegate(string newValue, string oldValue, string updateUid, int bindId)
					{
						UpdateScalarAdded(playerData, updateUid, newValue, objectiveCompleteCallback, scalarUpdateId);
					});
					break;
				}
				case TrackingType.ScalarAdded:
				default:
				{
					PlayerData playerData = Service.Get<PlayerData>();
					scalarUpdateId = playerData.RegisterScalarUpdate(Key, delegate(string newValue, string oldValue, string updateUid, int bindId)
					{
						// Only increases accumulate. A change from "5" to "8" adds 3, while a drop
						// from 8 to 6 adds nothing. Both values must parse as integers.
						int gain = Convert.ToInt32(newValue) - Convert.ToInt32(oldValue);
						if (gain > 0)
						{
							objectiveCounter += gain;
						}
						UpdateScalarAdded(playerData, updateUid, newValue, objectiveCompleteCallback, scalarUpdateId);
					});
					break;
				}
				case TrackingType.ChunkAddedUnlocked:
					scalarUpdateId = Service.Get<GameEvents>().AddEventHandler(GameEventType.CHUNK_UNLOCKED, delegate
					{
						UpdateObjectiveCounter(objectiveCompleteCallback, GameEventType.CHUNK_UNLOCKED, scalarUpdateId);
					});
					break;
				case TrackingType.ChunkTotalUnlocked:
					// Seeds the counter with the chunks already unlocked so the target is a
					// running total; each CHUNK_UNLOCKED then adds one. ChunkAddedUnlocked instead
					// starts from the loaded or zero counter.
					objectiveCounter = (Service.IsSet<Location>() ? Service.Get<Location>().GetUnlockedChunkCount() : 0);
					scalarUpdateId = Service.Get<GameEvents>().AddEventHandler(GameEventType.CHUNK_UNLOCKED, delegate
					{
						UpdateObjectiveCounter(objectiveCompleteCallback, GameEventType.CHUNK_UNLOCKED, scalarUpdateId);
					});
					break;
				case TrackingType.EntityExistsInWorld:
					RegisterBasicEventHandler(GameEventType.ENTITY_ADDED_TO_WORLD, objectiveCompleteCallback);
					break;
				case TrackingType.CharacterUnlocked:
					RegisterBasicEventHandler(GameEventType.CHARACTER_UNLOCKED, objectiveCompleteCallback);
					break;
				case TrackingType.CharacterTaskComplete:
					RegisterBasicEventHandler(GameEventType.CHARACTER_TASK_COMPLETED, objectiveCompleteCallback);
					break;
				case TrackingType.OutfitCrafted:
					RegisterBasicEventHandler(GameEventType.OUTFIT_CRAFTED, objectiveCompleteCallback);
					break;
				case TrackingType.FacadeCrafted:
					RegisterBasicEventHandler(GameEventType.FACADE_CRAFTED, objectiveCompleteCallback);
					break;
				case TrackingType.MoveAnyEntity:
					// args[1] is the moved entity's UID. Entities of type "et_decor" are not
					// counted here, because decor moves are tracked by MoveAnyDecorEntity.
					scalarUpdateId = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_MOVED_IN_WORLD, delegate(object[] args)
					{
						if (args == null || args.Length < 2)
						{
							Log.Error("GameEventType.ENTITY_MOVED_IN_WORLD is sending incorrect arguments");
						}
						else
						{
							string value = args[1].ToString();
							if (Service.Get<Location>() == null)
							{
								Log.Warning("Location is null. Cannot advance quest!");
							}
							else
							{
								Entity firstEntity = Service.Get<Location>().GetFirstEntity(value);
								if (firstEntity == null)
								{
									Log.Warning("Cannot find entity in world to track for quest");
								}
								else if (firstEntity.Item.EntityType != "et_decor")
								{
									UpdateObjectiveCounter(objectiveCompleteCallback, GameEventType.ENTITY_MOVED_IN_WORLD, scalarUpdateId);
								}
							}
						}
					});
					break;
				case TrackingType.MoveSpecificEntity:
					// Counts a move only when args[1] equals Key, via CheckKey.
					scalarUpdateId = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_MOVED_IN_WORLD, delegate(object[] args)
					{
						if (args == null || args.Length < 2)
						{
							Log.Error("GameEventType.ENTITY_MOVED_IN_WORLD is sending incorrect arguments");
						}
						else
						{
							string questItemKey = args[1].ToString();
							UpdateObjectiveCounter(questItemKey, objectiveCompleteCallback, GameEventType.ENTITY_MOVED_IN_WORLD, scalarUpdateId);
						}
					});
					break;
				case TrackingType.MoveAnyDecorEntity:
					scalarUpdateId = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_DECOR_MOVED_IN_WORLD, delegate
					{
						UpdateObjectiveCounter(objectiveCompleteCallback, GameEventType.ENTITY_DECOR_MOVED_IN_WORLD, scalarUpdateId);
					});
					break;
				case TrackingType.PlaceAnyDecor:
					scalarUpdateId = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_DECOR_ADDED_TO_WORLD, delegate
					{
						UpdateObjectiveCounter(objectiveCompleteCallback, GameEventType.ENTITY_DECOR_ADDED_TO_WORLD, scalarUpdateId);
					});
					break;
				case TrackingType.CollectFromAnyEntity:
					scalarUpdateId = Service.Get<GameEvents>().AddEventHandler(GameEventType.COLLECT_FROM_ENTITY, delegate(object[] args)
					{
						// Counts the collection unless args[1] is true. Events with no args or a
						// single arg always count, and a non-bool second arg would fail the cast.
						if (args == null || args.Length <= 1 || !(bool)args[1])
						{
							UpdateObjectiveCounter(objectiveCompleteCallback, GameEventType.COLLECT_FROM_ENTITY, scalarUpdateId);
						}
					});
					break;
				case TrackingType.CollectFromSpecificEntity:
					RegisterBasicEventHandler(GameEventType.COLLECT_FROM_ENTITY, objectiveCompleteCallback);
					break;
				case TrackingType.PurchaseCurrency:
					// args[0] is the key passed to CheckKey and args[1] is the amount added, so
					// one purchase can advance the counter by more than one.
					scalarUpdateId = Service.Get<GameEvents>().AddEventHandler(GameEventType.IN_APP_PURCHASE_SUCCESSFUL, delegate(object[] args)
					{
						if (args == null || args.Length < 2)
						{
							Log.Error("GameEventType.IN_APP_PURCHASE_SUCCESSUL is sending incorrect arguments");
						}
						else
						{
							string questItemKey = args[0].ToString();
							int count = (int)args[1];
							UpdateObjectiveCounter(questItemKey, objectiveCompleteCallback, GameEventType.IN_APP_PURCHASE_SUCCESSFUL, scalarUpdateId, count);
						}
					});
					break;
				case TrackingType.StoreEntity:
					RegisterBasicEventHandler(GameEventType.ENTITY_STORED, objectiveCompleteCallback);
					break;
				case TrackingType.PullEntityFromStorage:
					RegisterBasicEventHandler(GameEventType.ENTITY_PULLED_FROM_STORAGE, objectiveCompleteCallback);
					break;
				}
			}

			/// <summary>
			/// Expects args[0] to carry the item key, and counts one per matching event.
			/// </summary>
			private void RegisterBasicEventHandler(GameEventType eventType, Action objectiveCompleteCallback)
			{
				scalarUpdateId = Service.Get<GameEvents>().AddEventHandler(eventType, delegate(object[] args)
				{
					string questItemKey = args[0].ToString();
					UpdateObjectiveCounter(questItemKey, objectiveCompleteCallback, eventType, scalarUpdateId);
				});
			}

			/// <summary>
			/// Unregisters with the id passed in and sets the field to -1, so a later Dispose does
			/// not unregister again. It then invokes the callback.
			/// </summary>
			private void UpdateScalarAdded(PlayerData playerData, string updateUid, string newValue, Action objectiveCompleteCallback, int scalarUpdateId)
			{
				if (IsComplete)
				{
					playerData.UnregisterScalarUpdate(scalarUpdateId);
					this.scalarUpdateId = -1;
					objectiveCompleteCallback();
				}
			}

			private void UpdateObjectiveCounter(string questItemKey, Action objectiveCompleteCallback, GameEventType gameEventType, int scalarUpdateId, int count = 1)
			{
				if (CheckKey(questItemKey))
				{
					UpdateObjectiveCounter(objectiveCompleteCallback, gameEventType, scalarUpdateId, count);
				}
			}

			/// <summary>
			/// Requires an exact key match. For PurchaseCurrency, an objective with an empty key
			/// accepts any purchase.
			/// </summary>
			private bool CheckKey(string questItemKey)
			{
				if (questItemKey == Key)
				{
					return true;
				}
				if (TrackingType == TrackingType.PurchaseCurrency)
				{
					return string.IsNullOrEmpty(Key);
				}
				return false;
			}

			/// <summary>
			/// Adds count before checking completion. The handler is removed before the callback so
			/// it cannot fire again while the callback runs.
			/// </summary>
			private void UpdateObjectiveCounter(Action objectiveCompleteCallback, GameEventType gameEventType, int scalarUpdateId, int count = 1)
			{
				objectiveCounter += count;
				if (IsComplete)
				{
					Service.Get<GameEvents>().RemoveEventHandler(gameEventType, scalarUpdateId);
					objectiveCompleteCallback();
					this.scalarUpdateId = -1;
				}
			}

			/// <summary>
			/// Records the objective with GuidanceUtil and then stops with an error if there is no
			/// Location or no target. If no entity exists and the target is a spawnable catalog
			/// item, it shows the not-enough screen and returns. A chest inside a locked chunk
			/// opens the unlock screen instead. Every path that does not return ends with
			/// ShowMe(ShowMeTarget).
			/// </summary>
			public void GuideTo()
			{
				GuidanceUtil.SetQuestObjective(this);
				Location location = Service.Get<Location>();
				if (location == null)
				{
					Log.Error("No location when trying to guide to quest {0}", Item.Uid);
					return;
				}
				if (string.IsNullOrEmpty(ShowMeTarget))
				{
					Log.Error("Null or empty guidance UID for quest objective item for quest {0}", Uid);
					return;
				}
				Entity firstEntity = location.GetFirstEntity(ShowMeTarget);
				if (firstEntity == null)
				{
					GameData gameData = Service.Get<GameData>();
					SpawnableItem fromData;
					if (gameData != null && gameData.TryGetItem<SpawnableItem>(ShowMeTarget, out fromData))
					{
						UXUtils.ShowNotEnoughEntityFoundScreen(fromData);
						return;
					}
				}
				else if (firstEntity.IsChest)
				{
					EntityChunkModule chunk = location.GetChunk(firstEntity.Tile);
					if (chunk != null && chunk.Locked)
					{
						chunk.ShowUnlockScreen();
					}
					else
					{
						GuidanceUtil.ShowMeEntity(firstEntity);
					}
				}
				GuidanceUtil.ShowMe(ShowMeTarget);
			}

			public void Dispose()
			{
				// Removes whichever handler is registered for this tracking type.
				UnRegisterUpdateCallback();
				// Because UnRegisterUpdateCallback returns early on -1, this makes a second
				// Dispose do nothing.
				scalarUpdateId = -1;
			}
		}

		private string objectiveKey;

		private int count;

		private TrackingType trackingType;

		private string iconOverride;

		private string showMeTarget;

		/// <summary>
		/// Missing fields take the TryGet defaults. An unknown trackingType becomes NotFound and
		/// logs the raw string, and such objectives then take the default branches, including
		/// scalar-added registration.
		/// </summary>
		public QuestObjectiveItem(Row json, Catalog jsonCatalog)
			: base(json, jsonCatalog)
		{
			objectiveKey = json.TryGetString("objectiveKey");
			count = json.TryGetInt("count");
			iconOverride = json.TryGetString("iconOverride");
			showMeTarget = json.TryGetString("showMeTarget");
			trackingType = json.TryGetEnum("trackingType", TrackingType.NotFound);
			if (trackingType == TrackingType.NotFound)
			{
				string trackingTypeName = json.TryGetString("trackingType");
				Log.Warning("QuestObjective trackingType {0}, was not found in base data.", trackingTypeName);
			}
		}
	}
}
