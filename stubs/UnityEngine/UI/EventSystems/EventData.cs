// Stand-in for the Unity engine's event data classes (AbstractEventData, BaseEventData, PointerEventData) and RaycastResult.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	/// <summary>
	/// Event data with a "used" flag.
	/// </summary>
	public abstract class AbstractEventData
	{
		/// <summary>Whether a handler marked the event as used.</summary>
		protected bool m_Used;

		/// <summary>Clears the used flag.</summary>
		public virtual void Reset()
		{
			m_Used = false;
		}

		/// <summary>True once a handler used the event.</summary>
		public virtual bool used
		{
			get { return m_Used; }
		}
	}

	/// <summary>
	/// Event data tied to an event system.
	/// </summary>
	public class BaseEventData : AbstractEventData
	{
		readonly EventSystem m_EventSystem;

		/// <summary>Creates event data for the given event system (may be null).</summary>
		public BaseEventData(EventSystem eventSystem)
		{
			m_EventSystem = eventSystem;
		}

		/// <summary>The event system's selected object.</summary>
		public GameObject selectedObject
		{
			get { return m_EventSystem != null ? m_EventSystem.currentSelectedGameObject : null; }
			set
			{
				if (m_EventSystem != null)
				{
					m_EventSystem.SetSelectedGameObject(value, this);
				}
			}
		}
	}

	/// <summary>
	/// The state of one pointer (mouse button or finger).
	/// </summary>
	public class PointerEventData : BaseEventData
	{
		/// <summary>Mouse buttons.</summary>
		public enum InputButton
		{
			Left = 0,
			Right = 1,
			Middle = 2
		}

		/// <summary>What happened to a button this frame.</summary>
		public enum FramePressState
		{
			Pressed,
			Released,
			PressedAndReleased,
			NotChanged
		}

		GameObject m_PointerPress;

		/// <summary>Creates pointer data for the given event system.</summary>
		public PointerEventData(EventSystem eventSystem) : base(eventSystem)
		{
			eligibleForClick = false;
			pointerId = -1;
			position = Vector2.zero;
			delta = Vector2.zero;
			pressPosition = Vector2.zero;
			clickTime = 0f;
			clickCount = 0;
			scrollDelta = Vector2.zero;
			useDragThreshold = true;
			dragging = false;
			button = InputButton.Left;
			hovered = new List<GameObject>();
		}

		/// <summary>The object the pointer is over.</summary>
		public GameObject pointerEnter { get; set; }

		/// <summary>The previous pointerPress.</summary>
		public GameObject lastPress { get; private set; }

		/// <summary>The object pressed, whether or not it handles the press.</summary>
		public GameObject rawPointerPress { get; set; }

		/// <summary>The object being dragged.</summary>
		public GameObject pointerDrag { get; set; }

		/// <summary>The raycast under the pointer now.</summary>
		public RaycastResult pointerCurrentRaycast { get; set; }

		/// <summary>The raycast under the pointer at press time.</summary>
		public RaycastResult pointerPressRaycast { get; set; }

		/// <summary>Objects the pointer is hovering, innermost first.</summary>
		public List<GameObject> hovered;

		/// <summary>Whether a release now would be a click.</summary>
		public bool eligibleForClick { get; set; }

		/// <summary>Pointer id (negative for mouse buttons, finger id for touches).</summary>
		public int pointerId { get; set; }

		/// <summary>Screen position.</summary>
		public Vector2 position { get; set; }

		/// <summary>Movement since last frame.</summary>
		public Vector2 delta { get; set; }

		/// <summary>Screen position of the last press.</summary>
		public Vector2 pressPosition { get; set; }

		/// <summary>Time of the last click.</summary>
		public float clickTime { get; set; }

		/// <summary>Number of quick clicks in a row.</summary>
		public int clickCount { get; set; }

		/// <summary>Scroll amount this frame.</summary>
		public Vector2 scrollDelta { get; set; }

		/// <summary>Whether a drag must pass the threshold to start.</summary>
		public bool useDragThreshold { get; set; }

		/// <summary>Whether a drag is in progress.</summary>
		public bool dragging { get; set; }

		/// <summary>The button this data is for.</summary>
		public InputButton button { get; set; }

		/// <summary>The object that received the press; setting it moves the old value to lastPress.</summary>
		public GameObject pointerPress
		{
			get { return m_PointerPress; }
			set
			{
				if (ReferenceEquals(m_PointerPress, value))
				{
					return;
				}
				lastPress = m_PointerPress;
				m_PointerPress = value;
			}
		}

		/// <summary>Camera of the raycaster hit at press time.</summary>
		public Camera pressEventCamera
		{
			get { return pointerPressRaycast.module == null ? null : pointerPressRaycast.module.eventCamera; }
		}

		/// <summary>True when the pointer moved this frame.</summary>
		public bool IsPointerMoving()
		{
			return delta.sqrMagnitude > 0f;
		}

		/// <summary>True when there was scroll input this frame.</summary>
		public bool IsScrolling()
		{
			return scrollDelta.sqrMagnitude > 0f;
		}

		/// <inheritdoc/>
		public override string ToString()
		{
			return "<PointerEventData id=" + pointerId + " pos=" + position + " delta=" + delta + " press=" + pressPosition + " enter=" + (pointerEnter == null ? "null" : pointerEnter.name) + " pressObj=" + (pointerPress == null ? "null" : pointerPress.name) + " dragging=" + dragging + ">";
		}
	}

	/// <summary>
	/// One hit of an event-system raycast.
	/// </summary>
	public struct RaycastResult
	{
		GameObject m_GameObject;

		/// <summary>The raycaster that produced the hit.</summary>
		public BaseRaycaster module;

		/// <summary>Distance from the camera.</summary>
		public float distance;

		/// <summary>Position in the raycast result list.</summary>
		public float index;

		/// <summary>Draw depth of the hit graphic (higher is on top).</summary>
		public int depth;

		/// <summary>Sorting layer of the hit.</summary>
		public int sortingLayer;

		/// <summary>Sorting order of the hit.</summary>
		public int sortingOrder;

		/// <summary>World position of the hit.</summary>
		public Vector3 worldPosition;

		/// <summary>World normal of the hit.</summary>
		public Vector3 worldNormal;

		/// <summary>Screen position of the hit.</summary>
		public Vector2 screenPosition;

		/// <summary>The object hit.</summary>
		public GameObject gameObject
		{
			get { return m_GameObject; }
			set { m_GameObject = value; }
		}

		/// <summary>True when the hit has a live module and object.</summary>
		public bool isValid
		{
			get { return module != null && gameObject != null; }
		}

		/// <inheritdoc/>
		public override string ToString()
		{
			return isValid ? "Name: " + gameObject.name + " module: " + module.name + " depth: " + depth + " distance: " + distance : "";
		}
	}
}
