/*
 * Tutorial end condition that holds once the location reports an unlocked entity for the
 * configured uid. It is re-evaluated only on character-unlocked events, and the callback runs on
 * each such event while the condition holds.
 */
using Boomlagoon.JSON;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.GUI;
using UnityEngine;

namespace Princess.Game.Player.Module.TutorialModule
{
    public class EntityUnlockedTutorialCondition : TutorialCondition
    {
        private string entityUid;

        /// <summary>
        /// Handler id for CHARACTER_UNLOCKED; 0 means nothing is registered, and RemoveListener
        /// then does nothing.
        /// </summary>
        private int listenerCharacterUnlocked = 0;

        public EntityUnlockedTutorialCondition(JSONObject json)
        {
            entityUid = (string)json["entityUnlocked"];
        }
        override public bool IsSatisfied()
        {
            Location location = Service.Get<Location>();
            // Without a location service nothing can be found unlocked, so the condition is false.
            if (location == null) { return false; }
            // Only whether an entity exists matters; which unlocked entity comes back is not
            // looked at.
            Entity entity = location.GetFirstUnlockedEntity(entityUid);
            return (entity != null);
        }

        public override void SetupListener(System.Action onSatisfied)
        {
            listenerCharacterUnlocked = Service.Get<GameEvents>().AddEventHandler(GameEventType.CHARACTER_UNLOCKED, (args) => { if (IsSatisfied()) onSatisfied(); });
        }
        public override void RemoveListener()
        {
            if (listenerCharacterUnlocked != 0)
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.CHARACTER_UNLOCKED, listenerCharacterUnlocked);
                listenerCharacterUnlocked = 0;
            }
        }

        public override void DrawGUI()
        {
            DebugGUI.ToggleField("  entityUnlocked", IsSatisfied());
            DebugGUI.Field("    entityUid", entityUid);
        }

    }
}
