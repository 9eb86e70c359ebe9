using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World.Module;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Data.Items.Vendor;

namespace Princess.Game.World
{
	/// <summary>
	/// A utility class for showing the player to an entity in the world.  Mostly used for quest guidance or help functionality.
	/// </summary>
	public class GuidanceUtil
	{
		private static QuestObjectiveItem.Instance questObjective;
		private static string taskUid;
		
		/// <summary>
		/// Set the last selected quest guidance object (quest object), or null to clear it
		/// We store this information in case a character locked inline quest wants to know what objective was selected.  
		/// This allows us to show the player the characters in the RPG they need to unlock to complete a quest to view instead of showing nothing.
		/// </summary>
		/// <param name="targetQuest">Quest.</param>
		public static void SetQuestObjective(QuestObjectiveItem.Instance targetQuest)
		{
			// Choosing a quest objective clears any task uid left over from an earlier
			// ResourceShowMe, so the two guidance sources never mix.
			taskUid = string.Empty;
			questObjective = targetQuest;
		}
		
		/// <summary>
		/// How many building (or other item) do we need for the last selected quest guidance item?
		/// This is useful for setting tooltip counts.
		/// </summary>
		public static int AmountNeeded
		{
			get
			{
				if(questObjective != null)
				{
					// What is the minimum amount of this item the player needs?
					return questObjective.Count;
				}
				
				// The objective is not specific to any quest, so the item count needed is never used (they will use the default item count of 1).
				return 1;
			}
		}
		
		/// <summary>
		/// Focus on a character in the RPG associated with a given taskUid.
		/// For bound tasks taskUid will not match the craft item that produces the craftUid (showMeTargetUid).
		/// Bound tasks can still occur within crafting buildings, but taskUid is explicitly set.
		/// This is used by building state colors, since the game doesn't know the task required to make the craftObject (such as a temple building).
		/// </summary>
		/// <param name="showMeTargetUid"></param>
		/// <param name="taskUid"></param>
		public static void ResourceShowMe(string showMeTargetUid, string taskUid)
		{
			// The reverse of SetQuestObjective applies: an explicit task uid replaces any stored
			// quest objective.
			questObjective = null;
			GuidanceUtil.taskUid = taskUid;
			ShowMe(showMeTargetUid);
		}
		
		/// <summary>
		/// Show the player to an entity in the world from a script.
		/// We need this method because scripts need to use the Entity object to focus on a specific entity instead of framing a generic item like building or character.
		/// </summary>
		/// <param name="entity">Entity</param>
		public static void ShowMeEntity(Entity entity)
		{
			if (entity != null)
			{
				FocusOnEntityInWorld(entity, false, false);
			}
		}

		/// <summary>
		/// Closes all non-marketplace related screens and opens the marketplace to a particular category.
		/// </summary>
		/// <param name="filter">Filter.  See MarketCategory for options.</param>
		public static void MarketEntityFilterGuidance(string filter)
		{
			MarketplaceScreen.CreateOrShowMarketplaceScreen(null, filter);
		}

		/// <summary>
		/// Opens the store screen and show the player a set of available bundles to purchase.
		/// </summary>
		/// <param name="currencyType">The currency type of the IAP item.  Could be a currency (xp, coins), or an energy refill (can also return to previous screen).  See the InAppPurchaseItem.IAPType enum for a list of options.</param>
		public static void InAppPurchaseGuidance(InAppPurchaseItem.IAPType currencyType)
		{
			ScreenManager uxManager = Service.Get<ScreenManager>();
			if (uxManager == null)
			{
				return;
			}

			IAPScreen storeScreen = uxManager.GetScreen<IAPScreen>();
			if (storeScreen == null)
			{
				storeScreen = new IAPScreen(currencyType, "quest_guidance");
				storeScreen.Load();
			}
		}
		
		/// <summary>
		/// Show me a character or building.
		/// This method will distinguish between the two.
		/// </summary>
		/// <param name="showMeTargetUid">Show me target U.</param>
		public static void ShowMe(string showMeTargetUid)
		{
			// Guidance works only while a location is registered, and does nothing during the gap
			// between locations.
			if (!Service.IsSet<Location>())
			{
				return;
			}

			// We need to know if the target is a character or a building since buildings and characters require different camera and interaction logic.
			BaseItem item = Service.Get<GameData>().GetItem(showMeTargetUid);
			// Chunk items are handled first. For any other item, the entity lookup happens even
			// when the item is not a character.
			if ((item) is ChunkItem)
			{
				ShowMeChunk(showMeTargetUid);
			}
			else
			{
				Entity showMeEntity = Service.Get<Location>().GetFirstEntity(showMeTargetUid);
				if ((item) is CharacterItem)
				{
					string buildingUid = null;
					TaskItem task = null;
					try
					{
						// If the player needs a specific character, we should try to show him if he is unlocked.
						if (showMeEntity == null && questObjective != null)
						{
							// Fetching the task here only records it for the error log;
							// FindCharacterForTask looks it up again itself.
							task = Service.Get<GameData>().GetItem(questObjective.Key) as TaskItem;
							if (task != null)
							{
								showMeEntity = FindCharacterForTask();
							}
						}
						
						// This case happens for locked characters, for busy characters or other states where the task has returned no character.
						//  If we are trying to focus the player on a description of a task that no character can complete within the game current game world, show the player to the first building that can do the task.
						if (showMeEntity == null && !string.IsNullOrEmpty(taskUid))
						{
							buildingUid = FindBuildingForCharacter(showMeTargetUid);
							ShowMe(buildingUid);
							return;
						}

						// This case occurs for a character that is not locked and is also not busy.  We want to show the player this eligible unlocked character.
						if (showMeEntity == null)
						{
							// Attempt to find the first building that is locked for that character.
							buildingUid = FindBuildingForLockedCharacter();
							if (!string.IsNullOrEmpty(buildingUid))
							{
								ShowMe(buildingUid);
								return;
							}
							
							// In some cases, characters are not busy use will use this item, but they aren't in the city either
							//  because the building it belongs to is disabled.  Look up the building for this character and show
							//  that instead
							EntityItem generator = Service.Get<GameData>().GetCharacterGenerator(showMeTargetUid);
							if (generator != null)
							{
								ShowMe(generator.Uid);
								return;
							}
						}

						// Reached either with a found entity or, when every fallback gives
						// nothing, with null, which ShowMeCharacter ignores.
						ShowMeCharacter(showMeEntity);
					}
					catch (System.NullReferenceException e)
					{
						Log.Error("GuidanceUtil ShowMe() triggered a null exception for target '" + showMeTargetUid + "'\n" +
							"showMeEntity: " + showMeEntity + "\n" +
							"Task UID: " + taskUid + "\n" +
							"Building UID: " + buildingUid + "\n" +
							"Quest Objective: " + questObjective + "\n" +
							"Quest Objective Key: " + (questObjective == null ? "no key" : questObjective.Key) + "\n" +
							"Objective as task: " + task + "\n" +
							"Exception message: " + e.Message + "\n" +
							"Exception stack: " + e.StackTrace);
					}

					
					
				}
				else if (item is GameItem)
				{
					(item as GameItem).GuideTo(true);
				}
			}
		}
		
		private static Entity FindCharacterForTask()
		{
			// If the player has selected a specific quest objective, we need to convert that objective into what kind of task it references and find some characters eligible (in the world) for doing that task.
			if (questObjective == null)
			{
				return null;
			}
			
			string targetTask = questObjective.Key;
			TaskItem task = Service.Get<GameData>().GetItem(targetTask) as TaskItem;
			if (task == null)
			{
				return null;
			}
			
			// We try to find the first eligible character for the task, so that we can center the camera on that character (or the building they are using).
			foreach (string characterUid in task.Characters)
			{
				Entity taskCharacter = Service.Get<Location>().GetFirstEntity(characterUid);
				if (taskCharacter != null)
				{
					return taskCharacter;
				}
			}
			return null;			
		}
		
		/// <summary>
		/// Find the building uid for a given character uid. This is for use in show me when characters are maxed out.
		/// </summary>
		/// <returns></returns>
		/// <param name="characterUid">Character not available in the world. To find what building they are in, look it up and return it.</param>
		private static string FindBuildingForCharacter(string characterUid)
		{
			EntityItem generator = Service.Get<GameData>().GetCharacterGenerator(characterUid);
			return generator.Uid;
		}
		
		/// <summary>
		/// Find the building uid for a given character uid. This is for use in show me when characters are locked.
		/// If there are multiple buildings for the same character, find the lowest level one.
		/// </summary>
		/// <returns>The uid of the building associated with the locked character</returns>
		private static string FindBuildingForLockedCharacter()
		{
			// The lowest UnlockLevel wins, and a tie keeps the first generator seen. If nothing is
			// found, an empty string is returned.
			int minUnlockLevel = int.MaxValue;
			string buildingUID = string.Empty;

			if (string.IsNullOrEmpty(taskUid) && questObjective != null)
			{
				// When no task uid is set, the quest objective's key, if there is one, is used and
				// stored in taskUid, so later calls see it too.
				taskUid = questObjective.Key;	
			}
			TaskItem taskItem = string.IsNullOrEmpty(taskUid) ? null : Service.Get<GameData>().GetItem(taskUid) as TaskItem;
			if (taskItem != null)
			{
				foreach (string characterUID in taskItem.Characters)
				{
					EntityItem generator = Service.Get<GameData>().GetCharacterGenerator(characterUID);
					if (generator.UnlockLevel < minUnlockLevel)
					{
						buildingUID = generator.Uid;
						minUnlockLevel = generator.UnlockLevel;
					}
				}
			}

			return buildingUID;
		}
		
		/// <summary>
		/// Show the player a chunk, the preferred object associated with the target uid (ie. a road, river, bridge, garden area).
		/// </summary>
		/// <param name="showMeTargetUid">Show me target U.</param>
		private static void ShowMeChunk(string showMeTargetUid)
		{
			EntityChunkModule showMeChunk = Service.Get<Location>().GetChunk(showMeTargetUid);
			if (showMeChunk != null)
			{
				// A chunk guidance option only uses the camera framing.
				showMeChunk.MoveCameraToVisualFocusPoint();
				
				// Look for the first game object for that chunk.
				Entity entity = Service.Get<Location>().GetFirstEntity(showMeTargetUid);
				// After the camera moves, a click is simulated on the chunk's first entity to open
				// its interaction.
				entity.UserClicked(entity.Position);
			}
		}

		/// <summary>
		/// Frame the player to a target character.
		/// </summary>
		/// <param name="showMeEntity"></param>
		private static void ShowMeCharacter(Entity showMeEntity)
		{
			if (showMeEntity != null)
			{
				// By default, just show the player his character in the view.
				showMeEntity.CenterCamera();
				
				// Locked characters get the locked window. Unlocked characters get either the
				// speed-up flow or the task panel.
				if (showMeEntity.IsCharacterLocked) 
				{
					// This character is in a locked state so we must show the player the character locked window.
					showMeEntity.UserClicked(showMeEntity.Position);
				}
				else
				{
					// This character may or may not be busy (already assigned to a task). Either way we want to show what the task is, or ideally frame the player to where the hurry window is.
					EntityCharacterModule characterModule = showMeEntity.GetModule<EntityCharacterModule>();
					if (characterModule != null)
					{
						// Is this character busy already?
						if (characterModule.IsBusy)
						{
							// We can show the task speedup popup.
							if (showMeEntity.TaskBuilding != null)
							{
								// A busy character with a task building goes to the speed-up
								// screen and skips the click simulation below.
								ShowMeCharacterBuilding(showMeEntity);
								return;
							}
						}
						else
						{
							// We need to display the character tasks panel so we can find the task for which I know the character will be shown.
							
							// Fall back to the quest objective's task, if any, when no explicit taskUid is set.
							if (string.IsNullOrEmpty(taskUid) && questObjective != null)
							{
								taskUid = questObjective.Key;
							}

							TaskScrollToItem(showMeEntity, taskUid);
						}
						
						// It doesn't make sense to show a complete task (since it is already complete).
						if (false == showMeEntity.IsTaskComplete)
						{
							showMeEntity.UserClicked(showMeEntity.Position);
						}
					}	
				}
			}
		}
		
		private static void ShowMeCharacterBuilding(Entity showMeEntity)
		{
			// Completed tasks get neither the building click nor the speed-up screen.
			if (false == showMeEntity.IsTaskComplete)
			{
				// The player has selected a job (hurryable task) so we need to change his state to show him what the hurry windows are for that character.
				if (showMeEntity.TaskBuilding.StateMachine.CurrentState == Princess.Game.World.EntityStates.EntityState.Collect)
				{
					// When the building is in its Collect state, a simulated click opens its
					// collect interaction before the speed-up screen is shown.
					showMeEntity.TaskBuilding.UserClicked(showMeEntity.TaskBuilding.Position);
				}
				
				// We pass null for the rpg building because the character we are trying to speedup may use more than one RPG building, and we don't want to filter by any of them.
				Service.Get<ScreenManager>().ShowSpeedUpScreen(showMeEntity.TaskBuilding, showMeEntity, null);
			}

		}

		private static void TaskScrollToItem (Entity showMeEntity, string taskUid)
		{
            if (!showMeEntity.Busy)
            {
                // Show the player the character's tasks panel scrolled to the location of the character's task.
                EntityTaskModule taskModule = showMeEntity.GetModule<EntityTaskModule>();

                string outfitUid = string.Empty;
                // For outfit-crafted objectives, the task uid is itself an outfit item uid. In
                // other cases the outfit is found from the character's position in the task.
                if((questObjective != null)
                   && (questObjective.TrackingType == QuestObjectiveItem.TrackingType.OutfitCrafted))
                {
                    outfitUid = Service.Get<GameData>().GetItem<OutfitItem>(taskUid).Uid;
                }
                else
                {
                    outfitUid = FindCharacterOufit(showMeEntity.UID, taskUid);
                }
                if(!string.IsNullOrEmpty(outfitUid))
                {
                    // The outfit to scroll to is set only when one was found, but the task to
                    // scroll to is always set.
                    taskModule.ScrollToOutfit = outfitUid;
                }
                taskModule.ScrollToTask = taskUid;
            }

		}
		
		private static string FindCharacterOufit(string characterUid, string taskUid)
		{
			// Outfits line up with Characters by index. For example, the character at index 2 in
			// Characters maps to Outfits[2].
			int outfitIndex = 0;
			TaskItem targetTask;
			if(!Service.Get<GameData>().TryGetItem<TaskItem>(taskUid, out targetTask))
			{
				return string.Empty;
			}
			
			foreach(string task in targetTask.Characters)
			{
				if(characterUid == task)
				{
					break;
				}
				outfitIndex++;
			}
			if(outfitIndex == targetTask.Characters.Count)
			{
				return string.Empty;
			}
			
			return targetTask.Outfits[outfitIndex];
		}
		
		/// <summary>
		/// Helper method that frames the player to an entity in the world, or can get the camera to focus into a specific entity.
		/// </summary>
		/// <param name="showMeEntity">Show me entity.</param>
		/// <param name="simulateClick">If set to <c>true</c> simulate click.</param>
		public static void FocusOnEntityInWorld(Entity showMeEntity, bool simulateClick, bool forceSpeedupScreen)
		{
			if (showMeEntity == null)
			{
				return;
			}
			
			if (forceSpeedupScreen)
			{
				Service.Get<ScreenManager>().ShowSpeedUpScreen(showMeEntity, null, null);
			}
			else
			{
				// Focus the camera on the target entity.
				showMeEntity.CenterCamera();
			
				if (simulateClick)
				{
					showMeEntity.UserClicked(showMeEntity.Position);
				}
			}
		}
	}
}
