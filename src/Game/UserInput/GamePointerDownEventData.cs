/*
 * Event payload carrying the screen position and matching ground-plane point of a pointer press,
 * built on the event system's base event data.
 */
using UnityEngine;
using UnityEngine.EventSystems;


namespace Princess.Game.UserInput
{
	public class GamePointerDownEventData : BaseEventData
	{
		public GamePointerDownEventData(EventSystem eventSystem, Vector2 screenPosition, Vector3 groundPosition )
			: base( eventSystem )
		{
			this.groundPosition = groundPosition;
			this.position = screenPosition;
		}

		public Vector3 groundPosition { get; set; }

		public Vector2 position { get; set; }
	}
}
