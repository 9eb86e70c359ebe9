// Stand-in for the Unity engine's ExecuteEvents: delivers an event to the handler components of a GameObject or of its nearest handling parent.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	/// <summary>
	/// Sends events to the components of a GameObject that implement a handler interface.
	/// Disabled behaviours (and behaviours on inactive objects) do not receive events.
	/// An exception thrown by a handler is logged and does not stop the other handlers.
	/// </summary>
	public static class ExecuteEvents
	{
		/// <summary>Calls one handler with the event data.</summary>
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

		/// <summary>Casts event data to the type a handler needs; throws when it is of another type.</summary>
		public static T ValidateEventData<T>(BaseEventData data) where T : class
		{
			T result = data as T;
			if (result == null)
			{
				throw new ArgumentException(string.Format("Invalid type: {0} passed to event expecting {1}", data == null ? "null" : data.GetType().ToString(), typeof(T)));
			}
			return result;
		}

		/// <summary>Pointer entered.</summary>
		public static EventFunction<IPointerEnterHandler> pointerEnterHandler
		{
			get { return (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Pointer left.</summary>
		public static EventFunction<IPointerExitHandler> pointerExitHandler
		{
			get { return (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Pointer pressed.</summary>
		public static EventFunction<IPointerDownHandler> pointerDownHandler
		{
			get { return (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Pointer released.</summary>
		public static EventFunction<IPointerUpHandler> pointerUpHandler
		{
			get { return (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Pointer clicked.</summary>
		public static EventFunction<IPointerClickHandler> pointerClickHandler
		{
			get { return (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Drag may start.</summary>
		public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag
		{
			get { return (h, d) => h.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Drag started.</summary>
		public static EventFunction<IBeginDragHandler> beginDragHandler
		{
			get { return (h, d) => h.OnBeginDrag(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Drag moved.</summary>
		public static EventFunction<IDragHandler> dragHandler
		{
			get { return (h, d) => h.OnDrag(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Drag ended.</summary>
		public static EventFunction<IEndDragHandler> endDragHandler
		{
			get { return (h, d) => h.OnEndDrag(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Dropped.</summary>
		public static EventFunction<IDropHandler> dropHandler
		{
			get { return (h, d) => h.OnDrop(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Scrolled.</summary>
		public static EventFunction<IScrollHandler> scrollHandler
		{
			get { return (h, d) => h.OnScroll(ValidateEventData<PointerEventData>(d)); }
		}

		/// <summary>Per-frame update of the selected object.</summary>
		public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler
		{
			get { return (h, d) => h.OnUpdateSelected(d); }
		}

		/// <summary>Selected.</summary>
		public static EventFunction<ISelectHandler> selectHandler
		{
			get { return (h, d) => h.OnSelect(d); }
		}

		/// <summary>Deselected.</summary>
		public static EventFunction<IDeselectHandler> deselectHandler
		{
			get { return (h, d) => h.OnDeselect(d); }
		}

		static bool ShouldSendToComponent(Component component)
		{
			Behaviour behaviour = component as Behaviour;
			if (behaviour != null)
			{
				return behaviour.isActiveAndEnabled;
			}
			return component != null;
		}

		static List<T> GetEventList<T>(GameObject go) where T : IEventSystemHandler
		{
			List<T> results = new List<T>();
			if (go == null)
			{
				return results;
			}
			foreach (Component component in go.GetComponents<Component>())
			{
				if (component is T && ShouldSendToComponent(component))
				{
					results.Add((T)(object)component);
				}
			}
			return results;
		}

		/// <summary>
		/// Calls the functor on every live handler of type T on the target.
		/// Returns true when at least one handler was found.
		/// </summary>
		public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
		{
			List<T> handlers = GetEventList<T>(target);
			foreach (T handler in handlers)
			{
				try
				{
					functor(handler, eventData);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
			return handlers.Count > 0;
		}

		/// <summary>
		/// Sends the event to the first object, from root upwards through its parents, that handles it.
		/// Returns that object, or null.
		/// </summary>
		public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
		{
			if (root == null)
			{
				return null;
			}
			Transform t = root.transform;
			while (t != null)
			{
				GameObject go = t.gameObject;
				if (Execute(go, eventData, callbackFunction))
				{
					return go;
				}
				t = t.parent;
			}
			return null;
		}

		/// <summary>True when the object has a live handler of type T.</summary>
		public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
		{
			return GetEventList<T>(go).Count > 0;
		}

		/// <summary>The object, from root upwards, that would handle events of type T; null if none.</summary>
		public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
		{
			if (root == null)
			{
				return null;
			}
			Transform t = root.transform;
			while (t != null)
			{
				if (CanHandleEvent<T>(t.gameObject))
				{
					return t.gameObject;
				}
				t = t.parent;
			}
			return null;
		}
	}
}
