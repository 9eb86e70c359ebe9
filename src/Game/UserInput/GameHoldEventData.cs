/*
 * Carries one hold report to game hold handlers: screen and ground-plane positions, and holdTime,
 * which the input modules send as seconds held beyond their holdThreshold, so it starts near zero.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Princess.Game.UserInput
{
    public class GameHoldEventData : BaseEventData
    {
        public GameHoldEventData(EventSystem eventSystem, Vector2 screenPosition, float holdTime, Vector3 groundPosition)
            : base (eventSystem)
        {
            this.position = screenPosition;
            this.groundPosition = groundPosition;
            this.holdTime = holdTime;
        }

        public Vector2 position { get; set; }
        public Vector3 groundPosition { get; set; }
        public float holdTime { get; set; }
    }
}
