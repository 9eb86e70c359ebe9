/*
 * Tutorial step in which the player places an objective entity, optionally at a fixed tile. Start
 * finds the entity or waits for ENTITY_CREATED, then puts the player's footprint object on it.
 * With a target tile, it also places a guidance footprint there and moves the camera to it.
 * TileHasCollision and DoesTargetEntityAlreadyExistInWorld answer placement questions against that
 * tile, and End disposes the guidance footprint and the creation listener.
 */
namespace Princess.Game.Player.Module.TutorialModule
{
    using Boomlagoon.JSON;
    using Princess.Game.Cameras;
    using Princess.Game.Data;
    using Princess.Game.Events;
    using Princess.Game.World;
    using Princess.Utils;
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    public class PlaceEntityAtLocationSegment : TutorialSegment
    {
        /// <summary>
        /// Set in Start or by the creation listener and cleared in End; while it is null, the
        /// collision check blocks no tile.
        /// </summary>
        private Entity objectiveBuilding;
        private int entityCreatedListenerId;
        private int editModeListenerId;
        private FootprintObject guidanceTarget;
        /// <summary>
        /// True only when the segment JSON has a "tile" key; without one, the entity may be placed
        /// anywhere.
        /// </summary>
        private bool hasTargetPosition = false;
        private Vector2 targetTilePosition;

        public override TutorialType Type { get { return TutorialType.PlaceEntityAtLocation; } }
        public override bool AllowAdvancedEditMode { get { return false; } }

        protected override void Start()
        {
            base.Start();

            objectiveBuilding = Service.Get<Location>().GetFirstEntity(Objective);
            if (objectiveBuilding != null)
            {
                OnObjectiveBuildingLoaded();
            }
            else
            {
                // Must wait for entity to be builtObjective
                entityCreatedListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_CREATED,
                delegate(object[] args)
                {
                    Entity e = args[0] as Entity;
                    if (e != null && e.UID == Objective)
                    {
                        objectiveBuilding = e;
                        OnObjectiveBuildingLoaded();
                        Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_CREATED, entityCreatedListenerId);
                        entityCreatedListenerId = 0;
                    }
                }
            );
            }
        }

        private void OnObjectiveBuildingLoaded()
        {
            FootprintObject fp = Service.Get<GamePlayer>().FootprintObject;
            // The player's own footprint object is placed on the building before any guidance
            // footprint exists.
            fp.Place(objectiveBuilding, true);
            if (hasTargetPosition)
            {
                CreateGuidanceTargetFootprint();
            }
        }

        public override void End()
        {
            DestroyGuidanceTargetFootprint();
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_CREATED, entityCreatedListenerId);
            entityCreatedListenerId = 0;
            objectiveBuilding = null;
            base.End();
        }

        private void CreateGuidanceTargetFootprint()
        {
            if (guidanceTarget == null)
            {
                // Built from the player's footprint object only once and then reused, positioned
                // at the world position of the target tile.
                guidanceTarget = new FootprintObject(Service.Get<GamePlayer>().FootprintObject);
                guidanceTarget.Name = string.Format("PlaceEntityAtLocationGuidance");
                guidanceTarget.Position = GameWorld.GetWorldPosition(targetTilePosition);
            }
            guidanceTarget.Place(objectiveBuilding, false);

            // The camera aims at the guidance footprint's middle cell: a 3 by 4 footprint gives
            // cell (1, 2) after integer division.
            var x = (int)objectiveBuilding.Footprint.x / 2;
            var y = (int)objectiveBuilding.Footprint.y / 2;
            Vector3 cameraPos = guidanceTarget.GetCellPosition(x, y);
            Service.Get<LocationCamera>().MoveTo(cameraPos);
        }
        
        private void DestroyGuidanceTargetFootprint()
        {
            if (guidanceTarget != null)
            {
                guidanceTarget.Dispose();
                guidanceTarget = null;
            }
        }
        
        public bool TileHasCollision(Vector2 tile)
        {
            if (objectiveBuilding == null)
            {
                // With no building or no target tile, no tile is blocked.
                return false;
            }
            if(!hasTargetPosition)
            {
                return false;
            }

            // A tile collides when it lies outside the footprint-sized rectangle that starts at
            // the target tile; for target (10, 5) and footprint 2 by 3, x 10 to 11 and y 5 to 7
            // are free, and (12, 5) collides.
            return (tile.x < targetTilePosition.x || tile.y < targetTilePosition.y ||
                tile.x >= targetTilePosition.x + objectiveBuilding.Footprint.x || tile.y >= targetTilePosition.y + objectiveBuilding.Footprint.y);
        }
        
        public bool DoesTargetEntityAlreadyExistInWorld()
        {
            Location location = Service.Get<Location>();
            if (location == null)
            {
                return false;
            }
            HashSet<int> buildings = location.GetEntities(Objective);
            if (buildings == null || buildings.Count == 0)
            {
                return false;
            }
            
            // Without a target tile, any existing instance counts; with one, an instance must sit
            // exactly on that tile.
            if (!hasTargetPosition)
            {
                return true;
            }
            
            foreach (int id in buildings)
            {
                Entity building = location.GetEntity(id);
                if (building == null)
                {
                    continue;
                }
                if (building.Tile == targetTilePosition)
                {
                    return true;
                }
            }
            return false;
        }

        public override void FromJson(JSONObject json)
        {
            base.FromJson(json);

            Type = TutorialType.PlaceEntityAtLocation;
            // The presence of the key decides whether there is a target; the tile value is read
            // either way.
            hasTargetPosition = json.ContainsKey("tile");
            targetTilePosition = (Vector2)json["tile"];
        }

        public override JSONObject ToJson()
        {
            JSONObject jsonSegment = base.ToJson();
            // The tile is written only when one was read, so a round trip leaves segments without
            // a target free of the key.
            if (hasTargetPosition)
            {
                jsonSegment["tile"] = targetTilePosition;
            }
            return jsonSegment;
        }
    }
}
