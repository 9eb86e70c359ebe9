// Stand-in for the Unity engine's Selectable, Button, Toggle and ToggleGroup: interactable state and click/value events that fire only when the control is active and interactable.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	/// <summary>
	/// Base of controls the user can press and select. A control is interactable when its own
	/// flag is set and no enabled CanvasGroup above it (up to one with ignoreParentGroups) forbids it.
	/// </summary>
	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		bool m_Interactable = true;

		/// <summary>Whether the control accepts input.</summary>
		public bool interactable
		{
			get { return m_Interactable; }
			set
			{
				if (m_Interactable == value)
				{
					return;
				}
				m_Interactable = value;
				if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject && !EventSystem.current.alreadySelecting)
				{
					EventSystem.current.SetSelectedGameObject(null);
				}
			}
		}

		/// <summary>Whether the pointer is over the control.</summary>
		protected bool isPointerInside { get; set; }

		/// <summary>Whether the pointer is pressing the control.</summary>
		protected bool isPointerDown { get; set; }

		/// <summary>Whether the control is the selected object.</summary>
		protected bool hasSelection { get; set; }

		/// <summary>True when the flag is set and the parent CanvasGroups allow interaction.</summary>
		public virtual bool IsInteractable()
		{
			return m_Interactable && GroupsAllowInteraction();
		}

		bool GroupsAllowInteraction()
		{
			Transform t = transform;
			while (t != null)
			{
				foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
				{
					if (!group.enabled)
					{
						continue;
					}
					if (!group.interactable)
					{
						return false;
					}
					if (group.ignoreParentGroups)
					{
						return true;
					}
				}
				t = t.parent;
			}
			return true;
		}

		/// <summary>Makes this the event system's selected object.</summary>
		public virtual void Select()
		{
			EventSystem system = EventSystem.current;
			if (system == null || system.alreadySelecting)
			{
				return;
			}
			system.SetSelectedGameObject(gameObject);
		}

		/// <summary>Press: selects the control when it is interactable.</summary>
		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			if (IsInteractable() && EventSystem.current != null)
			{
				EventSystem.current.SetSelectedGameObject(gameObject, eventData);
			}
			isPointerDown = true;
		}

		/// <summary>Release.</summary>
		public virtual void OnPointerUp(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			isPointerDown = false;
		}

		/// <summary>Pointer entered.</summary>
		public virtual void OnPointerEnter(PointerEventData eventData)
		{
			isPointerInside = true;
		}

		/// <summary>Pointer left.</summary>
		public virtual void OnPointerExit(PointerEventData eventData)
		{
			isPointerInside = false;
		}

		/// <summary>Became selected.</summary>
		public virtual void OnSelect(BaseEventData eventData)
		{
			hasSelection = true;
		}

		/// <summary>Lost the selection.</summary>
		public virtual void OnDeselect(BaseEventData eventData)
		{
			hasSelection = false;
		}

		/// <inheritdoc/>
		protected override void OnDisable()
		{
			isPointerInside = false;
			isPointerDown = false;
			hasSelection = false;
			base.OnDisable();
		}
	}

	/// <summary>
	/// A button: a click (pointer, submit, or the host's Click) invokes onClick when the button is
	/// active and interactable.
	/// </summary>
	public class Button : Selectable, IPointerClickHandler, ISubmitHandler
	{
		/// <summary>
		/// The click event.
		/// </summary>
		[Serializable]
		public class ButtonClickedEvent : UnityEvent
		{
		}

		ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

		/// <summary>Invoked on click.</summary>
		public ButtonClickedEvent onClick
		{
			get { return m_OnClick; }
			set { m_OnClick = value; }
		}

		/// <summary>
		/// Clicks the button as the player would: invokes onClick only when the button is enabled,
		/// on an active object and interactable. Returns true when onClick was invoked.
		/// </summary>
		public bool Click()
		{
			if (!IsActive() || !IsInteractable())
			{
				return false;
			}
			m_OnClick.Invoke();
			return true;
		}

		/// <summary>Left click invokes onClick.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			Click();
		}

		/// <summary>Submit invokes onClick.</summary>
		public virtual void OnSubmit(BaseEventData eventData)
		{
			Click();
		}
	}

	/// <summary>
	/// An on/off control. Changing isOn invokes onValueChanged; a group keeps at most one member on.
	/// </summary>
	public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
	{
		/// <summary>
		/// The value-changed event.
		/// </summary>
		[Serializable]
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		bool m_IsOn;
		ToggleGroup m_Group;

		/// <summary>Invoked with the new value when isOn changes.</summary>
		public ToggleEvent onValueChanged = new ToggleEvent();

		/// <summary>Whether the toggle is on; setting a new value invokes onValueChanged.</summary>
		public bool isOn
		{
			get { return m_IsOn; }
			set { Set(value, true); }
		}

		void Set(bool value, bool sendCallback)
		{
			if (m_IsOn == value)
			{
				return;
			}
			m_IsOn = value;
			if (m_Group != null && IsActive())
			{
				if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
				{
					m_IsOn = true;
					m_Group.NotifyToggleOn(this);
				}
			}
			if (sendCallback)
			{
				onValueChanged.Invoke(m_IsOn);
			}
		}

		/// <summary>
		/// Flips the toggle as the player would, only when it is active and interactable.
		/// Returns true when it was flipped.
		/// </summary>
		public bool Click()
		{
			if (!IsActive() || !IsInteractable())
			{
				return false;
			}
			isOn = !isOn;
			return true;
		}

		/// <summary>Left click flips the toggle.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			Click();
		}

		/// <summary>Submit flips the toggle.</summary>
		public virtual void OnSubmit(BaseEventData eventData)
		{
			Click();
		}

		/// <inheritdoc/>
		protected override void OnEnable()
		{
			base.OnEnable();
			if (m_Group != null)
			{
				m_Group.RegisterToggle(this);
				if (m_IsOn)
				{
					m_Group.NotifyToggleOn(this);
				}
			}
		}

		/// <inheritdoc/>
		protected override void OnDisable()
		{
			if (m_Group != null)
			{
				m_Group.UnregisterToggle(this);
			}
			base.OnDisable();
		}
	}

	/// <summary>
	/// Keeps at most one of its toggles on.
	/// </summary>
	public class ToggleGroup : UIBehaviour
	{
		readonly List<Toggle> m_Toggles = new List<Toggle>();

		/// <summary>Whether all toggles may be off.</summary>
		public bool allowSwitchOff { get; set; }

		internal void RegisterToggle(Toggle toggle)
		{
			if (!m_Toggles.Contains(toggle))
			{
				m_Toggles.Add(toggle);
			}
		}

		internal void UnregisterToggle(Toggle toggle)
		{
			m_Toggles.Remove(toggle);
		}

		/// <summary>Turns every other toggle of the group off.</summary>
		public void NotifyToggleOn(Toggle toggle)
		{
			foreach (Toggle other in m_Toggles.ToArray())
			{
				if (other != toggle)
				{
					other.isOn = false;
				}
			}
		}

		/// <summary>True when a toggle of the group is on.</summary>
		public bool AnyTogglesOn()
		{
			foreach (Toggle t in m_Toggles)
			{
				if (t.isOn)
				{
					return true;
				}
			}
			return false;
		}
	}
}
