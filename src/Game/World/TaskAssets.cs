/*
 * Manages the scene objects behind one running task: its character entities, an optional
 * destination entity, an optional prop prefab, and the task animations loaded onto the characters.
 * The constructor resolves the entities and picks the entity the prop will attach to.
 * PrepareAndLoadAssets forces those entities visible and waits on their visibility callbacks until
 * a counter reaches zero. LoadAssets then counts the expected completions and starts the prop and
 * animation loads, and each completion decrements that count until OnAllAssetsLoadedEvent fires.
 * Callers later drive visuals, delay-out animations, character reset and unloading; the GameEvents
 * timers held in fields are kept so those calls can stop them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Princess.Utils.Diagnostics;
using Princess.Game.Asset;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.UI;
using Princess.Utils;

namespace Princess.Game.World
{
    /// <summary>
    /// One instance serves one TaskItem. Entity lookup happens eagerly in the constructor, so a
    /// missing destination or character fails at construction rather than during loading.
    /// </summary>
    public class TaskAssets
    {
        /// <summary>
        /// Static, so it is shared by every instance; when true, TraceLog writes its messages
        /// through Log.Info.
        /// </summary>
        public static bool EnableDebugTracing = false;
        
        public delegate void AllAssetsLoadedEvent();
        /// <summary>
        /// Raised from OnTaskAssetLoaded when assetsToLoad is zero. Handlers are added with += in
        /// PrepareAndLoadAssets and are not removed anywhere in this class.
        /// </summary>
        public event AllAssetsLoadedEvent OnAllAssetsLoadedEvent;

        public delegate void AllDelayOutAnimationsCompletedEvent();
        /// <summary>
        /// Raised by OnDelayOutAnimationComplete once delayOutAnimationCount drops to zero or
        /// below. Handlers are added in StartDelayOutAnimations.
        /// </summary>
        public event AllDelayOutAnimationsCompletedEvent OnAllDelayOutAnimationsCompletedEvent;

        TaskItem taskItem;

        /// <summary>
        /// Returns the first character entity by indexing [0] directly. Callers therefore need the
        /// task to list at least one character, because an empty list throws rather than returning
        /// null.
        /// </summary>
        public Entity CharacterEntity
        {
            get
            {
                if (CharEntityList == null)
                {
                    return null;
                }
                return CharEntityList[0];
            }
        }
        /// <summary>
        /// Filled once by BuildEntityList in the same order as taskItem.Characters. Index i is used
        /// throughout for outfit i, animation i, actor i and attach point i.
        /// </summary>
        public List<Entity> CharEntityList { get; private set; }

        /// <summary>
        /// Set to true only in OnTaskAssetLoaded, when the outstanding load count is zero.
        /// </summary>
        public bool AreAssetsLoaded { get; private set; }
        /// <summary>
        /// Once true, StartDelayOutAnimations skips the per-character end animations and only
        /// replays state 100.
        /// </summary>
        public bool HasDelayOutStarted { get; private set; }
        /// <summary>
        /// GameTime captured the first time StartDelayOutAnimations runs.
        /// </summary>
        public float DelayOutStartTime { get; private set; }

        /// <summary>
        /// Root of the instantiated prop prefab; null until OnPropLoaded runs and again after
        /// UnloadAssets destroys it.
        /// </summary>
        GameObject taskProp;
        /// <summary>
        /// The "Xform/AnimationRoot/Model" child of the prop. GetPropAnimator reads its Animator,
        /// so when this child is missing, prop animations are skipped.
        /// </summary>
        GameObject taskPropModel;
        /// <summary>
        /// Chosen by AssignPropParent: the destination entity if the task has one, otherwise the
        /// first character.
        /// </summary>
        Entity propParentEntity;
        public Entity DestinationEntity;
        /// <summary>
        /// Number of entities that ForceEntityVisible subscribed to and that have not yet reported
        /// becoming visible.
        /// </summary>
        int entitiesNotVisible;

        /// <summary>
        /// Outstanding load completions. It is set by LoadAssets and decremented by
        /// OnTaskAssetLoaded.
        /// </summary>
        int assetsToLoad;
        /// <summary>
        /// Pending delay-out completions. It is set to the character count in
        /// StartDelayOutAnimations and decremented by OnDelayOutAnimationComplete.
        /// </summary>
        int delayOutAnimationCount;

        /// <summary>
        /// Read only by ResetCharacterState, and only for tasks that have a destination.
        /// </summary>
        public bool ShowTeleportEffectsOnCharacterReset;   // The teleposrt effect can be very long, so good time to disable it is when it will confuse users.
        /// <summary>
        /// Timer started in UpdateInteriorVisuals that hides a character after its depart effect;
        /// PlayInteriorCompletionEffects stops it.
        /// </summary>
        TimedEvent hideCharacterEvent;

        /// <summary>
        /// Retry timer from UpdateTaskVisuals that polls until the destination becomes visible. It
        /// is stopped once visuals are applied, or by TurnOffVisualsUpdateEventLoop.
        /// </summary>
        TimedEvent updateVisualsEvent;

        // If we are setting up the visiblity callbacks, we don't want to load assets
        // (scenario is the animation host will already be visible at the point of
        // assigning the callback).
        bool isAssigningVisibilityCallbacks;

        // if our tasks animation has a prop defined in the xml, prop and xform information
        // are overriden by the json
        public MomentInfo MomentInfo;
        
        /// <summary>
        /// False until UpdateInteriorVisuals has run once. After that, later interior updates skip
        /// the bounce and depart effects and hide characters immediately.
        /// </summary>
        bool hasShownEntranceEffects;

        /// <summary>
        /// Throws ArgumentNullException for a null task. BuildEntityList can also throw
        /// TaskAssetNotFoundException, so a half-built instance is never returned.
        /// </summary>
        public TaskAssets(TaskItem taskItem)
        {
            if (taskItem == null)
            {
                throw new ArgumentNullException("taskItem", "TaskAssets cannot accept null value for taskItem");
            }

            AreAssetsLoaded = false;
            HasDelayOutStarted = false;
            this.entitiesNotVisible = 0;
            this.assetsToLoad = 0;
            this.delayOutAnimationCount = 0;

            this.taskItem = taskItem;

            // The list must exist before BuildEntityList appends to it.
            CharEntityList = new List<Entity>();

            BuildEntityList();
        }

        /// <summary>
        /// For each character i, applies outfit i when the task item has that many outfits, marks
        /// the character as Tasking and hands it the instance. Example: with two characters and one
        /// outfit, character 0 changes outfit and character 1 keeps its current look, but both
        /// still switch to Tasking.
        /// </summary>
        public void AssignCharactersToTask(TaskItem.Instance taskInstance)
        {
            for (int i = 0; i < CharEntityList.Count; i++)
            {
                Entity charEntity = CharEntityList[i];

                EntityCharacterModule characterModule = charEntity.GetModule<EntityCharacterModule>();
                if (characterModule != null)
                {
                    // If we don't have enough outfits, we leave current modifications on.
                    if (taskInstance.Item.Outfits.Count > i)
                    {
                        characterModule.ChangeOutfit(taskInstance.Item.Outfits[i]);
                    }
                    characterModule.SetActionState(CharacterActionState.Tasking);
                }

                // Characters without a task module still get the outfit and state change; only the
                // instance assignment is skipped.
                EntityTaskModule taskModule = charEntity.GetModule<EntityTaskModule>();
                if (taskModule != null)
                {
                    taskModule.ActiveTaskInstance = taskInstance;
                }
            }
        }

        /// <summary>
        /// Entry point for loading. It subscribes the caller's handler, then either loads at once
        /// or defers loading to OnEntityVisibilityChanged when some entity still has to appear.
        /// </summary>
        public void PrepareAndLoadAssets(AllAssetsLoadedEvent OnAllAssetsLoaded)
        {
            TraceLog("Forcing task entities visible for " + taskItem.Uid);

            OnAllAssetsLoadedEvent += OnAllAssetsLoaded;

            // Making an entity visible can raise its visibility callback during the loop below.
            // This flag stops that callback from starting LoadAssets while not all entities have
            // been counted yet. Example: one hidden entity raises the count to 1, its callback
            // drops it to 0 but is blocked, and the zero check after the loop then loads once.
            isAssigningVisibilityCallbacks = true;

            // The destination is handled before the characters, so it is counted first.
            if (taskItem.HasDestination)
            {
                ForceEntityVisible(DestinationEntity);
            }

            // Wait for all characters to become visible before loading exterior asset
            // because they all use the same prop.
            foreach (Entity charEntity in CharEntityList)
            {
                ForceEntityVisible(charEntity);
            }

            // If all entities were already visible, we can load assets immediately
            if (entitiesNotVisible == 0)
            {
                TraceLog("All entities visible.  Proceeding with asset load for " + taskItem.Uid);
                LoadAssets();
            }
            else
            {
                TraceLog("Not all entities visible.  Deferred asset load will occur after vsibility load for " + entitiesNotVisible + " entities in for " + taskItem.Uid);
            }

            // Cleared so that callbacks arriving later, after this method returns, can trigger
            // LoadAssets themselves.
            isAssigningVisibilityCallbacks = false;
        }

        /// <summary>
        /// Turns culling off so the entity stays visible while the task needs it. It subscribes
        /// before setting Visible so that a change event raised by that assignment is not missed;
        /// entities that are already visible and loaded add nothing to the count.
        /// </summary>
        void ForceEntityVisible(Entity entity)
        {
            TraceLog("ForceEntityVisible for " + entity.AssetName + " in task " + taskItem.Uid);

            entity.VisibilityCulling = false;
            if (!entity.Visible || !entity.SceneObject.IsLoaded)
            {
                entitiesNotVisible++;
                entity.OnVisibilityChanged += OnEntityVisibilityChanged;
                entity.Visible = true;

                TraceLog("Entity " + entity.AssetName + " not visible or loaded for task " + taskItem.Uid + ". Entities not visible: " + entitiesNotVisible);
            }
        }

        /// <summary>
        /// Only transitions to visible count. A false notification leaves the counter unchanged.
        /// </summary>
        void OnEntityVisibilityChanged(bool visible)
        {
            if ( visible )
            {
                entitiesNotVisible--;

                TraceLog("Entity became visible for " + taskItem.Uid + ". Entities still not visible: " + entitiesNotVisible);

                // Only proceed when all required entities became visible
                if (entitiesNotVisible == 0 && !isAssigningVisibilityCallbacks)
                {
                    TraceLog("All entities visible.  Proceeding with asset load for " + taskItem.Uid);

                    // Unsubscribing before loading keeps later visibility toggles from
                    // decrementing the counter again and starting a second load.
                    RemoveEntityVisibilityCallbacks();
                    LoadAssets();
                }
            }
        }

        /// <summary>
        /// Mirrors the subscriptions made in PrepareAndLoadAssets: the destination when the task
        /// has one, plus every character.
        /// </summary>
        void RemoveEntityVisibilityCallbacks()
        {
            if ( taskItem.HasDestination )
            {
                DestinationEntity.OnVisibilityChanged -= OnEntityVisibilityChanged;
            }

            foreach (Entity charEntity in CharEntityList)
            {
                charEntity.OnVisibilityChanged -= OnEntityVisibilityChanged;
            }
        }

        /// <summary>
        /// Sets assetsToLoad from GetAssetsToLoadCount, then starts the prop load and, for tasks
        /// without a moment prop prefab, the character animation loads. Each of these reports back
        /// through OnTaskAssetLoaded.
        /// </summary>
        void LoadAssets()
        {
            // Count the animations/props to load
            assetsToLoad = GetAssetsToLoadCount(taskItem);

            TraceLog("Count of assets to load for " + taskItem.Uid + " is " + assetsToLoad);

            // If we have no assets to load, we can proceed immediately!
            if (assetsToLoad == 0)
            {
                // With nothing to wait for, this single call leaves the counter at zero and raises
                // the loaded event straight away.
                OnTaskAssetLoaded();
                return;
            }

            // Load result interactions for Parent entity
            LoadPropAssets();

            // With a moment prop prefab, character animations come from the prop's MomentInfo, so
            // OnPropLoaded starts them after the prop exists; they are not started here.
            if(!taskItem.HasPropPrefab)
            {
                LoadCharacterTaskAnimations(OnTaskAssetLoaded);
            }
        }

        /// <summary>
        /// The destination is looked up with GetFirstUnlockedEntity and characters with
        /// GetFirstEntity. Any missing entity throws TaskAssetNotFoundException, and the prop
        /// parent is chosen only after both are resolved.
        /// </summary>
        void BuildEntityList()
        {
            // Get destination entity and append it to the ENTITY list
            if (taskItem.HasDestination)
            {
                DestinationEntity = Service.Get<Location>().GetFirstUnlockedEntity(taskItem.Destination);
                if (DestinationEntity == null)
                {
                    throw new TaskAssetNotFoundException(taskItem.Uid, "DestinationEntity", taskItem.Destination);
                }
            }

            // Get CHARACTER entities
            foreach (string characterUid in taskItem.Characters)
            {
                Entity entity = Service.Get<Location>().GetFirstEntity(characterUid);
                if (entity == null)
                {
                    throw new TaskAssetNotFoundException(taskItem.Uid, "CharacterEntity", characterUid);
                }

                CharEntityList.Add(entity);
                EntityCharacterModule entityCharacter = entity.GetModule<EntityCharacterModule>();
                // Characters are marked Busy as soon as the task assets are built. The module is
                // used without a null check, so each character entity needs an
                // EntityCharacterModule.
                entityCharacter.SetActionState(CharacterActionState.Busy);
            }

            AssignPropParent();
        }
        
        /// <summary>
        /// Only tasks with some prop prefab need a parent. When there is neither a destination nor
        /// a first character, it throws and names both lookups in the message.
        /// </summary>
        void AssignPropParent()
        {
            // ASSIGN THE PROP'S PARENT
            if ( taskItem.HasTaskAnimationPropPrefab || taskItem.HasPropPrefab )
            {
                if ( taskItem.HasDestination )
                {
                    propParentEntity = DestinationEntity;
                }
                else if (CharEntityList != null && CharEntityList.Count >= 1 && CharEntityList[0] != null)
                {
                    propParentEntity = CharEntityList[0];
                }
                else
                {
                    // Example: a task with no character UIDs reports "<destination>/No character
                    // UIDs".
                    string characterID = ( taskItem.Characters.Count >= 1 ) ? taskItem.Characters[0] : "No character UIDs";
                    throw new TaskAssetNotFoundException(taskItem.Uid, "Destination Entity & Character 0 Entity", taskItem.Destination + "/" + characterID);
                }
            }
        }

        /// <summary>
        /// Builds the prefab path under "Art/Prefab/Moments/". A moment prop prefab takes priority
        /// over the task animation's prop, and the method returns without reporting a completion
        /// when neither applies.
        /// </summary>
        void LoadPropAssets()
        {
            TraceLog("Loading prop prefab for task " + taskItem.Uid);

            string taskPrefabPath = null;
            if(taskItem.HasPropPrefab)
            {
                taskPrefabPath = "Art/Prefab/Moments/" + taskItem.PropPrefab;
            }
            else
            {
                TaskAnimationItem tai = taskItem.TaskAnimationItem;
                if (tai == null || !taskItem.HasTaskAnimationPropPrefab)
                {
                    TraceLog("No prop to load for task " + taskItem.Uid);
                    return;
                }
                taskPrefabPath = "Art/Prefab/Moments/" + tai.PropPrefab;
            }

            // A prop that is already instantiated is not loaded again; it is simply counted as one
            // completed asset.
            if ( taskProp != null )
            {
                OnTaskAssetLoaded();
                return;
            }

            // This is only logged; the load still goes ahead and the prop attaches to whatever
            // parent the entity currently has.
            if ( !propParentEntity.Visible )
            {
                Log.Error("Assigning prop to entity '" + propParentEntity.UID + "' that is NOT visible in task " + taskItem.Uid + ".  This will result in attachment to DUMMY and prop not being visible.");
            }

            // Load it...
            Service.Get<AssetManager>().LoadAsset<GameObject>(taskPrefabPath, (AssetEntry entry, GameObject prefab) => { OnPropLoaded(taskPrefabPath, prefab); });
        }

        /// <summary>
        /// Callback from AssetManager. It instantiates the prop, hides it, parents it to the prop
        /// parent's root, and for moment props reads MomentInfo and starts the per-character moment
        /// animations.
        /// </summary>
        void OnPropLoaded(string taskPrefabPath, GameObject prefab)
        {
            TraceLog("OnPropLoaded: '" + taskPrefabPath + "' for task " + taskItem.Uid + " loaded as: " + prefab);

            // A missing prefab still reports a completion so that assetsToLoad can reach zero and
            // the loaded event fires.
            if (prefab == null)
            {
                Log.Error("Null prefab '{0}' for task '{1}'.  Prefab is not in bundle.", taskPrefabPath, taskItem.Uid);
                OnTaskAssetLoaded();
                return;
            }

            taskProp = (GameObject)GameObject.Instantiate(prefab);
            taskPropModel = null;
            taskProp.name = prefab.name;
            // When this path is absent, taskPropModel stays null and GetPropAnimator returns null.
            Transform propModelTransform = taskProp.transform.FindChild("Xform/AnimationRoot/Model");
            if (propModelTransform != null)
            {
                taskPropModel = propModelTransform.gameObject;
            }

            // This call first parents the prop to propParentEntity.Xform and deactivates it. The
            // SetParent below then moves it under the entity's Root until a later
            // UpdatePropPosition(true) parents it back to Xform.
            UpdatePropPosition(false); //We want it off so its out of the way while the animation starts to play, we don't want a "pop" visual.
            
            // Setup the moment's parent transform
            Transform parent = propParentEntity.UnityObject.Root;
            if (parent == null)
            {
                Log.Error("Unable to find entity to parent moment prefab: {0}", taskPrefabPath);
            }
            else
            {
                taskProp.transform.SetParent(propParentEntity.UnityObject.Root);
            }
            
            // MomentInfo is read from the instantiated prop; LoadMomentAnimations logs an error
            // and starts nothing when the component is absent.
            if (taskItem.HasPropPrefab)
            {
                // get moment info JSON data
                MomentInfo = taskProp.GetComponent<MomentInfo>();
                Log.Info("Setting MomentInfo data for task '{0}'.", taskItem.Uid);

                // Each character with an animation module reports one more OnTaskAssetLoaded call
                // when its moment animations finish.
                LoadMomentAnimations(OnTaskAssetLoaded);
            }
            
            // Counts the prop itself as one completed asset.
            OnTaskAssetLoaded();
        }
        
        /// <summary>
        /// Counts one asset for a task animation prop prefab, plus one for each character index
        /// that has both a found entity with an animation module and a matching CharacterAnimations
        /// entry. Example: a prop, three characters and two character animations, all with modules,
        /// gives 1 + 2 = 3. A task without a TaskAnimationItem counts 0.
        /// </summary>
        static int GetAssetsToLoadCount(TaskItem taskItem)
        {
            int assetsToLoad = 0;

            // FIRST CHECK THE TASK ANIMATION !!
            TaskAnimationItem taskAnimationItem = taskItem.TaskAnimationItem;
            if (taskAnimationItem == null)
            {
                return 0;
            }

            // CHARACTER ANIMATIONS
            if (taskItem.HasTaskAnimationPropPrefab)
            {
                ++assetsToLoad;
            }

            for (int i = 0; i < taskItem.Characters.Count; i++)
            {
                // Static, so it resolves entities through Location again instead of reading
                // CharEntityList.
                Entity charEntity = Service.Get<Location>().GetFirstEntity(taskItem.Characters[i]);

                if (charEntity != null)
                {
                    if (i < taskAnimationItem.CharacterAnimations.Count)
                    {
                        EntityCharacterAnimationModule animationModule = charEntity.GetModule<EntityCharacterAnimationModule>();
                        if (animationModule != null)
                        {
                            ++assetsToLoad;     // in charAnimations, we cannot have any empty slots to dont keep track of how many.
                        }
                    }
                }
            }

            return assetsToLoad;
        }

        /// <summary>
        /// Requires exactly one character animation per character entity. On a mismatch it logs an
        /// error and returns without starting any load.
        /// </summary>
        void LoadCharacterTaskAnimations(Action OnTaskAssetLoaded)
        {
            TraceLog("LoadCharacterTaskAnimations for task " + taskItem.Uid);

            TaskAnimationItem taskAnimationItem = taskItem.TaskAnimationItem;
            if (taskAnimationItem == null)
            {
                TraceLog("No animations for task " + taskItem.Uid);
                return;
            }

            if (taskAnimationItem.CharacterAnimations.Count != CharEntityList.Count)
            {
                Log.Error("Task item animation count of " + taskAnimationItem.CharacterAnimations.Count + " does not equal character entity count of " + CharEntityList.Count);
                return;
            }

            // CHARACTER ANIMATIONS
            LoadCharacterTaskAnimations(taskAnimationItem, OnTaskAssetLoaded);
        }

        /// <summary>
        /// Pairs MomentInfo.TaskActors[i] with character i. A null MomentInfo or an actor count
        /// that differs from the character count logs an error and starts nothing.
        /// </summary>
        void LoadMomentAnimations(Action OnTaskAssetLoaded)
        {
            if (this.MomentInfo == null)
            {
                string taskPropName = (taskProp == null ) ? "null task prop" : taskProp.name;
                Log.Error(string.Format("Could not load character task animations from MomentInfo because momentInfo is null.  Task: {0} - Prop name: {1} ", taskItem.Uid, taskPropName));
                return;
            }

            if(CharEntityList.Count != this.MomentInfo.TaskActors.Count)
            {
                string charUID = CharEntityList[0].UID;
                Log.Error("Could not load character task animations from MomentInfo. The number of actors in the moment info do not match the number of character entities. UID = '{0}'.", charUID);
                return;
            }

            for (int i = 0; i < CharEntityList.Count; ++i)
            {
                EntityCharacterAnimationModule animationModule = CharEntityList[i].GetModule<EntityCharacterAnimationModule>();
                if (animationModule != null)
                {
                    TraceLog("Loading animations for character " + CharEntityList[i].UID + " in task " + taskItem.Uid + " using MomentInfo.");
                    // Each finished moment load reports one completion through OnTaskAssetLoaded.
                    animationModule.LoadMomentAnimations(this.MomentInfo.TaskActors[i], (EntityCharacterAnimationModule module) => { OnTaskAssetLoaded(); });
                }
                else
                {
                    TraceLog("LoadMomentAnimations: No animator found for '" + CharEntityList[i].UID + "' in task " + taskItem.Uid + " using MomentInfo.");
                }
            }
        }


        /// <summary>
        /// For each character that has an animation entry and an animation module, loads either the
        /// mobile or the regular task animation set. Each one reports a completion, and the outro
        /// outfit data for the same entry is loaded alongside.
        /// </summary>
        void LoadCharacterTaskAnimations(TaskAnimationItem taskAnimationItem, Action OnTaskAssetLoaded)
        {
            for (int i = 0; i < CharEntityList.Count; i++)
            {
                if (i < taskAnimationItem.CharacterAnimations.Count)
                {
                    EntityCharacterAnimationModule animationModule = CharEntityList[i].GetModule<EntityCharacterAnimationModule>();
                    if (animationModule != null)
                    {
                        TraceLog("Loading animations for character " + CharEntityList[i].UID + " in task " + taskItem.Uid);
                        if (taskItem.Mobile)
                        {
                            animationModule.LoadMobileTaskAnimations(taskAnimationItem.CharacterAnimations[i], (EntityCharacterAnimationModule module) => { OnTaskAssetLoaded(); });
                        }
                        else
                        {
                            animationModule.LoadTaskAnimations(taskAnimationItem.CharacterAnimations[i], (EntityCharacterAnimationModule module) => { OnTaskAssetLoaded(); });
                        }
                        animationModule.LoadAnimationOutroOutfit(taskAnimationItem.CharacterAnimations[i], false);
                    }
                    else
                    {
                        TraceLog("LoadCharacterTaskAnimations: No animator found for '" + CharEntityList[i].UID + "' in task " + taskItem.Uid);
                    }
                }
            }
        }

        /// <summary>
        /// The counter never goes below zero. Each call that leaves it at zero marks the assets as
        /// loaded and raises the event, including a call made when the count was already zero.
        /// </summary>
        void OnTaskAssetLoaded()
        {
            if (assetsToLoad > 0)
            {
                --assetsToLoad;
            }

            TraceLog("OnAssetLoaded " + taskItem.Uid + " decrement result: " + assetsToLoad);

            if (assetsToLoad == 0)
            {
                TraceLog("OnAssetLoaded completed!");

                AreAssetsLoaded = true;

                if (OnAllAssetsLoadedEvent != null)
                {
                    OnAllAssetsLoadedEvent();
                }
            }
        }

        /// <summary>
        /// Undoes what tasking changed on each character: culling, visibility, active root, action
        /// state, task module and position. It then sets the idle animation and, if one is pending,
        /// switches to the level-up celebration.
        /// </summary>
        public void ResetCharacterState()
        {
            for (int i = 0; i < CharEntityList.Count; i++)
            {
                Entity charEntity = CharEntityList[i];

                charEntity.VisibilityCulling = true;
                
                // Some animations screw with the visiblity of the root object, reset.
                charEntity.Visible = true;
                // ToggleTaskVisuals can deactivate the root object, so it is reactivated here
                // along with Visible.
                charEntity.SceneObject.RootObject.SetActive(true);

                EntityCharacterModule characterModule = charEntity.GetModule<EntityCharacterModule>();
                // No null check here, so each character needs an EntityCharacterModule.
                characterModule.SetActionState(CharacterActionState.Idle);

                EntityTaskModule taskModule = charEntity.GetModule<EntityTaskModule>();
                if (taskModule != null)
                {
                    taskModule.StopTask(taskItem);
                }

                // Reposition once done with task, as without a task running we'll be in an odd spot on the fake map.
                if (taskItem.HasDestination)
                {
                    // Example: an attach point at (10,0,5) and a FootprintCenter of (1,0,1) place
                    // the entity's origin at (9,0,4).
                    Vector3 attachLocal = GetCharacterAttachPoint(i);
                    attachLocal -= charEntity.FootprintCenter;      // Need to adjust as the game object's origin is not the root of the model.
                    charEntity.Position = attachLocal;

                    TraceLog("Setting character '" + charEntity.AssetName + "' back to start position " + charEntity.Position);

                    if (ShowTeleportEffectsOnCharacterReset)
                    {
                        EntityTeleportEffectModule teleportEffecter = charEntity.GetModule<EntityTeleportEffectModule>();
                        if (teleportEffecter != null)
                        {
                            teleportEffecter.CreateTeleportArriveEffect();
                        }
                    }
                }

                // State 0 with the "idle" clip puts the character into its idle animation.
                charEntity.SetAnimationState(0, "idle");

                // show task celebration if we just leveled up
                if (characterModule.ShouldPlayCelebrationAnimation)
                {
                    characterModule.SetActionState(CharacterActionState.CelebratingLevelUp);
                    characterModule.ShouldPlayCelebrationAnimation = false;
                }
            }
        }

        /// <summary>
        /// Stops the visuals retry timer first. When there is no prop, nothing else is done;
        /// otherwise it detaches and destroys the prop and unloads its prefab by the same path that
        /// LoadPropAssets used.
        /// </summary>
        public void UnloadAssets()
        {
            TurnOffVisualsUpdateEventLoop();

            if (taskProp == null)
            {
                return;
            }

            // Close our parent connection
            taskProp.transform.SetParent(null);

            // Destroy itself
            UnityUtils.DestroyGameObject(taskProp);

            // The path choice mirrors LoadPropAssets: the moment prop prefab takes priority over
            // the task animation's prop.
            if(taskItem.HasPropPrefab)
            {
                Service.Get<AssetManager>().UnloadAsset("Art/Prefab/Moments/" + taskItem.PropPrefab);
            }
            else
            {
                TaskAnimationItem taskAnimItem = taskItem.TaskAnimationItem;
                if (taskAnimItem != null)
                {
                    Service.Get<AssetManager>().UnloadAsset("Art/Prefab/Moments/" + taskAnimItem.PropPrefab);
                }
            }
        }

        /// <summary>
        /// Adds a fixed prefix so trace lines can be filtered apart from other info logs.
        /// </summary>
        private static void TraceLog(string message)
        {
            if (EnableDebugTracing)
            {
                Log.Info("TASK ASSET DEBUG TRACE: " + message);
            }
        }

        /// <summary>
        /// Returns null when the prop is not loaded or lacks its Model child; PlayPropAnimation
        /// relies on that to skip prop animation.
        /// </summary>
        public Animator GetPropAnimator()
        {
            return taskPropModel == null ? null : taskPropModel.GetComponent<Animator>();
        }

        /// <summary>
        /// Parents the prop to the prop parent's Xform, moves it to that transform's world position
        /// and sets its active state. Calls made before the prop loads or after it is unloaded
        /// return early.
        /// </summary>
        public void UpdatePropPosition(bool isPropActive = true)
        {
            if (taskProp == null)
            {
                return;   // to support when game app recovers from pause
            }

            if(propParentEntity == null)
            {
                Log.Error("Prop parent has null value: " + taskItem.Uid);
                return;
            }

            taskProp.transform.SetParent(propParentEntity.Xform);

            Vector3 pos = propParentEntity.Xform.position;
            taskProp.transform.position = pos;
            taskProp.SetActive(isPropActive);
        }

        /// <summary>
        /// Applies the same state, forced clip and sync instance to every character first, then to
        /// the prop animator when one exists.
        /// </summary>
        public void SetAllAssetAnimations(int state, string forcePlayNowClipName = null, TaskItem.Instance taskToSyncAgainst = null)
        {
            // Animate all assets in step into next state
            foreach (Entity charEntity in CharEntityList)
            {
                charEntity.SetAnimationState(state, forcePlayNowClipName, taskToSyncAgainst);
            }

            PlayPropAnimation(state, forcePlayNowClipName, taskToSyncAgainst);
        }
        
        /// <summary>
        /// First call: counts every character, ends the task animation on eligible ones and
        /// finishes the others at once. Example: with three non-mobile characters and two instance
        /// animations, the count is 3, characters 0 and 1 end their animations, and character 2 is
        /// ignored and completed by the loop at the end. The event fires after the two callbacks
        /// arrive.
        /// </summary>
        public void StartDelayOutAnimations(TaskItem.Instance taskInstance, AllDelayOutAnimationsCompletedEvent OnAllDelayOutAnimationsCompletedEvent)
        {
            // The handler is subscribed even when the early-return branch below is taken.
            this.OnAllDelayOutAnimationsCompletedEvent += OnAllDelayOutAnimationsCompletedEvent;
            
            if (HasDelayOutStarted)
            {
                // We already played our delay out animation, no need to do it again.  Start a fixed one instead.
                SetAllAssetAnimations(100, string.Empty, taskInstance);                
                return;
            }

            HasDelayOutStarted = true;
            // Recorded once, because later calls take the early-return branch.
            DelayOutStartTime = Service.Get<GameEvents>().GameTime;

            delayOutAnimationCount = 0;
            int ignoredCharacters = 0;
            for (int i = 0; i < CharEntityList.Count; i++)
            {
                Entity charEntity = CharEntityList[i];

                delayOutAnimationCount++;           // each characters animation
                
                EntityCharacterAnimationModule animationModule = charEntity.GetModule<EntityCharacterAnimationModule>();
                // Eligible means it has an animation module, its index has an instance animation,
                // and the task is not mobile. Any other character falls to the else branch and
                // counts as ignored.
                if ( animationModule != null && i >= 0 && i < taskInstance.CharacterAnimations.Count && !taskItem.Mobile )
                {
                    if (taskInstance.CharacterAnimations.Count > i)
                    {
                        animationModule.EndTaskAnimation(taskInstance.CharacterAnimations[i], OnDelayOutAnimationComplete);
                    }
                }
                else
                { 
                    ignoredCharacters++;

                    // Make sure it does not look like we are still in our task animation
                    if(taskItem.Mobile && animationModule != null)
                    {
                        // For mobile, we didn't apply an animation, we just overwrote your animation, restore it.
                        animationModule.RestoreMobileAnimations();
                    }
                    // Ignored characters go straight to IdleDelay, and the module is used without
                    // a null check.
                    EntityCharacterModule characterModule = charEntity.GetModule<EntityCharacterModule>();
                    characterModule.SetActionState(CharacterActionState.IdleDelay);
                }
            }
           
            PlayPropAnimation(100, string.Empty, taskInstance);

            // Guard against odd race/confusion case where no animation events were fired.
            for (int i=0; i < ignoredCharacters; ++i)
            {
                OnDelayOutAnimationComplete(null);
            }
        }

        /// <summary>
        /// The handler is added to each character's pathing module, so it is called once per
        /// character that arrives. Characters move at twice their move speed toward their attach
        /// points, shifted by the footprint center.
        /// </summary>
        public void StartCharactersMoveToPlace(EntityPathingModule.DestinationReachedHandler OnFinalDestinationReached)
        {
            for (int i = 0; i < CharEntityList.Count; i++)
            {
                Entity charEntity = CharEntityList[i];
                EntityPathingModule pathModule = charEntity.GetModule<EntityPathingModule>();
                EntityCharacterModule characterModule = charEntity.GetModule<EntityCharacterModule>();

                Vector3 attachLocal = GetCharacterAttachPoint(i);
                attachLocal -= charEntity.FootprintCenter;      // Need to adjust as the game object's origin is not the root of the model.

                pathModule.OnDestinationReached += OnFinalDestinationReached;
                pathModule.MoveToPosition(attachLocal, characterModule.MoveSpeed * 2.0f, 2.0f);
            }
        }

        /// <summary>
        /// Falls back in order: the prop's "Char_Attach_" child, where index 0 gives
        /// "Char_Attach_001"; then the destination's "CharacterAttach" child; then a non-zero
        /// CharacterAttach transform; and finally the destination's FootprintCenter plus Position.
        /// Without a destination it logs and returns Vector3.zero.
        /// </summary>
        public Vector3 GetCharacterAttachPoint(int characterIndex)
        {
            if (DestinationEntity == null)
            {
                Log.Error("GetAttachPoint: Null destination");
                return Vector3.zero;
            }
            GameObject charAttachTransform = null;
            if (taskProp != null)
            {
                charAttachTransform = UnityUtils.FindGameObject(taskProp, string.Format("Char_Attach_{0,3:D3}", characterIndex + 1));
            }
            else
            {
                // Without a prop, every character index resolves to the same "CharacterAttach"
                // child.
                charAttachTransform = UnityUtils.FindGameObject(DestinationEntity.Xform.gameObject, "CharacterAttach");
            }

            if (charAttachTransform != null)
            {
                return charAttachTransform.transform.position;
            }

            // A position of exactly zero is treated as unset, and the method falls through to the
            // footprint center.
            if (DestinationEntity.CharacterAttach != null && DestinationEntity.CharacterAttach.position != Vector3.zero)
            {
                return DestinationEntity.CharacterAttach.position;
            }

            return DestinationEntity.FootprintCenter + DestinationEntity.Position;
        }

        /// <summary>
        /// Bounces the destination, marking it busy only while it lists more than one active task.
        /// Each character is then shown with a teleport arrive effect, and any pending hide timer
        /// is cancelled.
        /// </summary>
        public void PlayInteriorCompletionEffects()
        {
            if (taskItem.HasDestination)
            {
                DestinationEntity.SetTaskBusy(DestinationEntity.ActiveTasks.Count > 1);
                DestinationEntity.PlayBounce();
            }

            foreach (Entity charEntity in CharEntityList)
            {
                // Make it visible to run entrance teleport effect
                charEntity.VisibilityCulling = true;
                charEntity.Visible = true;

                // Play teleport arrive effect!
                EntityTeleportEffectModule teleportEffecter = charEntity.GetModule<EntityTeleportEffectModule>();
                if (teleportEffecter != null)
                {
                    teleportEffecter.CreateTeleportArriveEffect();
                }

                // Stops the timer from UpdateInteriorVisuals so a character that was just made
                // visible is not hidden by it afterwards.
                if (hideCharacterEvent != null)
                {
                    Service.Get<GameEvents>().StopTimedEvent(hideCharacterEvent);
                    hideCharacterEvent = null;
                }
            }
        }

        /// <summary>
        /// Chooses the mobile, exterior or interior visuals for a synced instance. While an
        /// exterior destination is not yet visible, it re-runs itself every 0.1 seconds with the
        /// same instance.
        /// </summary>
        public void UpdateTaskVisuals(TaskItem.Instance taskInstance)
        {
            // Never for offline players, as no visuals should be visible
            if (taskInstance.IsInSyncedAnimationState)
            {
                if (taskItem.Mobile)
                {
                    UpdateMobileVisuals();
                }
                else if (taskInstance.IsExteriorTask)
                {
                    UpdateExteriorVisuals(taskInstance);

                    // If our visiblity hasn't updated yet...
                    if (taskItem.HasDestination && !DestinationEntity.Visible)
                    {
                        // Cancel any pending attempt before starting another...
                        if (updateVisualsEvent != null)
                        {
                            Service.Get<GameEvents>().StopTimedEvent(updateVisualsEvent);
                            updateVisualsEvent = null;
                        }

                        // Start up another attempt to pick up our visibility changes so we can play our bounce/pop we missed
                        // cause our entity wasn't visible.
                        updateVisualsEvent = Service.Get<GameEvents>().StartTimedEvent(0.1f, () => { UpdateTaskVisuals(taskInstance); });
                        // Returning here skips the cancel below, so the retry that was just
                        // scheduled stays pending.
                        return;
                    }
                }
                else
                {
                    UpdateInteriorVisuals(taskInstance);
                }

                // The visuals were applied, so any outstanding retry is no longer needed.
                if (updateVisualsEvent != null)
                {
                    Service.Get<GameEvents>().StopTimedEvent(updateVisualsEvent);
                    updateVisualsEvent = null;
                }
            }
        }

        // Needed when we proceed to some other operation like loading assets.
        public void TurnOffVisualsUpdateEventLoop()
        {
            // Stopping the timer and clearing the field keeps a later UpdateTaskVisuals from
            // trying to stop it twice.
            if (updateVisualsEvent != null)
            {
                Service.Get<GameEvents>().StopTimedEvent(updateVisualsEvent);
                updateVisualsEvent = null;
            }
        }

        /// <summary>
        /// The module argument is not used, which is why the guard loop can pass null. Because the
        /// test is &lt;= 0, any call after the count has reached zero raises the event again.
        /// </summary>
        private void OnDelayOutAnimationComplete(EntityCharacterAnimationModule module)
        {
            if ((--delayOutAnimationCount) <= 0)
            {
                if (OnAllDelayOutAnimationsCompletedEvent != null)
                {
                    OnAllDelayOutAnimationsCompletedEvent();
                }
            }
        }

        /// <summary>
        /// Does nothing when the prop has no animator. Otherwise it hands the state, clip and sync
        /// instance to Utilities.SetAnimationState.
        /// </summary>
        void PlayPropAnimation(int state, string forcePlayNowClipName = null, TaskItem.Instance taskToSyncAgainst = null)
        {
            Animator anim = GetPropAnimator();
            if (anim == null)
            {
                return;
            }

            Utilities.SetAnimationState(anim, state, forcePlayNowClipName, taskToSyncAgainst, 1f);
        }

        /// <summary>
        /// Mobile tasks only switch each character's action state; no prop or position changes
        /// happen here.
        /// </summary>
        void UpdateMobileVisuals()
        {
            foreach (Entity charEntity in CharEntityList)
            {
                EntityCharacterModule characterModule = charEntity.GetModule<EntityCharacterModule>();
                if (characterModule != null)
                {
                    characterModule.SetActionState(CharacterActionState.TaskingMobile);
                }
            }
        }

        /// <summary>
        /// Shows the prop at its parent's Xform and animates everything into state 100. Characters
        /// follow the destination's visibility and are centered on it. Example: a footprint of
        /// (2,0,2) gives an offset of (1,0,1), so a destination at (10,0,10) puts the character at
        /// (9,0,9).
        /// </summary>
        void UpdateExteriorVisuals(TaskItem.Instance taskInstance)
        {
            if (taskProp != null)
            {
                UpdatePropPosition(true);
            }

            for (int i = 0; i < CharEntityList.Count; i++)
            {
                Entity charEntity = CharEntityList[i];

                if (taskItem.HasDestination)
                {
                    charEntity.VisibilityCulling = false;
                    charEntity.Visible = DestinationEntity.Visible;

                    Vector3 centerCorrection = charEntity.FootprintV3 * 0.5f;
                    charEntity.Position = DestinationEntity.Xform.position - centerCorrection;
                }
            }

            // Animate all assets in step into next state
            SetAllAssetAnimations(100, string.Empty, taskInstance);
        }

        /// <summary>
        /// On the first call, the destination bounces, each character departs with an effect and is
        /// hidden 3 seconds later. Later calls hide each character immediately and move it to its
        /// attach point. The occupied indicator is shown on every call for tasks with a
        /// destination.
        /// </summary>
        void UpdateInteriorVisuals(TaskItem.Instance taskInstance)
        {
            if (taskItem.HasDestination)
            {
                // Interior entrance bounce
                if (!hasShownEntranceEffects)
                {
                    DestinationEntity.PlayBounce();
                }

                taskInstance.ShowBuildingOccupiedIndictor();
            }

            for (int i = 0; i < CharEntityList.Count; i++)
            {
                Entity charEntity = CharEntityList[i];

                if (!hasShownEntranceEffects)
                {
                    EntityTeleportEffectModule teleportEffecter = charEntity.GetModule<EntityTeleportEffectModule>();
                    if (teleportEffecter != null)
                    {
                        teleportEffecter.CreateTeleportDepartEffect();
                    }

                    // charEntity is declared inside the loop body, so each timer callback hides
                    // its own character.
                    hideCharacterEvent = Service.Get<GameEvents>().StartTimedEvent(3.0f, () =>
                    {
                        charEntity.VisibilityCulling = false;
                        charEntity.Visible = false;
                    });
                }
                // Entrance effects already shown, instantly move character offscreen
                else
                {
                    charEntity.VisibilityCulling = false;
                    charEntity.Visible = false;

                    Vector3 attachLocal = GetCharacterAttachPoint(i);
                    attachLocal -= charEntity.FootprintCenter;

                    charEntity.Position = attachLocal;
                }
            }

            // Set after the loop, so every character in this call gets the same treatment.
            hasShownEntranceEffects = true;
        }

        /// <summary>
        /// Activates or deactivates the character roots, the prop model and the prop. When showing,
        /// it re-runs UpdateTaskVisuals so positions and animations are applied again.
        /// </summary>
        public void ToggleTaskVisuals(bool visible, TaskItem.Instance taskInstance)
        {
            for (int i = 0; i < CharEntityList.Count; i++)
            {
                Entity charEntity = CharEntityList[i];
                
                // Characters whose scene object or root is missing are skipped.
                if (charEntity != null && charEntity.SceneObject != null && charEntity.SceneObject.RootObject != null)
                {
                    charEntity.SceneObject.RootObject.SetActive(visible);
                }
            }

            if (taskPropModel != null)
            {
                taskPropModel.SetActive(visible);
            }

            if (taskProp != null)
            {
                taskProp.SetActive(visible);
            }

            if (visible)
            {
                UpdateTaskVisuals(taskInstance);
            }
        }
    }
}
