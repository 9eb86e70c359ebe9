/*
 * Defines an ordered sequence of steps plus an action to apply after the last one. The constructor
 * builds a SequenceStepItem for each step UID from the SequenceStep sheet. A nested Instance holds
 * per-run state: one step instance per step and a current index, where -1 marks a finished
 * sequence. Callers read CurrentStep and call EndStep when it completes. The step decides whether
 * its repeats are used up, and only then does the index move on or the endAction take effect.
 */
using UnityEngine;
using System.Collections.Generic;
using Princess.Game;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Player;

namespace Princess.Game.Data.Items {
    public class SequenceItem : GameItem {
        List<SequenceStepItem> steps;

        public List<SequenceStepItem> Steps 
        { 
            get{return steps; } 
        }

        public SequenceItem(Utils.MetaData.Row json, Utils.MetaData.Catalog jsonCatalog, string eventUid = "", EntityItem entity = null) : base(json, jsonCatalog) { 
            endAction = json.TryGetString("endAction");
            EventUid = eventUid;

            // Each UID names a row in the SequenceStep sheet. The steps keep that order, and every
            // step receives the event UID and the owning entity.
            List<string> stepUids = json.TryGetArrayOfStrings("steps");
            Utils.MetaData.Sheet stepSheet = jsonCatalog.GetSheet("SequenceStep");

            steps = new List<SequenceStepItem>(stepUids.Count);

            for (int i=0; i<stepUids.Count; i++) {
                steps.Add(new SequenceStepItem(stepSheet.GetRow(stepUids[i]), jsonCatalog, EventUid, entity));
            }
        }

        // MARK: instance
        public string endAction { get; private set; }

        public class Instance 
        {
            public SequenceItem item;
            public List<SequenceStepItem.Instance> stepInstances;

            // -1 = dead
            public int currentStepIndex;

            /// <summary>
            /// Builds one step instance per step, in the same order, all sharing the construction
            /// flag and time; play starts at step 0.
            /// </summary>
            public Instance(SequenceItem item, bool hasConstructionState, float constructionTime) 
            {
                this.item = item;
                this.stepInstances = new List<SequenceStepItem.Instance>(item.steps.Count);
                for (int i=0; i<item.steps.Count; i++) {
                    stepInstances.Add(new SequenceStepItem.Instance(item.steps[i], hasConstructionState, constructionTime));
                }
                currentStepIndex = 0;
            }

            public SequenceStepItem.Instance CurrentStep 
            {
                get {
                    // Returns null once the sequence has finished (-1) or the index has run past
                    // the list, so callers must handle a missing step.
                    return stepInstances.Count > 0 && currentStepIndex >= 0 && currentStepIndex < stepInstances.Count ? stepInstances[currentStepIndex] : null;
                }
            }

            /// <summary>
            /// Advances only once the step's repeats are used up; endAction is then applied once
            /// the last step has been passed.
            /// </summary>
            public void EndStep(Entity owner) 
            {
                if (CurrentStep != null) 
                {
                    // End returns false while the step still has repeats left, and the index then
                    // stays where it is.
                    bool wasEnded = CurrentStep.End(owner);

                    // When the step has ended, the index advances. An endAction that matches none
                    // of the cases below leaves the index equal to the step count, where
                    // CurrentStep returns null.
                    if (wasEnded) 
                    {
                        // Advance to the next step in the sequence
                        currentStepIndex++;

                        // More steps remain, so the endAction is not applied yet.
                        if (currentStepIndex < stepInstances.Count) 
                        {
                            return;
                        }

                        // Past the last step, every action except GOTO sets the index to -1 here.
                        if (string.IsNullOrEmpty(item.endAction) || item.endAction == "STOP") 
                        {
                            currentStepIndex = -1;
                        } 
                        else if (item.endAction == "DIE") 
                        {
                            currentStepIndex = -1;
                        } 
                        else if (item.endAction.FastStartsWith("GOTO=")) 
                        {
                            string[] parts = item.endAction.Split('=');
                            // GOTO=n jumps to step index n; for example, GOTO=0 restarts from the
                            // first step.
                            currentStepIndex = System.Convert.ToInt32(parts[1]);
                        } 
                        else if (item.endAction.FastStartsWith("SPAWN=")) 
                        {
                            currentStepIndex = -1;
                        } 
                        else if (item.endAction == "UNLOCK") 
                        {
                            currentStepIndex = -1;
                        }
                    }
                }
            }
        }
    }
}
