/*
 * Carries one drag step to game drag handlers: screen press and current positions plus two
 * ground-plane points. Both input modules fill groundPressPosition from the previous drag sample's
 * screen point, not from the original press.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Princess.Game.UserInput
{
    public class GameDragEventData : BaseEventData
    {
        public GameDragEventData(EventSystem eventSystem, Vector2 pressPosition, Vector2 screenPosition, Vector3 groundPosition, Vector3 groundPressPosition)
            : base (eventSystem)
        {
            this.groundPosition = groundPosition;
            this.position = screenPosition;
            this.pressPosition = pressPosition;
            this.groundPressPosition = groundPressPosition;
        }

        public Vector3 groundPosition { get; set; }
        public Vector2 position { get; set; }
        public Vector3 groundPressPosition { get; set; }
        public Vector2 pressPosition { get; set; }
    }
}
