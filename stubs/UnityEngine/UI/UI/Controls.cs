// Stand-in for the Unity engine's Slider and InputField: clamped values and text with their value-changed and end-edit events.
using System;
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	/// <summary>
	/// A value between minValue and maxValue. Setting a new value invokes onValueChanged.
	/// Pressing or dragging on the slider moves the value to the pointer.
	/// </summary>
	public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
	{
		/// <summary>Direction the value grows in.</summary>
		public enum Direction
		{
			LeftToRight,
			RightToLeft,
			BottomToTop,
			TopToBottom
		}

		/// <summary>
		/// The value-changed event.
		/// </summary>
		[Serializable]
		public class SliderEvent : UnityEvent<float>
		{
		}

		float m_MinValue;
		float m_MaxValue = 1f;
		bool m_WholeNumbers;
		float m_Value;
		SliderEvent m_OnValueChanged = new SliderEvent();

		/// <summary>Direction the value grows in.</summary>
		public Direction direction { get; set; } = Direction.LeftToRight;

		/// <summary>Smallest value.</summary>
		public float minValue
		{
			get { return m_MinValue; }
			set
			{
				if (m_MinValue == value)
				{
					return;
				}
				m_MinValue = value;
				Set(m_Value, true);
			}
		}

		/// <summary>Largest value.</summary>
		public float maxValue
		{
			get { return m_MaxValue; }
			set
			{
				if (m_MaxValue == value)
				{
					return;
				}
				m_MaxValue = value;
				Set(m_Value, true);
			}
		}

		/// <summary>The value, clamped to minValue..maxValue (and rounded when wholeNumbers).</summary>
		public virtual float value
		{
			get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; }
			set { Set(value, true); }
		}

		/// <summary>The value mapped to 0..1.</summary>
		public float normalizedValue
		{
			get
			{
				if (Mathf.Approximately(minValue, maxValue))
				{
					return 0f;
				}
				return Mathf.InverseLerp(minValue, maxValue, value);
			}
			set { this.value = Mathf.Lerp(minValue, maxValue, value); }
		}

		float ClampValue(float input)
		{
			float lo = Mathf.Min(m_MinValue, m_MaxValue);
			float hi = Mathf.Max(m_MinValue, m_MaxValue);
			float v = Mathf.Clamp(input, lo, hi);
			return m_WholeNumbers ? Mathf.Round(v) : v;
		}

		/// <summary>Clamps and stores the value, invoking onValueChanged when it changed and sendCallback is set.</summary>
		protected virtual void Set(float input, bool sendCallback)
		{
			float newValue = ClampValue(input);
			if (m_Value == newValue)
			{
				return;
			}
			m_Value = newValue;
			if (sendCallback)
			{
				m_OnValueChanged.Invoke(newValue);
			}
		}

		bool Reversed
		{
			get { return direction == Direction.RightToLeft || direction == Direction.TopToBottom; }
		}

		int Axis
		{
			get { return direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1; }
		}

		void UpdateDrag(PointerEventData eventData, Camera cam)
		{
			RectTransform area = rectTransform;
			Vector2 local;
			if (area == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, cam, out local))
			{
				return;
			}
			Rect r = area.rect;
			float size = Axis == 0 ? r.width : r.height;
			if (size <= 0f)
			{
				return;
			}
			float start = Axis == 0 ? r.x : r.y;
			float t = Mathf.Clamp01(((Axis == 0 ? local.x : local.y) - start) / size);
			normalizedValue = Reversed ? 1f - t : t;
		}

		RectTransform rectTransform
		{
			get { return transform as RectTransform; }
		}

		bool MayDrag(PointerEventData eventData)
		{
			return IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;
		}

		/// <summary>Press moves the value to the pointer.</summary>
		public override void OnPointerDown(PointerEventData eventData)
		{
			if (!MayDrag(eventData))
			{
				return;
			}
			base.OnPointerDown(eventData);
			UpdateDrag(eventData, eventData.pressEventCamera);
		}

		/// <summary>Drag moves the value with the pointer.</summary>
		public virtual void OnDrag(PointerEventData eventData)
		{
			if (!MayDrag(eventData))
			{
				return;
			}
			UpdateDrag(eventData, eventData.pressEventCamera);
		}

		/// <summary>Drags on the slider start at once.</summary>
		public virtual void OnInitializePotentialDrag(PointerEventData eventData)
		{
			eventData.useDragThreshold = false;
		}
	}

	/// <summary>
	/// An editable text field. Setting text invokes onValueChanged when it changes; ending the
	/// edit invokes onEndEdit. The host types with EnterText.
	/// </summary>
	public class InputField : Selectable, IPointerClickHandler, ISubmitHandler, IUpdateSelectedHandler
	{
		/// <summary>What the field accepts.</summary>
		public enum ContentType
		{
			Standard,
			Autocorrected,
			IntegerNumber,
			DecimalNumber,
			Alphanumeric,
			Name,
			EmailAddress,
			Password,
			Pin,
			Custom
		}

		/// <summary>Single or multi line.</summary>
		public enum LineType
		{
			SingleLine,
			MultiLineSubmit,
			MultiLineNewline
		}

		/// <summary>
		/// The end-edit event.
		/// </summary>
		[Serializable]
		public class SubmitEvent : UnityEvent<string>
		{
		}

		/// <summary>
		/// The value-changed event.
		/// </summary>
		[Serializable]
		public class OnChangeEvent : UnityEvent<string>
		{
		}

		/// <summary>Checks one typed character; returns the character to insert, or '\0' to drop it.</summary>
		public delegate char OnValidateInput(string text, int charIndex, char addedChar);

		string m_Text = string.Empty;
		int m_CharacterLimit;
		bool m_Focused;
		Text m_TextComponent;
		SubmitEvent m_OnEndEdit = new SubmitEvent();
		OnChangeEvent m_OnValueChanged = new OnChangeEvent();

		/// <summary>Optional per-character check used when typing.</summary>
		public OnValidateInput onValidateInput { get; set; }

		/// <summary>What the field accepts.</summary>
		public ContentType contentType { get; set; } = ContentType.Standard;

		/// <summary>Single or multi line.</summary>
		public LineType lineType { get; set; } = LineType.SingleLine;

		/// <summary>Character shown for each character of a password.</summary>
		public char asteriskChar { get; set; } = '*';

		/// <summary>Graphic shown while the text is empty.</summary>
		public Graphic placeholder { get; set; }

		/// <summary>Whether the field can only be read.</summary>
		public bool readOnly { get; set; }

		/// <summary>Caret position (kept as state).</summary>
		public int caretPosition { get; set; }

		/// <summary>Most characters allowed; 0 means no limit.</summary>
		public int characterLimit
		{
			get { return m_CharacterLimit; }
			set
			{
				m_CharacterLimit = Math.Max(0, value);
				if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
				{
					text = m_Text.Substring(0, m_CharacterLimit);
				}
			}
		}

		/// <summary>Invoked with the new text when it changes.</summary>
		public OnChangeEvent onValueChanged
		{
			get { return m_OnValueChanged; }
			set { m_OnValueChanged = value; }
		}

		/// <summary>The text; a new value (cut to characterLimit) invokes onValueChanged.</summary>
		public string text
		{
			get { return m_Text; }
			set { SetText(value, true); }
		}

		void SetText(string value, bool sendCallback)
		{
			string v = value ?? string.Empty;
			if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit)
			{
				v = v.Substring(0, m_CharacterLimit);
			}
			if (m_Text == v)
			{
				return;
			}
			m_Text = v;
			caretPosition = Math.Min(caretPosition, m_Text.Length);
			UpdateLabel();
			if (sendCallback)
			{
				m_OnValueChanged.Invoke(m_Text);
			}
		}

		void UpdateLabel()
		{
			if (m_TextComponent != null)
			{
				m_TextComponent.text = contentType == ContentType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
			}
			if (placeholder != null)
			{
				placeholder.enabled = string.IsNullOrEmpty(m_Text);
			}
		}

		/// <summary>Starts editing.</summary>
		public void ActivateInputField()
		{
			if (!IsActive() || !IsInteractable())
			{
				return;
			}
			m_Focused = true;
		}

		/// <summary>Stops editing and invokes onEndEdit.</summary>
		public void DeactivateInputField()
		{
			if (!m_Focused)
			{
				return;
			}
			m_Focused = false;
			m_OnEndEdit.Invoke(m_Text);
		}

		/// <summary>Selecting the field starts editing.</summary>
		public override void OnSelect(BaseEventData eventData)
		{
			base.OnSelect(eventData);
			ActivateInputField();
		}

		/// <summary>Losing the selection ends editing.</summary>
		public override void OnDeselect(BaseEventData eventData)
		{
			DeactivateInputField();
			base.OnDeselect(eventData);
		}

		/// <summary>Clicking the field starts editing.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			ActivateInputField();
		}

		/// <summary>Submit ends editing.</summary>
		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (!IsActive() || !IsInteractable())
			{
				return;
			}
			if (m_Focused)
			{
				DeactivateInputField();
			}
			else
			{
				ActivateInputField();
			}
		}

		/// <summary>Per-frame call while selected; typing comes from EnterText in the stand-in.</summary>
		public virtual void OnUpdateSelected(BaseEventData eventData)
		{
		}

		/// <summary>Checks one typed character against contentType; '\0' drops it.</summary>
		protected char Validate(string current, int pos, char ch)
		{
			switch (contentType)
			{
				case ContentType.IntegerNumber:
					if (ch >= '0' && ch <= '9')
					{
						return ch;
					}
					return ch == '-' && pos == 0 && current.IndexOf('-') < 0 ? ch : '\0';
				case ContentType.DecimalNumber:
					if (ch >= '0' && ch <= '9')
					{
						return ch;
					}
					if (ch == '-' && pos == 0 && current.IndexOf('-') < 0)
					{
						return ch;
					}
					return ch == '.' && current.IndexOf('.') < 0 ? ch : '\0';
				case ContentType.Pin:
					return ch >= '0' && ch <= '9' ? ch : '\0';
				case ContentType.Alphanumeric:
					return char.IsLetterOrDigit(ch) ? ch : '\0';
				default:
					if (lineType == LineType.SingleLine && (ch == '\n' || ch == '\r'))
					{
						return '\0';
					}
					return ch;
			}
		}

		/// <summary>
		/// Types a whole entry as the player would: only when the field is active, interactable and
		/// not read-only, it replaces the text with the typed characters (each checked against
		/// contentType, onValidateInput and characterLimit), invoking onValueChanged, then ends the
		/// edit, invoking onEndEdit. Returns true when the entry was made.
		/// </summary>
		public bool EnterText(string typed)
		{
			if (!IsActive() || !IsInteractable() || readOnly)
			{
				return false;
			}
			m_Focused = true;
			StringBuilder sb = new StringBuilder();
			foreach (char c in typed ?? string.Empty)
			{
				if (m_CharacterLimit > 0 && sb.Length >= m_CharacterLimit)
				{
					break;
				}
				string current = sb.ToString();
				char accepted = onValidateInput != null ? onValidateInput(current, sb.Length, c) : Validate(current, sb.Length, c);
				if (accepted != '\0')
				{
					sb.Append(accepted);
				}
			}
			text = sb.ToString();
			caretPosition = m_Text.Length;
			DeactivateInputField();
			return true;
		}

		/// <inheritdoc/>
		protected override void OnDisable()
		{
			m_Focused = false;
			base.OnDisable();
		}
	}
}
