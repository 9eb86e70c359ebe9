/*
 * Lets per-outfit and per-task animation clips replace states of a character's animator. An
 * AnimatorOverrideController is inserted in front of the animator's own controller, and named
 * state slots on it are filled with clips loaded through AssetManager callbacks. animationPaths
 * records which asset backs each slot so the asset can be released later. The outfit's set is
 * reloaded when the owner's scene object loads or becomes visible, and unloaded when it hides.
 * Task sets fill task_in, task_loop and task_out and report completion through a shared counter
 * and callback. Mobile tasks replace walk, idle and idle_active, keeping the previous clips for
 * RestoreMobileAnimations.
 */
using System;
using System.Collections.Generic;
using System.IO;


using Princess.Game.Asset;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Utils;
using Princess.Utils.Diagnostics;

using UnityEngine;

namespace Princess.Game.World.Module
{

	// The goal is to make it so that we can override any animation we want on a character easily.
	// In order to accomplish we use animation override sets. Each outfit may reference an animation override
	// set in its data and load it at will from GameData, assuming all animations referenced are related.

	// There are tasks that might need to override multiple states for a character so we support that
	// as well. We have passed in data for each task so that we can load the animations over the current
	// ones.

	// If we need to fall back to mobile task animations we should be able to override "idle" and "walk".

    /// <summary>
    /// Exposes character animation overrides.
    /// </summary>
    public class EntityCharacterAnimationModule : Utils.Module<Entity>, Utils.IDebugGUI
    {
        #region Properties
        /// <summary>
        /// The override set of the active outfit. It keeps its last value when the outfit itself
        /// cannot be resolved.
        /// </summary>
        private CharacterAnimationOverrideItem animationItem;

        /// <summary>
        /// Maps a state name to the "Art/"-prefixed asset path of the clip loaded into it. A state
        /// with no entry gives UnloadAnimation nothing to release.
        /// </summary>
        private Dictionary<string, string> animationPaths = new Dictionary<string, string>();

        /// <summary>
        /// Holds the clip that occupied a state before a restorable load replaced it, keyed by
        /// state name. RestoreAnimation puts it back.
        /// </summary>
        private Dictionary<string, AnimationClip> restoreAnimationClip = new Dictionary<string, AnimationClip>();

        /// <summary>
        /// Number of clip loads still outstanding for the current task set. Each load callback
        /// decrements it.
        /// </summary>
        private int taskAnimationsToLoad;

        /// <summary>
        /// Invoked once the counter reaches zero. Each task load call replaces it and resets the
        /// counter to 3.
        /// </summary>
        private Action<EntityCharacterAnimationModule> taskAnimationsLoaded;

        /// <summary>
        /// A single override controller per module, reused across outfits. Attach names it after
        /// the owner's UID.
        /// </summary>
        AnimatorOverrideController overrideController = new AnimatorOverrideController();

        private CharacterItem CharacterItem
        {
            get { return Owner.Item as CharacterItem; }
        }

        private Animator animator { get { return Owner.Animator; } }

        string Utils.IDebugGUI.DisplayName { get { return "Character Animation Module"; } }
        #endregion

        #region Utils.Module<Entity>
        public override void Attach()
        {
            overrideController.name = string.Format("{0}_override", Owner.UID);
            Owner.OnSceneObjectLoaded += OnOwnerOutfitChanged;
            Owner.OnVisibilityChanged += OnVisibilityChanged;

            // When the scene object has already finished loading, the outfit set is applied at
            // once instead of waiting for OnSceneObjectLoaded.
            if (Owner.SceneObject.IsLoading == false)
            {
                OnOwnerOutfitChanged();
            }
        }

        public override void Detach()
        {
            Owner.OnSceneObjectLoaded -= OnOwnerOutfitChanged;
            Owner.OnVisibilityChanged -= OnVisibilityChanged;
            // The keys are copied to a new list because UnloadAnimation removes entries from
            // animationPaths, and changing a Dictionary while enumerating it throws.
            foreach (string state in new List<string>(animationPaths.Keys))
            {
                UnloadAnimation(state);
            }
            // Puts the animator back on its base controller, so the override controller no longer
            // sits in front of it.
            ResetBaseController();

            // Module<Entity>.Detach()
            base.Detach();
        }
        #endregion

        #region Private methods
        private void OnOwnerOutfitChanged()
        {
            EntityCharacterModule characterModule = Owner.GetModule<EntityCharacterModule>();
            OutfitItem.Instance outfitInstance;

            // Only a resolvable outfit swaps the override set. The old set's states are cleared
            // first, then the new outfit's Animation uid is looked up. In either case the current
            // set is reloaded below.
            if (characterModule.TryGetOutfit(characterModule.ActiveOutfit, out outfitInstance))
            {
                UnloadAnimations();
                Service.Get<GameData>().TryGetItem(outfitInstance.OutfitItem.Animation, out animationItem);
            }

            LoadAnimations();
        }

        private void OnVisibilityChanged(bool visible)
        {
            if (visible)
            {
                LoadAnimations();
            }
            else
            {
                UnloadAnimations();
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Load all animations in the current animation override set.
        /// </summary>
        public void LoadAnimations()
        {
            // Every state of the current set is cleared before loading, so a reload starts from
            // the base clips.
            UnloadAnimations();
            // The controller is installed before any clip is assigned, because clips are written
            // into overrideController's slots.
            OverrideBaseController();

            if (animationItem != null)
            {
                foreach (KeyValuePair<string, string> kvp in animationItem.Animations)
                {
                    // Outfit clips are not restorable: a state that already holds a loaded clip
                    // has it unloaded and replaced.
                    LoadAnimation(kvp.Key, kvp.Value, false);
                }
            }
        }

        public void OverrideBaseController()
        {
            if(animator == null)
            {
                return;
            }
            // Wrapping again while the override is installed would make it its own base
            // controller, so that case returns.
            if(animator.runtimeAnimatorController == overrideController)
            {
                return;
            }
            if(animator.runtimeAnimatorController == null)
            {
                return;
            }
            // The animator's current controller becomes the base whose states the override slots
            // refer to.
            overrideController.runtimeAnimatorController = animator.runtimeAnimatorController;
            animator.runtimeAnimatorController = overrideController;
        }

        public void ResetBaseController()
        {
            if(animator == null)
            {
                return;
            }
            animator.runtimeAnimatorController = overrideController.runtimeAnimatorController;
        }

        /// <summary>
        /// Unload all animations in the current animation override set.
        /// </summary>
        public void UnloadAnimations()
        {
            if (animationItem != null)
            {
                foreach (KeyValuePair<string, string> kvp in animationItem.Animations)
                {
                    UnloadAnimation(kvp.Key);
                }
            }
        }

        private void LoadAnimation(string state, string anim, bool canRestore, Action<AnimationClip> cb = null)
        {
            // An empty clip name still calls back with null, so counters such as
            // taskAnimationsToLoad still advance.
            if (string.IsNullOrEmpty(anim))
            {
                if (cb != null)
                {
                    cb(null);
                }
                return;
            }

            string path = "Art/" + anim;
            Service.Get<AssetManager>().LoadAsset<AnimationClip>(path,
                (AssetEntry e, AnimationClip clip) =>
                {
                    // Runs when the asset load finishes. A failed load is logged and still
                    // reported through the callback with a null clip.
                    if (clip == null)
                    {
                        Log.Error("Failed to load {0} animation: {1}", state, path);
                    }
                    else
                    {
                        // A restorable load saves the clip currently in the slot and drops the
                        // path entry without unloading that asset. Otherwise any existing entry is
                        // unloaded first. Either way the state has no path entry when Add runs,
                        // since Add throws on a duplicate key.
                        if (canRestore)
                        {
                            restoreAnimationClip[state] = overrideController[state];
                            animationPaths.Remove(state);
                        }
                        else if (animationPaths.ContainsKey(state))
                        {
                            UnloadAnimation(state);
                        }

                        overrideController[state] = clip;
                        animationPaths.Add(state, path);
                    }

                    if (cb != null)
                    {
                        cb(clip);
                    }
                });
        }

        private void UnloadAnimation(string state)
        {
            // Clearing the override makes the state fall back to the base controller's own clip.
            overrideController[state] = null;

            string path;
            animationPaths.TryGetValue(state, out path);
            // A state with no recorded path, for example after a restorable load dropped its
            // entry, only has its slot cleared.
            if (path != null)
            {
                Service.Get<AssetManager>().UnloadAsset(path, true);
                animationPaths.Remove(state);
            }
        }

        private void RestoreAnimation(string state)
        {
            AnimationClip restoreClip;
            // Nothing happens for a state that never had a restorable load, or whose saved
            // previous clip was empty.
            if (restoreAnimationClip.TryGetValue(state, out restoreClip))
            {
                if (restoreClip == null)
                {
                    return;
                }

                if (animationPaths.ContainsKey(state))
                {
                    UnloadAnimation(state);
                }

                // Each layer's current state is captured before the clip swap. Update(0f) applies
                // the change, and Play re-enters each captured state at its saved normalized time,
                // continuing from the same point rather than starting over.
                AnimatorStateInfo[] animationStates = new AnimatorStateInfo[animator != null ? animator.layerCount : 0];
                for (int i = 0; i < animationStates.Length; ++i)
                {
                    animationStates[i] = animator.GetCurrentAnimatorStateInfo(i);
                }

                overrideController[state] = restoreClip;
                if (animator != null)
                {
                    animator.Update(0f);
                }

                for (int i = 0; i < animationStates.Length; ++i)
                {
                    animator.Play(animationStates[i].fullPathHash, i, animationStates[i].normalizedTime);
                }
            }
        }
        #endregion

        #region Task methods

        public void LoadTaskAnimations(string uid, Action<EntityCharacterAnimationModule> cb)
        {
            // When the item is missing, the callback is never invoked.
            CharacterTaskAnimationItem animItem = Service.Get<GameData>().GetItem<CharacterTaskAnimationItem>(uid);
            if (animItem == null)
            {
                Log.Error("Unable to find CharacterTaskAnimationItem: {0}", uid);
                return;
            }

            LoadTaskAnimations(animItem.In, animItem.Loop, animItem.Out, cb);
        }

        public void LoadMomentAnimations(MomentInfo.MomentActorAttached momentActor, Action<EntityCharacterAnimationModule> cb)
        {
            if (momentActor == null)
            {
                Log.Error("Unable to load task animation from MomentInfo: actor is null.");
                return;
            }
           
            MapMomentAnimations(momentActor);
            // Moment clips arrive already loaded and are mapped synchronously, so the callback
            // runs before this method returns.
            cb(this);
        }

        public void LoadMobileTaskAnimations(string uid, Action<EntityCharacterAnimationModule> cb)
        {
            CharacterTaskAnimationItem animItem = Service.Get<GameData>().GetItem<CharacterTaskAnimationItem>(uid);
            if (animItem == null)
            {
                Log.Error("Unable to find CharacterTaskAnimationItem: {0}", uid);
                return;
            }

            // For mobile tasks the task's loop clip is passed on as the idle replacement.
            LoadMobileTaskAnimations(animItem.Loop, animItem.Walk, cb);
        }

        public void LoadAnimationOutroOutfit(string uid, bool swapNow)
        {
            CharacterTaskAnimationItem item = Service.Get<GameData>().GetItem<CharacterTaskAnimationItem>(uid);

            if (item == null)
            {
                Log.Error("Unable to find CharacterTaskAnimationItem: {0}", uid);
                return;
            }

            // Only items with an OutfitSwap do anything. The outfit must exist and be owned, and
            // ActiveOutfit is changed before the prefab swap starts.
            if (string.IsNullOrEmpty(item.OutfitSwap) == false)
            {
                OutfitItem outfitItem;
                if (!Service.Get<GameData>().TryGetItem(item.OutfitSwap, out outfitItem))
                {
                    Log.Error("EntityCharacterAnimationModule cannot find outfit item with uid: {0}", item.OutfitSwap);
                    return;
                }
                if (!outfitItem.IsOwned)
                {
                    Log.Error("EntityCharacterAnimationModule is trying to swap to a locked outfit: {0}", item.OutfitSwap);
                    return;
                }
                string assetName = "Art/Prefab/Entity/" + outfitItem.InWorldArt;

                Owner.GetModule<EntityCharacterModule>().ActiveOutfit = outfitItem.Uid;

                Owner.SwapPrefab(assetName, swapNow, () =>
                    {
                        if (swapNow)
                        {
                            // After the swap, only task_out is loaded. The two null names call
                            // back immediately, so the counter drops from 3 to 1 at once and
                            // reaches 0 when the outro clip arrives. State 100 then plays task_out
                            // and the outfit prefab asset is unloaded.
                            LoadTaskAnimations(null, null, item.Out, 
                            (EntityCharacterAnimationModule module)=>
                            {
                                //can't just use the default idle state (0) as here idle state is an override instead of the actual base controller state
                                Owner.SetAnimationState(100, "task_out", null, 1f);
                                Service.Get<AssetManager>().UnloadAsset(assetName, true);
                            });
                        }
                    });
            }
        }

        private void LoadTaskAnimations(string inAnim, string loopAnim, string outAnim, Action<EntityCharacterAnimationModule> cb)
        {
            taskAnimationsLoaded = cb;
            // Three loads are always started, and empty names count down immediately. Example:
            // with in and loop set and out empty, the counter goes from 3 to 2 right away, then to
            // 1 and 0 as the two clips arrive in either order.
            taskAnimationsToLoad = 3;

            LoadAnimation("task_in", inAnim, false, TaskAnimationClipLoaded);
            LoadAnimation("task_loop", loopAnim, false, TaskAnimationClipLoaded);
            LoadAnimation("task_out", outAnim, false, TaskAnimationClipLoaded);
        }

        private void LoadMobileTaskAnimations(string loopAnim, string walkAnim, Action<EntityCharacterAnimationModule> cb)
        {
            taskAnimationsLoaded = cb;
            taskAnimationsToLoad = 3;

            // These are restorable loads, so the clips they replace are kept for
            // RestoreMobileAnimations. The loop clip fills both idle and idle_active.
            LoadAnimation("walk", walkAnim, true, TaskAnimationClipLoaded);
            LoadAnimation("idle", loopAnim, true, TaskAnimationClipLoaded);
            LoadAnimation("idle_active", loopAnim, true, TaskAnimationClipLoaded);
        }

        private void MapMomentAnimations(MomentInfo.MomentActorAttached momentActor)
        {
            // Mapped as non-restorable, so any clips already loaded into these task states are
            // replaced.
            MapAnimation("task_in", momentActor.inClipName, momentActor.inClip, false);
            MapAnimation("task_loop", momentActor.loopClipName, momentActor.loopClip, false);
            MapAnimation("task_out", momentActor.outClipName, momentActor.outClip, false);
        }

        private void MapAnimation(string state, string clipName, AnimationClip clip, bool canRestore)
        {
            if(string.IsNullOrEmpty(clipName))
            {
                Log.Error("Animation clip name is null or empty.  Cannot map animation clip to state '{0}'.", state);
                return;
            }

            if(clip == null)
            {
                Log.Error("Animation clip is null.  Cannot map animation clip '{0}' to state '{1}'.", clipName, state);
                return;
            }

            // The recorded path is what UnloadAnimation later passes to AssetManager.UnloadAsset
            // for this state.
            string path = "Art/" + clipName;
            
            if (canRestore)
            {
                restoreAnimationClip[state] = overrideController[state];
                animationPaths.Remove(state);
            }
            else if (animationPaths.ContainsKey(state))
            {
                UnloadAnimation(state);
            }

            overrideController[state] = clip;
            animationPaths.Add(state, path);
        }

        private void TaskAnimationClipLoaded(AnimationClip clip)
        {
            taskAnimationsToLoad--;
            // Fires when the count reaches zero or below, which follows the last outstanding load
            // of the set.
            if (taskAnimationsToLoad <= 0 && taskAnimationsLoaded != null)
            {
                taskAnimationsLoaded(this);
            }
        }
        public void EndTaskAnimation(string characterAnimationUid, Action<EntityCharacterAnimationModule> completeCallback = null)
        {
            // Returns the owner to state 0 before the outro outfit swap starts.
            Owner.SetAnimationState(0, string.Empty, null, 1f);
            LoadAnimationOutroOutfit(characterAnimationUid, true);

            // The length is read from whatever clip is in task_out at call time, since
            // LoadAnimationOutroOutfit fills task_out only inside its callbacks. The completion
            // callback runs once a timed event of that length ends.
            AnimationClip taskOutClip = overrideController["task_out"];
            float clipLength = Utilities.GetAnimationClipLength(taskOutClip);

            Service.Get<GameEvents>().StartTimedEvent(clipLength, () =>
            {
                if (completeCallback != null)
                {
                    completeCallback(this);
                }
            });
        }

        private void UnloadTaskAnimations()
        {
            UnloadAnimation("task_in");
            UnloadAnimation("task_loop");
            UnloadAnimation("task_out");
        }

        public void RestoreMobileAnimations()
        {
            // Each state returns to the clip saved by its restorable load, and each layer keeps
            // its playback position.
            RestoreAnimation("walk");
            RestoreAnimation("idle");
            RestoreAnimation("idle_active");
        }

        public float GetAnimationOverrideClipLength(string originalClip)
        {
            string overrideClip;
            // Looks up the path loaded into the state and measures the animator clip named by its
            // last path segment; for example, "Art/x/walk_a" gives "walk_a". States without a path
            // give 0.
            if (animationPaths.TryGetValue(originalClip, out overrideClip))
            {
                string clipName = Path.GetFileName(overrideClip);
                if (string.IsNullOrEmpty(clipName) == false)
                {
                    return Utilities.GetAnimationClipLength(animator, clipName);
                }
            }

            return 0;
        }

        public void DrawGUI()
        {
            AnimationClipPair[] clips = overrideController.clips;
            Utils.GUI.DebugGUI.Label("  Clips:");
            foreach (AnimationClipPair clip in clips)
            {
                // Shows each original clip next to its override, or the original's own name when
                // the slot is empty.
                Utils.GUI.DebugGUI.Field("    " + clip.originalClip.name, (clip.overrideClip != null) ? clip.overrideClip.name : clip.originalClip.name);
            }

            // debugging animator root transition animation issues
            Utils.GUI.DebugGUI.ToggleField("Animator Initialized", animator != null && animator.isInitialized);
        }
        #endregion
    }
}
