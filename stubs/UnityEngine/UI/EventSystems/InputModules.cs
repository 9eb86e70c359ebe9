// Stand-in for the Unity engine's input modules (BaseInputModule, PointerInputModule, StandaloneInputModule, TouchInputModule): read UnityEngine.Input each frame, raycast, and send pointer events through ExecuteEvents.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	/// <summary>
	/// Base of input modules. The EventSystem on the same object calls Process once per frame.
	/// </summary>
	[RequireComponent(typeof(EventSystem))]
	public abstract class BaseInputModule : UIBehaviour
	{
		/// <summary>Scratch list for raycasts.</summary>
		protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();

		EventSystem m_EventSystem;

		/// <summary>The event system on the same object.</summary>
		protected EventSystem eventSystem
		{
			get
			{
				if (m_EventSystem == null)
				{
					m_EventSystem = GetComponent<EventSystem>();
				}
				return m_EventSystem;
			}
		}

		/// <summary>Runs one frame of input.</summary>
		public abstract void Process();

		/// <summary>Whether the module can run on this platform.</summary>
		public virtual bool IsModuleSupported()
		{
			return true;
		}

		/// <summary>Called when the module becomes the active one.</summary>
		public virtual void ActivateModule()
		{
		}

		/// <summary>Called when the module stops being the active one.</summary>
		public virtual void DeactivateModule()
		{
		}

		/// <summary>Called each frame before Process.</summary>
		public virtual void UpdateModule()
		{
		}

		/// <summary>True when the pointer is over an event-system object.</summary>
		public virtual bool IsPointerOverGameObject(int pointerId)
		{
			return false;
		}

		/// <summary>The first hit with an object, or an empty result.</summary>
		protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
		{
			foreach (RaycastResult candidate in candidates)
			{
				if (candidate.gameObject != null)
				{
					return candidate;
				}
			}
			return new RaycastResult();
		}

		/// <summary>The first object that is a parent of (or equal to) both objects.</summary>
		protected static GameObject FindCommonRoot(GameObject g1, GameObject g2)
		{
			if (g1 == null || g2 == null)
			{
				return null;
			}
			Transform t1 = g1.transform;
			while (t1 != null)
			{
				Transform t2 = g2.transform;
				while (t2 != null)
				{
					if (t1 == t2)
					{
						return t1.gameObject;
					}
					t2 = t2.parent;
				}
				t1 = t1.parent;
			}
			return null;
		}

		/// <summary>Sends exit and enter events as the pointer moves from its old object to a new one.</summary>
		protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
		{
			if (newEnterTarget == null || currentPointerData.pointerEnter == null)
			{
				foreach (GameObject hovered in currentPointerData.hovered.ToArray())
				{
					ExecuteEvents.Execute(hovered, currentPointerData, ExecuteEvents.pointerExitHandler);
				}
				currentPointerData.hovered.Clear();
				if (newEnterTarget == null)
				{
					currentPointerData.pointerEnter = null;
					return;
				}
			}
			if (currentPointerData.pointerEnter == newEnterTarget)
			{
				return;
			}
			GameObject commonRoot = FindCommonRoot(currentPointerData.pointerEnter, newEnterTarget);
			if (currentPointerData.pointerEnter != null)
			{
				Transform t = currentPointerData.pointerEnter.transform;
				while (t != null)
				{
					if (commonRoot != null && commonRoot.transform == t)
					{
						break;
					}
					ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerExitHandler);
					currentPointerData.hovered.Remove(t.gameObject);
					t = t.parent;
				}
			}
			currentPointerData.pointerEnter = newEnterTarget;
			Transform e = newEnterTarget.transform;
			while (e != null && e.gameObject != commonRoot)
			{
				ExecuteEvents.Execute(e.gameObject, currentPointerData, ExecuteEvents.pointerEnterHandler);
				currentPointerData.hovered.Add(e.gameObject);
				e = e.parent;
			}
		}
	}

	/// <summary>
	/// Input module that keeps one PointerEventData per pointer and turns presses, moves and
	/// releases into pointer, click and drag events.
	/// </summary>
	public abstract class PointerInputModule : BaseInputModule
	{
		/// <summary>Pointer id of the left mouse button.</summary>
		public const int kMouseLeftId = -1;

		/// <summary>Pointer id of the right mouse button.</summary>
		public const int kMouseRightId = -2;

		/// <summary>Pointer id of the middle mouse button.</summary>
		public const int kMouseMiddleId = -3;

		/// <summary>Pointer data by pointer id.</summary>
		protected Dictionary<int, PointerEventData> m_PointerData = new Dictionary<int, PointerEventData>();

		readonly MouseState m_MouseState = new MouseState();

		/// <summary>Seconds between two presses that still count as one multi-click.</summary>
		const float ClickInterval = 0.3f;

		/// <summary>Gets (and optionally creates) the data of a pointer. Returns true when it was created.</summary>
		protected bool GetPointerData(int id, out PointerEventData data, bool create)
		{
			if (!m_PointerData.TryGetValue(id, out data) && create)
			{
				data = new PointerEventData(eventSystem)
				{
					pointerId = id
				};
				m_PointerData.Add(id, data);
				return true;
			}
			return false;
		}

		/// <summary>Forgets a pointer.</summary>
		protected void RemovePointerData(PointerEventData data)
		{
			if (data != null)
			{
				m_PointerData.Remove(data.pointerId);
			}
		}

		/// <summary>The data of a pointer, or null.</summary>
		protected PointerEventData GetLastPointerEventData(int id)
		{
			PointerEventData data;
			GetPointerData(id, out data, false);
			return data;
		}

		/// <summary>Forgets every pointer.</summary>
		protected void ClearSelection()
		{
			BaseEventData baseEventData = new BaseEventData(eventSystem);
			foreach (PointerEventData pointer in new List<PointerEventData>(m_PointerData.Values))
			{
				HandlePointerExitAndEnter(pointer, null);
			}
			m_PointerData.Clear();
			if (eventSystem != null)
			{
				eventSystem.SetSelectedGameObject(null, baseEventData);
			}
		}

		/// <summary>Raycasts the pointer and stores the topmost hit as its current raycast.</summary>
		void RaycastPointer(PointerEventData data)
		{
			if (eventSystem != null)
			{
				eventSystem.RaycastAll(data, m_RaycastResultCache);
			}
			else
			{
				m_RaycastResultCache.Clear();
			}
			data.pointerCurrentRaycast = FindFirstRaycast(m_RaycastResultCache);
			m_RaycastResultCache.Clear();
		}

		/// <summary>
		/// Updates the data of a touch from Input: position, delta and raycast. pressed is true for
		/// a new pointer or a touch that began; released for a touch that ended or was cancelled.
		/// </summary>
		protected PointerEventData GetTouchPointerEventData(Touch input, out bool pressed, out bool released)
		{
			PointerEventData data;
			bool created = GetPointerData(input.fingerId, out data, true);
			data.Reset();
			pressed = created || input.phase == TouchPhase.Began;
			released = input.phase == TouchPhase.Canceled || input.phase == TouchPhase.Ended;
			if (created)
			{
				data.position = input.position;
			}
			data.delta = pressed ? Vector2.zero : input.position - data.position;
			data.position = input.position;
			data.button = PointerEventData.InputButton.Left;
			data.scrollDelta = Vector2.zero;
			RaycastPointer(data);
			return data;
		}

		static PointerEventData.FramePressState StateForMouseButton(int buttonId)
		{
			bool pressed = Input.GetMouseButtonDown(buttonId);
			bool released = Input.GetMouseButtonUp(buttonId);
			if (pressed && released)
			{
				return PointerEventData.FramePressState.PressedAndReleased;
			}
			if (pressed)
			{
				return PointerEventData.FramePressState.Pressed;
			}
			if (released)
			{
				return PointerEventData.FramePressState.Released;
			}
			return PointerEventData.FramePressState.NotChanged;
		}

		/// <summary>The mouse state this frame: one pointer per button, all at Input.mousePosition.</summary>
		protected virtual MouseState GetMousePointerEventData(int id)
		{
			PointerEventData leftData;
			bool created = GetPointerData(kMouseLeftId, out leftData, true);
			leftData.Reset();
			Vector2 pos = Input.mousePosition;
			if (created)
			{
				leftData.position = pos;
			}
			leftData.delta = pos - leftData.position;
			leftData.position = pos;
			leftData.scrollDelta = Input.mouseScrollDelta;
			leftData.button = PointerEventData.InputButton.Left;
			RaycastPointer(leftData);

			PointerEventData rightData;
			GetPointerData(kMouseRightId, out rightData, true);
			CopyFromTo(leftData, rightData);
			rightData.button = PointerEventData.InputButton.Right;

			PointerEventData middleData;
			GetPointerData(kMouseMiddleId, out middleData, true);
			CopyFromTo(leftData, middleData);
			middleData.button = PointerEventData.InputButton.Middle;

			m_MouseState.SetButtonState(PointerEventData.InputButton.Left, StateForMouseButton(0), leftData);
			m_MouseState.SetButtonState(PointerEventData.InputButton.Right, StateForMouseButton(1), rightData);
			m_MouseState.SetButtonState(PointerEventData.InputButton.Middle, StateForMouseButton(2), middleData);
			return m_MouseState;
		}

		/// <summary>Copies position, delta, scroll and raycast from one pointer to another.</summary>
		protected void CopyFromTo(PointerEventData from, PointerEventData to)
		{
			to.position = from.position;
			to.delta = from.delta;
			to.scrollDelta = from.scrollDelta;
			to.pointerCurrentRaycast = from.pointerCurrentRaycast;
			to.pointerEnter = from.pointerEnter;
		}

		/// <summary>Sends enter/exit as the pointer moves.</summary>
		protected virtual void ProcessMove(PointerEventData pointerEvent)
		{
			HandlePointerExitAndEnter(pointerEvent, pointerEvent.pointerCurrentRaycast.gameObject);
		}

		static bool ShouldStartDrag(Vector2 pressPos, Vector2 currentPos, float threshold, bool useDragThreshold)
		{
			if (!useDragThreshold)
			{
				return true;
			}
			return (pressPos - currentPos).sqrMagnitude >= threshold * threshold;
		}

		/// <summary>Starts and continues drags of the pressed pointer.</summary>
		protected virtual void ProcessDrag(PointerEventData pointerEvent)
		{
			if (!pointerEvent.IsPointerMoving() || pointerEvent.pointerDrag == null)
			{
				return;
			}
			float threshold = eventSystem != null ? eventSystem.pixelDragThreshold : 5;
			if (!pointerEvent.dragging && ShouldStartDrag(pointerEvent.pressPosition, pointerEvent.position, threshold, pointerEvent.useDragThreshold))
			{
				ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.beginDragHandler);
				pointerEvent.dragging = true;
			}
			if (pointerEvent.dragging)
			{
				if (pointerEvent.pointerPress != pointerEvent.pointerDrag)
				{
					ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);
					pointerEvent.eligibleForClick = false;
					pointerEvent.pointerPress = null;
					pointerEvent.rawPointerPress = null;
				}
				ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.dragHandler);
			}
		}

		/// <summary>Clears the selection when a press lands on something that is not the selected object.</summary>
		protected void DeselectIfSelectionChanged(GameObject currentOverGo, BaseEventData pointerEvent)
		{
			GameObject selectHandlerGO = ExecuteEvents.GetEventHandler<ISelectHandler>(currentOverGo);
			if (eventSystem != null && selectHandlerGO != eventSystem.currentSelectedGameObject)
			{
				eventSystem.SetSelectedGameObject(null, pointerEvent);
			}
		}

		/// <summary>
		/// Sends press events (pointer down, potential drag) and release events (pointer up, click
		/// or drop, end drag). When exitOnRelease is set the pointer also leaves its object on release (touch).
		/// </summary>
		protected void ProcessPress(PointerEventData pointerEvent, bool pressed, bool released, bool exitOnRelease)
		{
			GameObject currentOverGo = pointerEvent.pointerCurrentRaycast.gameObject;
			if (pressed)
			{
				pointerEvent.eligibleForClick = true;
				pointerEvent.delta = Vector2.zero;
				pointerEvent.dragging = false;
				pointerEvent.useDragThreshold = true;
				pointerEvent.pressPosition = pointerEvent.position;
				pointerEvent.pointerPressRaycast = pointerEvent.pointerCurrentRaycast;
				DeselectIfSelectionChanged(currentOverGo, pointerEvent);
				if (exitOnRelease && pointerEvent.pointerEnter != currentOverGo)
				{
					HandlePointerExitAndEnter(pointerEvent, currentOverGo);
					pointerEvent.pointerEnter = currentOverGo;
				}
				GameObject newPressed = ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.pointerDownHandler);
				if (newPressed == null)
				{
					newPressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
				}
				float time = Time.unscaledTime;
				if (newPressed != null && newPressed == pointerEvent.lastPress && time - pointerEvent.clickTime < ClickInterval)
				{
					pointerEvent.clickCount++;
				}
				else
				{
					pointerEvent.clickCount = 1;
				}
				pointerEvent.clickTime = time;
				pointerEvent.pointerPress = newPressed;
				pointerEvent.rawPointerPress = currentOverGo;
				pointerEvent.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(currentOverGo);
				if (pointerEvent.pointerDrag != null)
				{
					ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.initializePotentialDrag);
				}
			}
			if (released)
			{
				ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerUpHandler);
				GameObject pointerUpHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOverGo);
				if (pointerEvent.pointerPress != null && pointerEvent.pointerPress == pointerUpHandler && pointerEvent.eligibleForClick)
				{
					ExecuteEvents.Execute(pointerEvent.pointerPress, pointerEvent, ExecuteEvents.pointerClickHandler);
				}
				else if (pointerEvent.pointerDrag != null && pointerEvent.dragging)
				{
					ExecuteEvents.ExecuteHierarchy(currentOverGo, pointerEvent, ExecuteEvents.dropHandler);
				}
				pointerEvent.eligibleForClick = false;
				pointerEvent.pointerPress = null;
				pointerEvent.rawPointerPress = null;
				if (pointerEvent.pointerDrag != null && pointerEvent.dragging)
				{
					ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.endDragHandler);
				}
				pointerEvent.dragging = false;
				pointerEvent.pointerDrag = null;
				if (exitOnRelease)
				{
					HandlePointerExitAndEnter(pointerEvent, null);
				}
				else if (currentOverGo != pointerEvent.pointerEnter)
				{
					HandlePointerExitAndEnter(pointerEvent, null);
					HandlePointerExitAndEnter(pointerEvent, currentOverGo);
				}
			}
		}

		/// <summary>Runs every touch in Input through press, move and drag. Returns true when there were touches.</summary>
		protected bool ProcessTouchInput()
		{
			int count = Input.touchCount;
			for (int i = 0; i < count; i++)
			{
				Touch touch = Input.GetTouch(i);
				bool pressed;
				bool released;
				PointerEventData pointer = GetTouchPointerEventData(touch, out pressed, out released);
				ProcessPress(pointer, pressed, released, true);
				if (!released)
				{
					ProcessMove(pointer);
					ProcessDrag(pointer);
				}
				else
				{
					RemovePointerData(pointer);
				}
			}
			return count > 0;
		}

		/// <summary>Runs the mouse in Input through press, move, drag and scroll for every button.</summary>
		protected void ProcessMouseInput()
		{
			MouseState mouseData = GetMousePointerEventData(0);
			MouseButtonEventData leftButtonData = mouseData.GetButtonState(PointerEventData.InputButton.Left).eventData;
			ProcessMouseButton(leftButtonData, true);
			ProcessMouseButton(mouseData.GetButtonState(PointerEventData.InputButton.Right).eventData, false);
			ProcessMouseButton(mouseData.GetButtonState(PointerEventData.InputButton.Middle).eventData, false);
			PointerEventData left = leftButtonData.buttonData;
			if (left.IsScrolling())
			{
				GameObject scrollHandler = ExecuteEvents.GetEventHandler<IScrollHandler>(left.pointerCurrentRaycast.gameObject);
				ExecuteEvents.ExecuteHierarchy(scrollHandler, left, ExecuteEvents.scrollHandler);
			}
		}

		void ProcessMouseButton(MouseButtonEventData data, bool move)
		{
			ProcessPress(data.buttonData, data.PressedThisFrame(), data.ReleasedThisFrame(), false);
			if (move)
			{
				ProcessMove(data.buttonData);
			}
			ProcessDrag(data.buttonData);
		}

		/// <summary>Runs the mouse as a single touch (for modules that only know touches).</summary>
		protected void ProcessMouseAsTouch()
		{
			MouseState mouseData = GetMousePointerEventData(0);
			MouseButtonEventData left = mouseData.GetButtonState(PointerEventData.InputButton.Left).eventData;
			ProcessPress(left.buttonData, left.PressedThisFrame(), left.ReleasedThisFrame(), false);
			if (Input.GetMouseButton(0))
			{
				ProcessMove(left.buttonData);
				ProcessDrag(left.buttonData);
			}
		}

		/// <inheritdoc/>
		public override bool IsPointerOverGameObject(int pointerId)
		{
			PointerEventData data = GetLastPointerEventData(pointerId);
			return data != null && data.pointerEnter != null;
		}

		/// <inheritdoc/>
		public override void DeactivateModule()
		{
			base.DeactivateModule();
			ClearSelection();
		}

		/// <summary>
		/// What happened to one mouse button this frame, with its pointer data.
		/// </summary>
		public class MouseButtonEventData
		{
			/// <summary>Press state this frame.</summary>
			public PointerEventData.FramePressState buttonState;

			/// <summary>The pointer data of the button.</summary>
			public PointerEventData buttonData;

			/// <summary>True when the button went down this frame.</summary>
			public bool PressedThisFrame()
			{
				return buttonState == PointerEventData.FramePressState.Pressed || buttonState == PointerEventData.FramePressState.PressedAndReleased;
			}

			/// <summary>True when the button went up this frame.</summary>
			public bool ReleasedThisFrame()
			{
				return buttonState == PointerEventData.FramePressState.Released || buttonState == PointerEventData.FramePressState.PressedAndReleased;
			}
		}

		/// <summary>
		/// One mouse button and its event data.
		/// </summary>
		protected class ButtonState
		{
			PointerEventData.InputButton m_Button = PointerEventData.InputButton.Left;
			MouseButtonEventData m_EventData;

			/// <summary>The button.</summary>
			public PointerEventData.InputButton button
			{
				get { return m_Button; }
				set { m_Button = value; }
			}

			/// <summary>The button's state and pointer data.</summary>
			public MouseButtonEventData eventData
			{
				get { return m_EventData; }
				set { m_EventData = value; }
			}
		}

		/// <summary>
		/// The state of every mouse button this frame.
		/// </summary>
		protected class MouseState
		{
			readonly List<ButtonState> m_TrackedButtons = new List<ButtonState>();

			/// <summary>The state of a button (created on first use).</summary>
			public ButtonState GetButtonState(PointerEventData.InputButton button)
			{
				foreach (ButtonState state in m_TrackedButtons)
				{
					if (state.button == button)
					{
						return state;
					}
				}
				ButtonState created = new ButtonState
				{
					button = button,
					eventData = new MouseButtonEventData()
				};
				m_TrackedButtons.Add(created);
				return created;
			}

			/// <summary>Sets the state and pointer data of a button.</summary>
			public void SetButtonState(PointerEventData.InputButton button, PointerEventData.FramePressState stateForMouseButton, PointerEventData data)
			{
				ButtonState state = GetButtonState(button);
				state.eventData.buttonState = stateForMouseButton;
				state.eventData.buttonData = data;
			}
		}
	}

	/// <summary>
	/// Input module for mouse and touch: each frame it sends events for every touch in Input,
	/// or, when there are none, for the mouse.
	/// </summary>
	public class StandaloneInputModule : PointerInputModule
	{
		/// <summary>Sends the per-frame update to the selected object.</summary>
		protected bool SendUpdateEventToSelectedObject()
		{
			if (eventSystem == null || eventSystem.currentSelectedGameObject == null)
			{
				return false;
			}
			BaseEventData data = new BaseEventData(eventSystem);
			ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, data, ExecuteEvents.updateSelectedHandler);
			return data.used;
		}

		/// <inheritdoc/>
		public override void Process()
		{
			SendUpdateEventToSelectedObject();
			if (!ProcessTouchInput())
			{
				ProcessMouseInput();
			}
		}
	}

	/// <summary>
	/// Input module for touch screens; without touches it treats the left mouse button as a finger.
	/// </summary>
	public class TouchInputModule : PointerInputModule
	{
		/// <inheritdoc/>
		public override void Process()
		{
			if (!ProcessTouchInput())
			{
				ProcessMouseAsTouch();
			}
		}
	}
}
