/*
 * Runs a tutorial step in which the player must tap an entity or enter edit mode, with guidance on
 * a primary objective entity and an optional alternate one. Start finds the entity or waits for it
 * to be created, then SetListeners picks at most one wait condition from the JSON flags. When that
 * condition's event fires, ShowArrowAndStartInteractionListener shows guidance, pans the camera,
 * shows the shroud and dialog, and registers the tap or edit-mode listener that advances the
 * tutorial. Each listener keeps its registration id in a field, so a handler can remove itself
 * after its first match and End can remove them all.
 */
namespace Princess.Game.Player.Module.TutorialModule
{
    using Boomlagoon.JSON;
    using Princess.Game.Data;
    using Princess.Game.Data.Items;
    using Princess.Game.Events;
    using Princess.Game.UX.Screens;
    using Princess.Game.World;
    using Princess.Utils;
    using Princess.Utils.Diagnostics;
    using System;
    using UnityEngine;

    public class EntityTutorialSegment : TutorialSegment
    {
        #region member variables

        /// <summary>
        /// Registration ids returned by GameEvents.AddEventHandler, one for each event this segment
        /// may listen to; each stays 0 until its listener is registered.
        /// </summary>
        private int entityCreatedListenerId;
        private int alternateEntityCreatedListenerId;
        private int entityTappedListenerId;
        private int entityEditModeListenerId;
        private int taskReadyToCollectListenerId;
        private int taskClosedListenerId;
        private int taskStartedListenerId;
        private int entityPlacedListenerId;
        private int unlockedEventId = 0;
        private int availableUnlockEventId = 0;
        private int readyToCompleteListenerId = 0;
        /// <summary>
        /// The primary objective entity, found in the Location or taken from ENTITY_CREATED; it is
        /// looked up again after an edit-mode cancel.
        /// </summary>
        private Entity entity;
        private Entity alternateEntity;
        /// <summary>
        /// Set when the player leaves edit mode without footprint mode, so the next placement looks
        /// the entity up again before using it.
        /// </summary>
        private bool resetEntity = false;

        #endregion
        public enum InteractionType
        {
            Tap,
            EditMode
        }

        #region public propeties
        /// <summary>
        /// True while guidance and the interaction listener are live; a tap delayed for doobers
        /// sets it back to false.
        /// </summary>
        public bool Active { get; private set; }

        public string ActiveTextUid { get; private set; }
        public string ActiveTextLocation { get; private set; }

        public string AlternateObjective { get; private set; }
        public bool WaitForMomentToComplete { get; private set; }
        public bool WaitForMomentToStart { get; private set; }
        public bool WaitForPlacement { get; private set; }
        public bool WaitForUnlocked { get; private set; }
        public bool WaitForReadyToUnlock { get; private set; }
        public bool WaitForEntityReadyToComplete { get; private set; }
        /// <summary>
        /// True only for EditMode; this value is passed to ShowTutorialGuidance for both the
        /// primary and the alternate entity.
        /// </summary>
        public bool GuidanceIsTransparentToClicks { get { return Interaction == InteractionType.EditMode; } }
        /// <summary>
        /// When set, a matching tap clears guidance and raises ReadyForDooberUpdate instead of
        /// advancing the segment.
        /// </summary>
        public bool DelayForDoobers { get; private set; }
        public bool ReadyForDooberUpdate { get; private set; }
        public InteractionType Interaction { get; private set; }
        #endregion
        public override TutorialType Type { get { return TutorialType.InteractWithEntity; } }

        protected override void Start()
        {
            base.Start();
            // Active starts false and becomes true only once guidance and the interaction listener
            // are up.
            Active = false;
            // The primary objective is set up first because SetupAlternateObjective checks whether
            // the primary registered a ready-to-collect wait.
            SetupPrimaryObjective();
            SetupAlternateObjective();
        }

        /// <summary>
        /// Every wait path ends here, often from an event handler long after Start, so entity must
        /// be set by the time it runs.
        /// </summary>
        private void ShowArrowAndStartInteractionListener()
        {
            // Guidance goes on both entities, since a tap on either one counts.
            entity.ShowTutorialGuidance(GuidanceAnimation, GuidanceIsTransparentToClicks);
            if (alternateEntity != null)
            {
                alternateEntity.ShowTutorialGuidance(GuidanceAnimation, GuidanceIsTransparentToClicks);
            }

            // Only one interaction listener is registered, chosen by Interaction: Tap advances on
            // a tap of either objective, and EditMode advances on entering edit mode.
            switch (Interaction)
            {
                case InteractionType.Tap:
                    SetupTapListener();
                    break;
                case InteractionType.EditMode:
                    SetupEditModeListener();
                    break;
                default:
                    Log.Error("unknown interaction type");
                    break;
            }

            PanCameraToEntity();

            if (TutorialModule != null)
            {
                TutorialModule.ShowUIShroud(entity);
            }

            // Once guidance is up, the placement listener is removed, so later edit-mode exits
            // cannot run this method again.
            if (entityPlacedListenerId > 0)
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.EDIT_MODE, entityPlacedListenerId);
            }

            Active = true;

            if (!string.IsNullOrEmpty(ActiveTextUid) && TutorialModule != null)
            {
                // The dialog is disabled first, so the active text replaces whatever dialog was
                // showing.
                TutorialModule.DisableTutorialDialog();
                TutorialModule.EnableTutorialDialog(ActiveTextUid, CanCloseText, ActiveTextLocation);
            }
        }

        private void PanCameraToEntity()
        {
            // The camera centres on and tracks the entity only when the segment has no target tile
            // of its own.
            if (!hasTargetTile)
            {
                entity.CenterCamera();
                entity.CameraTrackThisEntity();
            }
        }

        private void SetupTapListener()
        {
            // This handler stays registered after advancing; RemoveAllListeners takes it out in
            // End.
            entityTappedListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.TAP_ON_ENTITY,
                delegate(object[] args)
                {
                    // Our objective entity has been tapped!
                    if (args[0].ToString() == Objective || args[0].ToString() == AlternateObjective)
                    {
                        if (DelayForDoobers)
                        {
                            ClearEntityGuidance();
                            ReadyForDooberUpdate = true;
                            // The segment stays open but is no longer active, and it does not
                            // advance here.
                            Active = false;
                        }
                        else
                        {
                            // Go to the next segment.
                            GamePlayer player = Service.Get<GamePlayer>();
                            if (player != null)
                            {
                                TutorialModule playerTutorialModule = player.GetModule<TutorialModule>();
                                if (playerTutorialModule != null)
                                {
                                    // true = this ends the segment. False would leave it open for the tutorial module
                                    // to control when it ends
                                    playerTutorialModule.GotoNextSegment(true);
                                }
                            }
                        }
                    }
                }
            );
        }

        private void SetupEditModeListener()
        {
            entityEditModeListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.EDIT_MODE,
                delegate(object[] args)
                {
                    // Only entering edit mode (first argument true) advances the segment; leaving
                    // edit mode is ignored.
                    var isShowingEditMode = (bool)args[0];
                    if (isShowingEditMode)
                    {
                        // Go to the next segment.
                        GamePlayer player = Service.Get<GamePlayer>();
                        if (player != null)
                        {
                            TutorialModule playerTutorialModule = player.GetModule<TutorialModule>();
                            if (playerTutorialModule != null)
                            {
                                playerTutorialModule.GotoNextSegment(true);
                            }
                        }
                    }
                }
            );
        }

        private void GetEntityObjectiveFromWorld()
        {
            Location location = Service.Get<Location>();
            if (location != null)
            {
                // Only the first entity with the objective uid is used; entity stays null if none
                // is loaded yet.
                entity = location.GetFirstEntity(Objective);
            }
        }

        private void SetupPrimaryObjective()
        {
            GetEntityObjectiveFromWorld();
            if (entity != null)
            {
                SetListeners();
            }
            else
            {
                // We will need to wait for this entity to be loaded (or created!)
                entityCreatedListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_CREATED,
                    delegate(object[] args)
                    {
                        Entity e = args[0] as Entity;
                        // The creation listener removes itself after the first match, so
                        // SetListeners runs only once for the primary objective.
                        if (e != null && e.UID == Objective)
                        {
                            entity = e;
                            SetListeners();
                            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_CREATED, entityCreatedListenerId);
                        }
                    }
                );
            }            
        }

        private void SetListeners()
        {
            // The flags are checked in this order, and only the first that applies is set up.
            // WaitForUnlocked and WaitForReadyToUnlock count only while the entity is
            // character-locked, so on an unlocked entity they fall through to the next checks.
            // When nothing applies, guidance starts at once.
            if (WaitForMomentToComplete) // start interacting only after we complete the moment
            {
                SetupWaitForMomentCompleteTap();
            }
            else if (WaitForMomentToStart) // start interacting only when the moment starts
            {
                SetupWaitForMomentStartTap();
            }
            else if (WaitForPlacement) // start listenting only after we have placed
            {
                SetupWaitForPlacement();
            }
            else if (WaitForUnlocked && entity.IsCharacterLocked) // WaitForUnlocked if it's locked
            {
                SetupWaitForUnlocked();
            }
            else if (WaitForReadyToUnlock && entity.IsCharacterLocked && !entity.CanUnlock)// WaitForReadyToUnlock if it's locked and not ready to unlock
            {
                SetupWaitForReadyToUnlock();
            }
            else if (WaitForEntityReadyToComplete && !entity.IsReadyToCollect && !WaitForPlacement) // start listening only when the entity is ready to complete
            {
                SetupWaitForEntityReadyToComplete();
            }
            else
            {
                ShowArrowAndStartInteractionListener();
            }
        }

        private void SetupWaitForMomentCompleteTap()
        {
            // Readiness is read from the entity only once, here; after that, only
            // TASK_READY_TO_COLLECT for either objective uid can start guidance.
            if (!entity.IsReadyToCollect)
            {
                // We'll need to show the guidance when the moment is completed (AKA: ready to collect)
                taskReadyToCollectListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.TASK_READY_TO_COLLECT,
                    delegate(object[] args)
                    {
                        if (args[0].ToString() == Objective || args[0].ToString() == AlternateObjective)
                        {
                            ShowArrowAndStartInteractionListener();
                            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.TASK_READY_TO_COLLECT, taskReadyToCollectListenerId);
                        }
                    }
                );
            }
            else // ready to collect? immediately start the interaction
            {
                ShowArrowAndStartInteractionListener();
                return;
            }

            // Runs only while waiting, so guidance stays hidden until the entity is ready to
            // collect.
            if (entity != null)
            {
                entity.CloseTutorialGuidance();
            }

            if (alternateEntity != null)
            {
                alternateEntity.CloseTutorialGuidance();
            }
        }

        private void SetupWaitForMomentStartTap()
        {
            // TASK_RUNNING for either objective uid shows guidance, and then the listener removes
            // itself.
            taskStartedListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.TASK_RUNNING,
                delegate(object[] args)
                {
                    if (args[0].ToString() == Objective || args[0].ToString() == AlternateObjective)
                    {
                        ShowArrowAndStartInteractionListener();
                        Service.Get<GameEvents>().RemoveEventHandler(GameEventType.TASK_RUNNING, taskStartedListenerId);
                    }
                }
            );
            
            // Guidance on both entities stays hidden until the task is running.
            if (entity != null)
            {
                entity.CloseTutorialGuidance();
            }

            if (alternateEntity != null)
            {
                alternateEntity.CloseTutorialGuidance();
            }
        }

        private void SetupWaitForPlacement()
        {
            // Registered without showing guidance; the player must first leave edit mode after
            // placing.
            entityPlacedListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.EDIT_MODE,
                delegate(object[] args)
                {
                    // EDIT_MODE passes whether edit mode is showing and, as the second argument,
                    // whether footprint mode was in use.
                    var isShowing = (bool)args[0];
                    if (!isShowing)
                    {
                        // we have placed.  (Whether we are canceling or not, we should show our indicator now)
                        var inFootprintMode = (bool)args[1];
                        // Footprint mode means the entity was placed, so the segment moves on to
                        // its next wait or to guidance.
                        if (inFootprintMode)
                        {
                            if (resetEntity)
                            {
                                // After an earlier cancel, the entity is looked up again from the
                                // Location before use.
                                GetEntityObjectiveFromWorld();
                            }
                            if (WaitForEntityReadyToComplete)
                            {
                                // The previous ready-to-collect listener is removed first, so
                                // repeated placements never stack listeners; the placement
                                // listener itself stays until guidance is shown.
                                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_READY_TO_COLLECT, readyToCompleteListenerId);
                                SetupWaitForEntityReadyToComplete();
                            }
                            else
                            {
                                ShowArrowAndStartInteractionListener();
                            }
                        }
                        else
                        {
                            // the player tried to click 'back' to exit the edit mode.  Let's kick back and allow them to enter edit mode again.
                            resetEntity = true;
                        }
                    }
                }
            );
        }

        private void SetupWaitForUnlocked()
        {
            unlockedEventId = Service.Get<GameEvents>().AddEventHandler(
                GameEventType.CHARACTER_UNLOCKED, delegate(object[] args)
                {
                    // CHARACTER_UNLOCKED carries an unlock item uid, so the item is looked up and
                    // its character uid is compared with the objective.
                    CharacterUnlockItem unlockItem = Service.Get<GameData>().GetItem<CharacterUnlockItem>(args[0].ToString());
                    if (unlockItem != null && unlockItem.CharacterUid == Objective)
                    {
                            ShowArrowAndStartInteractionListener();
                            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHARACTER_UNLOCKED, unlockedEventId);
                        }
                }); 
        }

        private void SetupWaitForReadyToUnlock()
        {
            availableUnlockEventId = Service.Get<GameEvents>().AddEventHandler(
                GameEventType.CHARACTER_UNLOCK_UPDATE, delegate(object[] args)
                {
                    // CHARACTER_UNLOCK_UPDATE carries the entity uid directly; an argument that is
                    // not a string gives null here.
                    string entityUid = args[0] as string;
                    if (entityUid == Objective)
                    {
                        ShowArrowAndStartInteractionListener();
                        Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHARACTER_UNLOCK_UPDATE, availableUnlockEventId);
                    }
                }
            ); 
        }

        private void SetupWaitForEntityReadyToComplete()
        {
            readyToCompleteListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_READY_TO_COLLECT,
                delegate(object[] args)
                {
                    // Unlike the other waits, this one matches only the primary objective uid.
                    if (args[0].ToString() == Objective)
                    {
                        ShowArrowAndStartInteractionListener();
                        Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_READY_TO_COLLECT, readyToCompleteListenerId);
                    }
                }
            );
        }

        private void SetupAlternateObjective()
        {
            if (string.IsNullOrEmpty(AlternateObjective)) // no alternateObjective
            {
                return;
            }

            Location location = Service.Get<Location>();
            if (location != null)
            {
                alternateEntity = location.GetFirstEntity(AlternateObjective);
                if (alternateEntity != null)
                {
                    // A nonzero id means the primary is waiting for its moment to complete, so the
                    // alternate's guidance stays hidden until then.
                    if (taskReadyToCollectListenerId == 0)
                    {
                        alternateEntity.ShowTutorialGuidance(GuidanceAnimation, GuidanceIsTransparentToClicks);
                    }
                }
                else // entity could still in the process of loading.
                {
                    alternateEntityCreatedListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_CREATED,
                        delegate(object[] args)
                        {
                            Entity e = args[0] as Entity;
                            if (e != null && e.UID == AlternateObjective)
                            {
                                alternateEntity = e;
                                // An alternate entity that is created later shows guidance
                                // straight away, without the ready-to-collect check above.
                                alternateEntity.ShowTutorialGuidance(GuidanceAnimation, GuidanceIsTransparentToClicks);
                                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_CREATED, alternateEntityCreatedListenerId);
                            }
                        }
                    );
                }
            }
        }

        private void ClearEntityGuidance()
        {
            if (entity != null)
            {
                entity.CloseTutorialGuidance();
                // Camera tracking is set only on the primary entity, so only the primary's
                // tracking is cleared.
                entity.ClearCameraTrack();
            }

            if (alternateEntity != null)
            {
                alternateEntity.CloseTutorialGuidance();
            }
        }

        public override void End()
        {
            base.End();
            // Guidance and camera tracking are cleared before the shroud is disabled and the
            // listeners are removed.
            ClearEntityGuidance();

            if (TutorialModule != null)
            {
                TutorialModule.DisableInputShroud();
            }
            RemoveAllListeners();
        }

        /// <summary>
        /// Removes every handler id this segment may hold, whether or not each one was registered.
        /// </summary>
        public void RemoveAllListeners()
        {
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.TAP_ON_ENTITY, entityTappedListenerId);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.EDIT_MODE, entityEditModeListenerId);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_CREATED, alternateEntityCreatedListenerId);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_CREATED, entityCreatedListenerId);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.EDIT_MODE, entityPlacedListenerId);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.TASK_READY_TO_COLLECT, taskReadyToCollectListenerId);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.TASK_COMPLETED, taskClosedListenerId);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.TASK_RUNNING, taskStartedListenerId);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHARACTER_UNLOCKED, unlockedEventId);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHARACTER_UNLOCK_UPDATE, availableUnlockEventId);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_READY_TO_COLLECT, readyToCompleteListenerId);
        }

        public override void FromJson(JSONObject json)
        {
            base.FromJson(json);

            // Each flag is read with a bool cast, and interaction defaults to Tap when its key is
            // absent.
            Type = TutorialType.InteractWithEntity;

            AlternateObjective = (string)json["alternateObjective"];
            ActiveTextUid = (string)json["activeText"];
            ActiveTextLocation = (string)json["activeTextLocation"];
            WaitForMomentToComplete = (bool)json["waitForMomentToComplete"];
            WaitForMomentToStart = (bool)json["waitForMomentToStart"];
            WaitForPlacement = (bool)json["waitForPlacement"];
            WaitForUnlocked = (bool)json["waitForUnlocked"];
            WaitForReadyToUnlock = (bool)json["waitForReadyToUnlock"];
            WaitForEntityReadyToComplete = (bool)json["waitForEntityReadyToComplete"];
            DelayForDoobers = (bool)json["delayForDoobers"];
            if (json.ContainsKey("interaction"))
            {
                Interaction = json.GetEnum<InteractionType>("interaction");
            }
            else
            {
                Interaction = InteractionType.Tap;
            }
        }

        public override JSONObject ToJson()
        {
            // Writes the same keys FromJson reads, with interaction stored as the enum name so
            // FromJson can read it back.
            JSONObject jsonSegment = base.ToJson();
            jsonSegment["alternateObjective"] = AlternateObjective;
            jsonSegment["activeText"] = ActiveTextUid;
            jsonSegment["activeTextLocation"] = ActiveTextLocation;
            jsonSegment["waitForMomentToComplete"] = WaitForMomentToComplete;
            jsonSegment["waitForMomentToStart"] = WaitForMomentToStart;
            jsonSegment["waitForPlacement"] = WaitForPlacement;
            jsonSegment["waitForUnlocked"] = WaitForUnlocked;
            jsonSegment["waitForReadyToUnlock"] = WaitForReadyToUnlock;
            jsonSegment["waitForEntityReadyToComplete"] = WaitForEntityReadyToComplete;
            jsonSegment["delayForDoobers"] = DelayForDoobers;
            jsonSegment["interaction"] = Interaction.ToString();
            return jsonSegment;
        }
    }
}
