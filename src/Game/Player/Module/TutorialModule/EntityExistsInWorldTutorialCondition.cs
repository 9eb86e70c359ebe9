/*
 * Tutorial end condition that holds when the location has an entity of the configured uid that the
 * player is not editing, optionally on one exact tile. IsSatisfied is re-run on entity-added and
 * edit-mode events, so both an entity being added to the world and a change in editing can
 * complete it. SetupListener registers both handlers, and RemoveListener unregisters each one that
 * is set and resets its id to 0.
 */
using Boomlagoon.JSON;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.GUI;
using System.Linq;
using UnityEngine;

namespace Princess.Game.Player.Module.TutorialModule
{
    public class EntityExistsInWorldTutorialCondition : TutorialCondition
    {
        private string entityUid;
        /// <summary>
        /// True only when the JSON has an "atTile" key; targetTilePosition is compared only in that
        /// case.
        /// </summary>
        private bool hasTargetPosition;
        private Vector2 targetTilePosition;

        private int listenerEntityAddedToWorld = 0;
        private int listenerEditMode = 0;

        public EntityExistsInWorldTutorialCondition(JSONObject json)
        {
            entityUid = (string)json["entityExistsInWorld"];

            hasTargetPosition = json.ContainsKey("atTile");
            targetTilePosition = (Vector2)json["atTile"];
        }
        override public bool IsSatisfied() 
        {
            Location location = Service.Get<Location>();
            if (location == null) { return false; }
            // All entity ids for this uid; null or an empty set means none exists, so the
            // condition fails.
            System.Collections.Generic.HashSet<int> entityIds = location.GetEntities(entityUid);
            if (entityIds == null || entityIds.Count <= 0) { return false; }

            GamePlayer gamePlayer = Service.Get<GamePlayer>();

            foreach (int entityId in entityIds)
            {
                Entity entity = location.GetEntity(entityId);
                if (entity != null)
                {
                    // An entity that is the player's current edit target does not count yet; the
                    // EDIT_MODE listener re-checks on edit-mode events.
                    if (gamePlayer != null && gamePlayer.EditTarget == entity) { continue; }
                    // The tile must match exactly: with atTile (5,6), an entity at (3,4) is
                    // skipped and the loop goes on, while one at (5,6) satisfies the check.
                    if (hasTargetPosition && entity.Tile != targetTilePosition) { continue; }
                    return true;
                }
            }
            return false;
        }

        public override void SetupListener(System.Action onSatisfied)
        {
            listenerEntityAddedToWorld = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_ADDED_TO_WORLD, (args) => { if (IsSatisfied()) onSatisfied(); });
            listenerEditMode = Service.Get<GameEvents>().AddEventHandler(GameEventType.EDIT_MODE, (args) => { if (IsSatisfied()) onSatisfied(); });
        }
        public override void RemoveListener()
        {
            if (listenerEntityAddedToWorld != 0)
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_ADDED_TO_WORLD, listenerEntityAddedToWorld);
                listenerEntityAddedToWorld = 0;
            }
            if (listenerEditMode != 0)
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.EDIT_MODE, listenerEditMode);
                listenerEditMode = 0;
            }
        }

        public override void DrawGUI()
        {
            DebugGUI.ToggleField("  entityExistsInWorld", IsSatisfied());
            DebugGUI.Field("    entityUid", entityUid);
            if (hasTargetPosition)
            {
                DebugGUI.Field("    atTile", targetTilePosition.ToString());
            }
        }

    }
}
