/*
 * Event payload for a pointer release that carries the touch index plus screen and ground
 * positions, each stored as given and settable afterwards.
 */
using UnityEngine;
using UnityEngine.EventSystems;


namespace Princess.Game.UserInput
{
	public class GamePointerUpEventData : BaseEventData
	{
		public GamePointerUpEventData( EventSystem eventSystem, int touch, Vector2 screenPosition, Vector3 groundPos )
			: base( eventSystem )
		{
			this.position = screenPosition;
			this.groundPosition = groundPos;
			TouchIndex = touch;
		}

		public int TouchIndex { get; set; }

		public Vector2 position { get; set; }

		public Vector3 groundPosition { get; set; }
	}
}
