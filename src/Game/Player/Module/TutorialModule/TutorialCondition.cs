/*
 * Base for tutorial conditions that can be checked now, can call back once met and can drop their
 * listener; CreateFromJson picks the subclass by which key the JSON has.
 */
namespace Princess.Game.Player.Module.TutorialModule
{
    using System;
    using Boomlagoon.JSON;

    public abstract class TutorialCondition
    {
        public abstract bool IsSatisfied();
        /// <summary>
        /// SetupListener takes the action to run when the condition is met, and RemoveListener
        /// undoes that registration.
        /// </summary>
        public abstract void SetupListener(Action onSatisfied);
        public abstract void RemoveListener();
        public abstract void DrawGUI();

        public static TutorialCondition CreateFromJson(JSONObject json)
        {
            // Keys are tested in this order, so a JSON with several keys builds the first match;
            // if none matches, an error is logged and null is returned.
            if (json.ContainsKey("entityExistsInWorld"))
            {
                return new EntityExistsInWorldTutorialCondition(json);
            }
            else if (json.ContainsKey("entityUnlocked"))
            {
                return new EntityUnlockedTutorialCondition(json);
            }
            else if (json.ContainsKey("task"))
            {
                return new TaskTutorialCondition(json);
            }
            else if (json.ContainsKey("quest"))
            {
                return new QuestTutorialCondition(json);
            }
            else if (json.ContainsKey("playerScalar"))
            {
                return new PlayerScalarTutorialCondition(json);
            }
            else if (json.ContainsKey("allDoobersCollected"))
            {
                return new AllDoobersCollectedCondition(json);
            }

            Princess.Utils.Diagnostics.Log.Error("unknown endCondition for tutorial: {0}", json.ToString());
            return null;
        }
    }
}
