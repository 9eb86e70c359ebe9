// Stand-in for the Unity engine's ScrollRect: content offset maths (normalized positions, clamping, elastic pull-back, inertia) driven by drag and scroll events.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	/// <summary>
	/// Moves its content inside the viewport when dragged or scrolled. Positions are in the
	/// viewport's local space; normalized position 0 is the left/bottom end, 1 the right/top end.
	/// </summary>
	public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
	{
		/// <summary>What happens at the content's edges.</summary>
		public enum MovementType
		{
			Unrestricted,
			Elastic,
			Clamped
		}

		/// <summary>
		/// The value-changed event (argument: normalized position).
		/// </summary>
		[Serializable]
		public class ScrollRectEvent : UnityEvent<Vector2>
		{
		}

		/// <summary>The moving content.</summary>
		public RectTransform content;

		/// <summary>Whether the content moves horizontally.</summary>
		public bool horizontal = true;

		/// <summary>Whether the content moves vertically.</summary>
		public bool vertical = true;

		/// <summary>What happens at the content's edges.</summary>
		public MovementType movementType = MovementType.Elastic;

		/// <summary>Pull-back time of elastic edges.</summary>
		public float elasticity = 0.1f;

		/// <summary>Whether the content keeps moving after a drag.</summary>
		public bool inertia = true;

		/// <summary>Velocity kept per second of inertia.</summary>
		public float decelerationRate = 0.135f;

		/// <summary>Scroll-wheel speed.</summary>
		public float scrollSensitivity = 1f;

		/// <summary>The visible area (the ScrollRect's own rect when null).</summary>
		public RectTransform viewport;

		ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
		Vector2 m_Velocity;
		bool m_Dragging;
		Vector2 m_PointerStartLocalCursor;
		Vector2 m_ContentStartPosition;
		Vector2 m_PrevPosition;
		Vector2 m_ViewMin;
		Vector2 m_ViewMax;
		Vector2 m_ContentMin;
		Vector2 m_ContentMax;

		/// <summary>The visible area.</summary>
		protected RectTransform viewRect
		{
			get { return viewport != null ? viewport : transform as RectTransform; }
		}

		/// <summary>Both normalized positions.</summary>
		public Vector2 normalizedPosition
		{
			get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
			set
			{
				SetNormalizedPosition(value.x, 0);
				SetNormalizedPosition(value.y, 1);
			}
		}

		/// <summary>Horizontal position: 0 shows the left end, 1 the right end.</summary>
		public float horizontalNormalizedPosition
		{
			get { return GetNormalizedPosition(0); }
			set { SetNormalizedPosition(value, 0); }
		}

		/// <summary>Vertical position: 0 shows the bottom end, 1 the top end.</summary>
		public float verticalNormalizedPosition
		{
			get { return GetNormalizedPosition(1); }
			set { SetNormalizedPosition(value, 1); }
		}

		/// <summary>Recomputes the view and content bounds in viewport space.</summary>
		protected void UpdateBounds()
		{
			RectTransform view = viewRect;
			if (view == null)
			{
				m_ViewMin = m_ViewMax = m_ContentMin = m_ContentMax = Vector2.zero;
				return;
			}
			Rect vr = view.rect;
			m_ViewMin = new Vector2(vr.x, vr.y);
			m_ViewMax = new Vector2(vr.x + vr.width, vr.y + vr.height);
			if (content == null)
			{
				m_ContentMin = m_ViewMin;
				m_ContentMax = m_ViewMax;
				return;
			}
			Vector3[] corners = new Vector3[4];
			content.GetWorldCorners(corners);
			Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
			Vector2 max = new Vector2(float.MinValue, float.MinValue);
			foreach (Vector3 corner in corners)
			{
				Vector3 p = view.InverseTransformPoint(corner);
				min = new Vector2(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y));
				max = new Vector2(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y));
			}
			Vector2 pivot = content.pivot;
			for (int axis = 0; axis < 2; axis++)
			{
				float contentSize = max[axis] - min[axis];
				float viewSize = m_ViewMax[axis] - m_ViewMin[axis];
				if (contentSize < viewSize)
				{
					float diff = viewSize - contentSize;
					min[axis] -= diff * pivot[axis];
					max[axis] += diff * (1f - pivot[axis]);
				}
			}
			m_ContentMin = min;
			m_ContentMax = max;
		}

		float GetNormalizedPosition(int axis)
		{
			UpdateBounds();
			float contentSize = m_ContentMax[axis] - m_ContentMin[axis];
			float viewSize = m_ViewMax[axis] - m_ViewMin[axis];
			if (contentSize <= viewSize)
			{
				return m_ViewMin[axis] > m_ContentMin[axis] ? 1f : 0f;
			}
			return (m_ViewMin[axis] - m_ContentMin[axis]) / (contentSize - viewSize);
		}

		/// <summary>Moves the content so the given axis shows the normalized position.</summary>
		protected virtual void SetNormalizedPosition(float value, int axis)
		{
			if (content == null)
			{
				return;
			}
			UpdateBounds();
			float hiddenLength = (m_ContentMax[axis] - m_ContentMin[axis]) - (m_ViewMax[axis] - m_ViewMin[axis]);
			float contentMinPosition = m_ViewMin[axis] - value * hiddenLength;
			float offset = contentMinPosition - m_ContentMin[axis];
			if (Mathf.Abs(offset) > 0.01f)
			{
				Vector3 local = content.localPosition;
				local[axis] += offset;
				content.localPosition = local;
				m_Velocity[axis] = 0f;
				m_OnValueChanged.Invoke(normalizedPosition);
			}
		}

		/// <summary>Moves the content (only along the enabled axes), invoking onValueChanged when it moved.</summary>
		protected virtual void SetContentAnchoredPosition(Vector2 position)
		{
			if (content == null)
			{
				return;
			}
			Vector2 current = content.anchoredPosition;
			if (!horizontal)
			{
				position.x = current.x;
			}
			if (!vertical)
			{
				position.y = current.y;
			}
			if (position != current)
			{
				content.anchoredPosition = position;
				m_OnValueChanged.Invoke(normalizedPosition);
			}
		}

		/// <summary>How far the content, moved by delta, would have to move back to stay inside the view.</summary>
		Vector2 CalculateOffset(Vector2 delta)
		{
			Vector2 offset = Vector2.zero;
			if (movementType == MovementType.Unrestricted)
			{
				return offset;
			}
			Vector2 min = m_ContentMin;
			Vector2 max = m_ContentMax;
			if (horizontal)
			{
				min.x += delta.x;
				max.x += delta.x;
				if (min.x > m_ViewMin.x)
				{
					offset.x = m_ViewMin.x - min.x;
				}
				else if (max.x < m_ViewMax.x)
				{
					offset.x = m_ViewMax.x - max.x;
				}
			}
			if (vertical)
			{
				min.y += delta.y;
				max.y += delta.y;
				if (max.y < m_ViewMax.y)
				{
					offset.y = m_ViewMax.y - max.y;
				}
				else if (min.y > m_ViewMin.y)
				{
					offset.y = m_ViewMin.y - min.y;
				}
			}
			return offset;
		}

		static float RubberDelta(float overStretching, float viewSize)
		{
			if (viewSize <= 0f)
			{
				return 0f;
			}
			return (1f - (1f / ((Mathf.Abs(overStretching) * 0.55f / viewSize) + 1f))) * viewSize * Mathf.Sign(overStretching);
		}

		/// <summary>Stops inertia when a drag may start.</summary>
		public virtual void OnInitializePotentialDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			m_Velocity = Vector2.zero;
		}

		/// <summary>Records where the drag started.</summary>
		public virtual void OnBeginDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null)
			{
				return;
			}
			UpdateBounds();
			m_PointerStartLocalCursor = Vector2.zero;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
			m_ContentStartPosition = content.anchoredPosition;
			m_Dragging = true;
		}

		/// <summary>Moves the content with the pointer.</summary>
		public virtual void OnDrag(PointerEventData eventData)
		{
			if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null)
			{
				return;
			}
			Vector2 localCursor;
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out localCursor))
			{
				return;
			}
			UpdateBounds();
			Vector2 position = m_ContentStartPosition + (localCursor - m_PointerStartLocalCursor);
			Vector2 offset = CalculateOffset(position - content.anchoredPosition);
			position += offset;
			if (movementType == MovementType.Elastic)
			{
				if (offset.x != 0f)
				{
					position.x = position.x - RubberDelta(offset.x, m_ViewMax.x - m_ViewMin.x);
				}
				if (offset.y != 0f)
				{
					position.y = position.y - RubberDelta(offset.y, m_ViewMax.y - m_ViewMin.y);
				}
			}
			SetContentAnchoredPosition(position);
		}

		/// <summary>Ends the drag.</summary>
		public virtual void OnEndDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			m_Dragging = false;
		}

		/// <summary>Moves the content by the scroll amount.</summary>
		public virtual void OnScroll(PointerEventData data)
		{
			if (!IsActive() || content == null)
			{
				return;
			}
			UpdateBounds();
			Vector2 delta = data.scrollDelta;
			delta.y *= -1f;
			if (vertical && !horizontal)
			{
				if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
				{
					delta.y = delta.x;
				}
				delta.x = 0f;
			}
			if (horizontal && !vertical)
			{
				if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
				{
					delta.x = delta.y;
				}
				delta.y = 0f;
			}
			Vector2 position = content.anchoredPosition + delta * scrollSensitivity;
			if (movementType == MovementType.Clamped)
			{
				position += CalculateOffset(position - content.anchoredPosition);
			}
			SetContentAnchoredPosition(position);
		}

		/// <summary>Applies inertia and elastic pull-back once per frame.</summary>
		protected virtual void LateUpdate()
		{
			if (content == null)
			{
				return;
			}
			UpdateBounds();
			float deltaTime = Time.unscaledDeltaTime;
			Vector2 offset = CalculateOffset(Vector2.zero);
			if (!m_Dragging && (offset != Vector2.zero || m_Velocity != Vector2.zero) && deltaTime > 0f)
			{
				Vector2 position = content.anchoredPosition;
				for (int axis = 0; axis < 2; axis++)
				{
					if (movementType == MovementType.Elastic && offset[axis] != 0f)
					{
						float speed = m_Velocity[axis];
						position[axis] = Mathf.SmoothDamp(position[axis], position[axis] + offset[axis], ref speed, elasticity, float.PositiveInfinity, deltaTime);
						if (Mathf.Abs(speed) < 1f)
						{
							speed = 0f;
						}
						m_Velocity[axis] = speed;
					}
					else if (inertia)
					{
						float v = m_Velocity[axis] * Mathf.Pow(decelerationRate, deltaTime);
						if (Mathf.Abs(v) < 1f)
						{
							v = 0f;
						}
						m_Velocity[axis] = v;
						position[axis] += v * deltaTime;
					}
					else
					{
						m_Velocity[axis] = 0f;
					}
				}
				if (movementType == MovementType.Clamped)
				{
					offset = CalculateOffset(position - content.anchoredPosition);
					position += offset;
				}
				SetContentAnchoredPosition(position);
			}
			if (m_Dragging && inertia && deltaTime > 0f)
			{
				Vector2 newVelocity = (content.anchoredPosition - m_PrevPosition) / deltaTime;
				m_Velocity = Vector2.Lerp(m_Velocity, newVelocity, deltaTime * 10f);
			}
			m_PrevPosition = content.anchoredPosition;
		}

		/// <inheritdoc/>
		protected override void OnDisable()
		{
			m_Dragging = false;
			m_Velocity = Vector2.zero;
			base.OnDisable();
		}
	}
}
