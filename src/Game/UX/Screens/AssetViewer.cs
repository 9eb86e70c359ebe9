/*
 * Lets a chosen entity be previewed: it plays its animations on request and stages tasks and
 * outfits around it. AssetViewerScreen passes a newly created entity to OnTargetEntityCreated,
 * which clears any staged task, stores the entity as the target and refreshes the screen.
 * UpdateAssetControls then wires the animation buttons once and fills the task and outfit grids.
 * Choosing a task counts the station and extra characters it needs and requests each from the
 * location; each creation callback raises createdEntityCount until it reaches entitiesToCreate,
 * and then LoadTask loads the assets. The target, task and created entities sit in static fields,
 * so every AssetViewer instance shares them.
 */
using UnityEngine;

using System.Collections.Generic;

using Princess.Animation;
using Princess.Game.Combat;
using Princess.Game.Cameras;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Gesture;
using Princess.Game.IO;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Sound;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Game.World.Module.State;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// Every UI call below goes through the screen passed to the constructor, which is the screen
    /// that owns this viewer.
    /// </summary>
    public class AssetViewer
    {
        /// <summary>
        /// The entity being previewed. Task characters are first placed at its position, and its
        /// UID is skipped when task characters are counted and created.
        /// </summary>
        private static Entity targetEntity = null;
        /// <summary>
        /// Station created for a task that has a destination. While it is set, task characters are
        /// placed at attach points or centered on it.
        /// </summary>
        private static Entity taskDestinationEntity = null;
        /// <summary>
        /// Extra characters created for the current task. The list is created on first use, and
        /// DeleteTaskAssets destroys its entries and empties it.
        /// </summary>
        private static List<Entity> taskCharacterEntities = null;
        private static TaskItem targetTask = null;
        /// <summary>
        /// Non-null means a task is staged, which ShowBaseAnimation and ShowTaskAnimation check
        /// before they touch task characters.
        /// </summary>
        private static TaskAssets taskAssets = null;
        private AssetViewerScreen screen;
        /// <summary>
        /// Makes sure the button handlers are added only once per instance, because each call to
        /// AddOnClickActionToButton would add another one.
        /// </summary>
        private bool hasSetupAssetAnimationButtons = false;
        /// <summary>
        /// Set by GetEntitiesToCreateCount. For example, a task with a destination and Characters
        /// listing the target plus one other gives 1 + 1 = 2.
        /// </summary>
        public static int entitiesToCreate = 0;
        /// <summary>
        /// Raised by both creation callbacks. LoadTask runs once it is at least entitiesToCreate,
        /// and CreateEntitiesForTask resets it to zero.
        /// </summary>
        public static int createdEntityCount = 0;
        
        public AssetViewer(AssetViewerScreen screen)
        {
            if (screen == null)
            {
                Debug.LogError("Null asset viewer screen");
                return;
            }
            this.screen = screen;
        }

        #region Paths
        //Base Animations
        private void ShowBaseAnimation(int state, string clipName = "", string triggerName = "")
        {
            //Revert world position back if necessary
            if (taskAssets != null)
            {
                // Returns the task characters to idle at their start points first, so a task pose
                // does not stay in place under a base animation.
                SetTaskAssetsToStartPositions();
            }

            // Both clipName and triggerName default to empty. The trigger is set only when it is
            // non-empty, on top of the state set here.
            targetEntity.SetAnimationState(state, clipName);
            if (!string.IsNullOrEmpty(triggerName))
            {
                targetEntity.SetAnimationTrigger(triggerName);
            }
        }

        //Task Animations
        private void ShowTaskAnimation(string taskClipName)
        {
            // With no staged task, the task in, loop and out buttons do nothing.
            if (taskAssets == null)
            {
                return;
            }

            // Passes true, while SetTaskAssetsToStartPositions passes false to the same call.
            taskAssets.UpdatePropPosition(true);

            if (taskDestinationEntity != null)
            {
                foreach (Entity characterEntity in taskAssets.CharEntityList)
                {
                    //Temporarily reposition characters to be centered on the destination entity
                    Vector3 centeringOffset = characterEntity.FootprintV3 * .5f;
                    // Places each character so that half its footprint sits on the station's
                    // position. For example, footprint (2,0,2) gives offset (1,0,1), so a station
                    // at (10,0,10) puts the character at (9,0,9).
                    characterEntity.Position = taskDestinationEntity.Xform.position - centeringOffset;
                }
            }

            // Every asset in the task gets the TASK state with the same clip name.
            taskAssets.SetAllAssetAnimations((int)EntityCharacterModule.AnimationState.TASK, taskClipName);
        }
        #endregion

        // Button Setup ==========================================================================
        private void SetupAssetAnimationButtons()
        {
            // Returns before the flag is set, so a later UpdateAssetControls call can try the
            // wiring again once the screen is loaded.
            if (!screen.IsLoaded)
            {
                return;
            }

            if (hasSetupAssetAnimationButtons)
            {
                return;
            }
            hasSetupAssetAnimationButtons = true;

            screen.SetAssetControlsActive(true);

            //Hook up the asset animation buttons
            screen.AddOnClickActionToButton(AssetViewerScreen.IDLE_BUTTON, () => { ShowBaseAnimation((int)EntityCharacterModule.AnimationState.IDLE, "idle"); }, true);
            screen.AddOnClickActionToButton(AssetViewerScreen.IDLE_ACTIVE_BUTTON, () => { ShowBaseAnimation((int)EntityCharacterModule.AnimationState.IDLE, "idle", "idle_active"); }, true);
            screen.AddOnClickActionToButton(AssetViewerScreen.WALK_BUTTON, () => { ShowBaseAnimation((int)EntityCharacterModule.AnimationState.IDLE, "idle"); ShowBaseAnimation((int)EntityCharacterModule.AnimationState.MOVE); }, true);
            screen.AddOnClickActionToButton(AssetViewerScreen.WAVE_BUTTON, () => { ShowBaseAnimation((int)EntityCharacterModule.AnimationState.IDLE, "idle", "wave"); }, true);
            screen.AddOnClickActionToButton(AssetViewerScreen.LEVEL_UP_BUTTON, () => { ShowBaseAnimation((int)EntityCharacterModule.AnimationState.IDLE, "idle"); ShowBaseAnimation((int)EntityCharacterModule.AnimationState.NODDING); }, true);
            screen.AddOnClickActionToButton(AssetViewerScreen.TASK_IN_BUTTON, () => { ShowTaskAnimation("task_in"); }, true);
            screen.AddOnClickActionToButton(AssetViewerScreen.TASK_LOOP_BUTTON, () => { ShowTaskAnimation("task_loop"); }, true);
            screen.AddOnClickActionToButton(AssetViewerScreen.TASK_OUT_BUTTON, () => { ShowTaskAnimation("task_out"); }, true);
        }

        // Scene/Task Functions ==========================================================================
        private void LoadTask() {
            // Unloads the previous task's assets before a new TaskAssets replaces them.
            if(taskAssets != null) {
                taskAssets.UnloadAssets();
            }

            targetEntity.SetAnimationState((int)EntityCharacterModule.AnimationState.IDLE, "idle");
            taskAssets = new TaskAssets(targetTask);
            // taskAssets is assigned before loading starts, because OnTaskAssetsLoaded reads it
            // when the load callback runs.
            taskAssets.PrepareAndLoadAssets(OnTaskAssetsLoaded);
        }

        private void OnTaskAssetsLoaded()
        {
            // A task with a prop prefab takes its highlights from its first actor's animation
            // names. Any other task takes them from each of its CharacterTaskAnimationItem
            // entries.
            if (targetTask.HasPropPrefab)
            {
                MomentInfo momentInfo = taskAssets.MomentInfo;
                // Uses TaskActors[0] and animationNames indexes 0, 1 and 2 for the in, loop and
                // out buttons, so it needs at least one actor and three names.
                MomentInfo.MomentActorAttached attachedActorInfo = momentInfo.TaskActors[0];

                screen.UpdateButtonOverrideHighlight(AssetViewerScreen.TASK_IN_BUTTON, !string.IsNullOrEmpty(attachedActorInfo.animationNames[0]));
                screen.UpdateButtonOverrideHighlight(AssetViewerScreen.TASK_LOOP_BUTTON, !string.IsNullOrEmpty(attachedActorInfo.animationNames[1]));
                screen.UpdateButtonOverrideHighlight(AssetViewerScreen.TASK_OUT_BUTTON, !string.IsNullOrEmpty(attachedActorInfo.animationNames[2]));
            }
            else
            {
                foreach (string animationUid in targetTask.TaskAnimationItem.CharacterAnimations)
                {
                    CharacterTaskAnimationItem charAnimationItem = Service.Get<GameData>().GetItem<CharacterTaskAnimationItem>(animationUid);
                    if (charAnimationItem == null)
                    {
                        Log.Error("Unable to find CharacterTaskAnimationItem: {0}", animationUid);
                        continue;
                    }

                    // This resets all six highlights to off on each pass of the loop, so when
                    // several animation items are listed, the last one found decides the
                    // highlights.
                    screen.SetAssetControlsActive(true);
                    // Mobile tasks light the idle, idle-active and walk buttons. Other tasks light
                    // the in, loop and out buttons.
                    if (targetTask.Mobile)
                    {
                        screen.UpdateButtonOverrideHighlight(AssetViewerScreen.IDLE_BUTTON, !string.IsNullOrEmpty(charAnimationItem.Loop));
                        screen.UpdateButtonOverrideHighlight(AssetViewerScreen.IDLE_ACTIVE_BUTTON, !string.IsNullOrEmpty(charAnimationItem.Loop));
                        screen.UpdateButtonOverrideHighlight(AssetViewerScreen.WALK_BUTTON, !string.IsNullOrEmpty(charAnimationItem.Walk));
                    }
                    else
                    {
                        screen.UpdateButtonOverrideHighlight(AssetViewerScreen.TASK_IN_BUTTON, !string.IsNullOrEmpty(charAnimationItem.In));
                        screen.UpdateButtonOverrideHighlight(AssetViewerScreen.TASK_LOOP_BUTTON, !string.IsNullOrEmpty(charAnimationItem.Loop));
                        screen.UpdateButtonOverrideHighlight(AssetViewerScreen.TASK_OUT_BUTTON, !string.IsNullOrEmpty(charAnimationItem.Out));
                    }
                }
	        }

            // Characters are placed at their start points only after the highlights are set.
            SetTaskAssetsToStartPositions();
        }

        private void SetTaskAssetsToStartPositions() {
            // Needs taskAssets to be non-null. Both callers make sure it is.
            taskAssets.UpdatePropPosition(false);

            if (taskDestinationEntity != null)
            {
                for (int i = 0; i < taskAssets.CharEntityList.Count; i++)
                {
                    taskAssets.CharEntityList[i].SetAnimationState((int)EntityCharacterModule.AnimationState.IDLE, "idle");
                    taskAssets.CharEntityList[i].Transform.position = taskAssets.GetCharacterAttachPoint(i);
                    // Subtracts FootprintCenter so the footprint center lands on the attach point.
                    // For example, point (5,0,5) and center (0.5,0,0.5) give (4.5,0,4.5).
                    taskAssets.CharEntityList[i].Transform.position -= taskAssets.CharEntityList[i].FootprintCenter;
                }
        }
        }

        // Entity Functions ==========================================================================
        public void OnTaskCharacterCreated(Entity createdCharacter) {
            // Extra task characters are unlocked the same way as the target.
            UnlockCharacter(createdCharacter);

            // The character starts at the target's position. SetTaskAssetsToStartPositions moves
            // it later if the task has a station.
            createdCharacter.Position = targetEntity.Position;

            if (taskCharacterEntities == null)
            {
                taskCharacterEntities = new List<Entity>();
            }
            taskCharacterEntities.Add(createdCharacter);

            createdEntityCount++;

            // Load the task if all secondary entities are created
            if (createdEntityCount >= entitiesToCreate)
            {
                LoadTask();
            }
        }

        public void OnDestinationEntityCreated(Entity destinationEntity)
        {
            taskDestinationEntity = destinationEntity;

            // Centers the station's footprint on the target's position, then moves the target so
            // its own footprint is centered on the station. For example, with target (10,0,10) and
            // a station footprint of (4,0,4), the station goes to (8,0,8).
            destinationEntity.Transform.position = targetEntity.Position - (destinationEntity.FootprintV3 * .5f);

            // Center the character on the destination entity
            Vector3 centeringOffset = targetEntity.FootprintV3 * .5f;
            targetEntity.Position = taskDestinationEntity.Xform.position - centeringOffset;

            createdEntityCount++;

            // Load the task if all secondary entities are created
            if (createdEntityCount >= entitiesToCreate)
            {
                LoadTask();
            }
        }

        /// <summary>
        /// Unloads the assets, destroys the station, destroys the extra characters, then reloads
        /// the target's base animations. It runs whenever a new target or task is chosen.
        /// </summary>
        public void DeleteTaskAssets()
        {
            if (taskAssets != null)
            {
                taskAssets.UnloadAssets();
                taskAssets = null;
            }

            DeleteEntity(taskDestinationEntity);
            // Cleared even when it was already null, because DeleteEntity ignores null.
            taskDestinationEntity = null;

            if (taskCharacterEntities != null)
            {
                for (int x = 0; x < taskCharacterEntities.Count; x++) {
                    DeleteEntity(taskCharacterEntities[x]);
                }
                // The list is emptied rather than set to null, so later tasks reuse it.
                taskCharacterEntities.Clear();
            }

            // Load base entity animations to reset it after losing / switching tasks
            if (targetEntity != null)
            {
                var characterAnimationModule = targetEntity.GetModule<EntityCharacterAnimationModule>();
                if (characterAnimationModule != null)
                {
                    characterAnimationModule.LoadAnimations();
                }
            }
        }

        private void DeleteEntity(Entity entity)
        {
            if (entity != null)
            {
                entity.Destroy();
            }
        }
        /// <summary>
        /// The staged task and the old target are destroyed before the null check, so a null entity
        /// still leaves no target.
        /// </summary>
        public void OnTargetEntityCreated(Entity createdEntity) {
            DeleteTaskAssets();
            DeleteEntity(targetEntity);
            targetEntity = null;

            if (createdEntity == null) {
                Log.Error("OnEntityCreated recieved null entity");
                return;
            }
            targetEntity = createdEntity;

            PlayerData playerData = Service.Get<PlayerData>();
            // Sets the player scalar suppress_wander to 1 before the new target is used.
            playerData.SetScalar("suppress_wander", 1, null, false, false);

            if (targetEntity.IsCharacter)
            {
                UnlockCharacter(targetEntity);
            }

            EntityCharacterAnimationModule characterAnimationModule = targetEntity.GetModule<EntityCharacterAnimationModule>();
            // Returns before RefreshView when the entity has no animation module, so the screen is
            // not refreshed on this path.
            if (characterAnimationModule == null)
            {
                return;
            }
            characterAnimationModule.LoadAnimations();

            screen.RefreshView();
        }

        public void UpdateAssetControls()
        {
            if (screen.IsLoaded && screen.Visible)
            {
                // The buttons are wired before the grids load. The controls are hidden when there
                // is no target.
                SetupAssetAnimationButtons();

                if (targetEntity != null)
                {
                    screen.LoadTaskGridItems(targetEntity);
                    screen.LoadOutfitGridItems(targetEntity);
                    screen.SetAssetControlsActive(true);
                }
                else {
                    screen.SetAssetControlsActive(false);
                }
            }
        }

        // Character Functions ==========================================================================
        private static void UnlockCharacter(Entity characterEntity)
        {
            // Finds the player's character instance for the entity UID. If it is locked and an
            // unlock item exists, it builds and initializes an unlock instance at the item's
            // relative unlock level and uses it to unlock the character.
            CharacterModule characterModule = Service.Get<GamePlayer>().GetModule<CharacterModule>();
            CharacterItem.Instance charInstance = characterModule.GetCharacter(characterEntity.UID);

            if (!charInstance.Unlocked)
            {
                CharacterUnlockItem charUnlockItem = Service.Get<GameData>().GetCharacterUnlockItem(charInstance.Item.Uid);
                if (charUnlockItem != null)
                {
                    CharacterUnlockItem.Instance itemInstance = new CharacterUnlockItem.Instance(charUnlockItem, charInstance.Item.RelativeUnlockLevel);
                    itemInstance.Init();

                    charInstance.UnlockCharacter(itemInstance, null);
                }
            }
        }

        // Possible Task Items functions ==========================================================================
        public void CreateEntitiesForTask(TaskItem taskItem) {
            // A null task is logged and leaves all current state as it was.
            if (taskItem == null) {
                Log.Error("Empty task sent to LoadTask");
                return;
            }
            targetTask = taskItem;

            LocationCamera camera = Service.Get<LocationCamera>();

            // The old task is removed and both counters are reset before the new count is taken.
            DeleteTaskAssets();
            entitiesToCreate = 0;
            createdEntityCount = 0;

            // The total is set before any creation request is made, so every callback compares
            // against the full count.
            GetEntitiesToCreateCount();

            // Create the destination (AKA the station)
            if (targetTask.HasDestination)
            {
                // The station and the characters are requested at the tile under the camera's aim
                // target.
                Service.Get<global::Princess.Game.World.Location>().CreateEntityFromMarketplace(targetTask.Destination, GameWorld.GetTilePosition(camera.AimTarget),
                                               delegate (Entity createdEntity)
                                               {
                                                   OnDestinationEntityCreated(createdEntity);
                                               });
            }

            // Create any required secondary Characters. Don't create the doer as it already exists
            foreach (string characterUid in targetTask.Characters)
            {
                // The target itself is not created again. This is the same test
                // GetEntitiesToCreateCount uses when counting.
                if (characterUid != targetEntity.UID)
                {
                    Service.Get<global::Princess.Game.World.Location>().CreateEntityFromMarketplace(characterUid, GameWorld.GetTilePosition(camera.AimTarget),
                                                   delegate (Entity createdEntity)
                                                   {
                                                       OnTaskCharacterCreated(createdEntity);
                                                   });
                }
            }

            // If no extra entities were created, just load the task manually
            if (entitiesToCreate == 0)
            {
                LoadTask();
            }
        }

        /// <summary>
        /// Must use exactly the same conditions as the requests in CreateEntitiesForTask. Otherwise
        /// LoadTask would fire early or never. A UID listed twice is counted twice and also created
        /// twice.
        /// </summary>
        private void GetEntitiesToCreateCount()
        {
            entitiesToCreate = 0;

            // Add 1 to count for station
            if (targetTask.HasDestination)
            {
                entitiesToCreate += 1;
            }

            // Add number of characters (don't count doer)
            foreach (string characterUid in targetTask.Characters)
            {
                if (characterUid != targetEntity.UID)
                {
                    entitiesToCreate += 1;
                }
            }
        }

        // Possible Outfit Functions ==========================================================================
        public void SetOutfit(OutfitItem outfitItem)
        {
            if (targetEntity == null)
            {
                Log.Error("SetOutfit called when no target entity is selected");
                return;
            }

            EntityCharacterModule characterModule = targetEntity.GetModule<EntityCharacterModule>();
            if (characterModule == null)
            {
                Log.Error("SetOutfit called when target entity is not a character");
                return;
            }

            // Change the equipped outfit on the player and the entity
            Service.Get<PlayerData>().ModifyScalar(outfitItem.Uid, 2, null, false);
            characterModule.ChangeOutfit(outfitItem.Uid);

            // Play the craft moment of the outfit as well (from our marketplace hack)
            IEnumerable<TaskItem> tasks = Service.Get<GameData>().GetItemsByType<TaskItem>();
            // Searches every task for one whose Uid equals the outfit's CraftMoment, and the first
            // match wins. With no match, only the outfit changes.
            TaskItem testTask = null;
            foreach (TaskItem taskItem in tasks)
            {
                if (taskItem.Uid == outfitItem.CraftMoment)
                {
                    testTask = taskItem;
                    break;
                }
            }
            if (testTask != null)
            {
                CreateEntitiesForTask(testTask);
            }
        }
    }
}
