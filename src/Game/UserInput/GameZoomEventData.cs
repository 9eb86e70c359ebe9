/*
 * Event payload carrying a single zoom delta, stored unchecked at construction and settable
 * afterwards.
 */
using UnityEngine;
using UnityEngine.EventSystems;


namespace Princess.Game.UserInput
{
	public class GameZoomEventData : BaseEventData
	{
		public GameZoomEventData( EventSystem eventSystem, float delta )
			: base( eventSystem )
		{
			this.delta = delta;
		}

		public float delta { get; set; }
	}
}
