// Stand-in for the Unity engine's layout components (LayoutGroup, Horizontal/Vertical/GridLayoutGroup, ContentSizeFitter): their settings, and a grid/line placement of the child RectTransforms each frame.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	/// <summary>
	/// Base of layout groups: places the active child RectTransforms when SetLayoutHorizontal and
	/// SetLayoutVertical run, which LateUpdate does each frame.
	/// </summary>
	[RequireComponent(typeof(RectTransform))]
	public abstract class LayoutGroup : UIBehaviour
	{
		/// <summary>Space kept inside the edges.</summary>
		public RectOffset padding = new RectOffset();

		/// <summary>The group's RectTransform.</summary>
		protected RectTransform rectTransform
		{
			get { return transform as RectTransform; }
		}

		/// <summary>Active children that take part in layout.</summary>
		protected List<RectTransform> rectChildren
		{
			get
			{
				List<RectTransform> children = new List<RectTransform>();
				Transform t = transform;
				for (int i = 0; i < t.childCount; i++)
				{
					RectTransform child = t.GetChild(i) as RectTransform;
					if (child == null || !child.gameObject.activeInHierarchy)
					{
						continue;
					}
					children.Add(child);
				}
				return children;
			}
		}

		/// <summary>Places children horizontally.</summary>
		public abstract void SetLayoutHorizontal();

		/// <summary>Places children vertically.</summary>
		public abstract void SetLayoutVertical();

		/// <summary>Places every child now.</summary>
		public void ForceLayout()
		{
			SetLayoutHorizontal();
			SetLayoutVertical();
		}

		/// <summary>Places the children once per frame, as the canvas layout pass would.</summary>
		protected virtual void LateUpdate()
		{
			if (IsActive() && rectTransform != null)
			{
				ForceLayout();
			}
		}

		/// <summary>Puts a child's top-left corner at (x, y) from the group's top-left, with the given size.</summary>
		protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
		{
			if (rect == null)
			{
				return;
			}
			Vector2 anchorMin = rect.anchorMin;
			Vector2 anchorMax = rect.anchorMax;
			anchorMin[axis] = axis == 0 ? 0f : 1f;
			anchorMax[axis] = anchorMin[axis];
			rect.anchorMin = anchorMin;
			rect.anchorMax = anchorMax;
			Vector2 sizeDelta = rect.sizeDelta;
			sizeDelta[axis] = size;
			rect.sizeDelta = sizeDelta;
			Vector2 anchored = rect.anchoredPosition;
			anchored[axis] = axis == 0 ? pos + size * rect.pivot[axis] : -pos - size * (1f - rect.pivot[axis]);
			rect.anchoredPosition = anchored;
		}
	}

	/// <summary>
	/// Places children in one row or column.
	/// </summary>
	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		/// <summary>Space between children.</summary>
		public float spacing;

		/// <summary>Whether children stretch to fill the width.</summary>
		public bool childForceExpandWidth = true;

		/// <summary>Whether children stretch to fill the height.</summary>
		public bool childForceExpandHeight = true;

		/// <summary>Whether the group sets the children's widths.</summary>
		public bool childControlWidth = true;

		/// <summary>Whether the group sets the children's heights.</summary>
		public bool childControlHeight = true;

		/// <summary>Places the children along (isVertical false: x, true: y) or across the line.</summary>
		protected void SetChildrenAlongAxis(int axis, bool isVertical)
		{
			Rect r = rectTransform.rect;
			float size = axis == 0 ? r.width : r.height;
			float start = axis == 0 ? padding.left : padding.top;
			float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
			List<RectTransform> children = rectChildren;
			bool alongLine = (axis == 1) == isVertical;
			bool control = axis == 0 ? childControlWidth : childControlHeight;
			bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
			if (alongLine)
			{
				float pos = start;
				float each = children.Count > 0 ? (inner - spacing * (children.Count - 1)) / children.Count : 0f;
				foreach (RectTransform child in children)
				{
					float childSize = control && expand ? each : child.sizeDelta[axis];
					SetChildAlongAxis(child, axis, pos, childSize);
					pos += childSize + spacing;
				}
			}
			else
			{
				foreach (RectTransform child in children)
				{
					float childSize = control && expand ? inner : child.sizeDelta[axis];
					SetChildAlongAxis(child, axis, start, childSize);
				}
			}
		}
	}

	/// <summary>
	/// Places children in a row.
	/// </summary>
	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
		/// <inheritdoc/>
		public override void SetLayoutHorizontal()
		{
			SetChildrenAlongAxis(0, false);
		}

		/// <inheritdoc/>
		public override void SetLayoutVertical()
		{
			SetChildrenAlongAxis(1, false);
		}
	}

	/// <summary>
	/// Places children in a column.
	/// </summary>
	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
		/// <inheritdoc/>
		public override void SetLayoutHorizontal()
		{
			SetChildrenAlongAxis(0, true);
		}

		/// <inheritdoc/>
		public override void SetLayoutVertical()
		{
			SetChildrenAlongAxis(1, true);
		}
	}

	/// <summary>
	/// Places children in a grid of equal cells.
	/// </summary>
	public class GridLayoutGroup : LayoutGroup
	{
		/// <summary>Corner of the first cell.</summary>
		public enum Corner
		{
			UpperLeft = 0,
			UpperRight = 1,
			LowerLeft = 2,
			LowerRight = 3
		}

		/// <summary>Direction cells are filled in first.</summary>
		public enum Axis
		{
			Horizontal = 0,
			Vertical = 1
		}

		/// <summary>Limit on rows or columns.</summary>
		public enum Constraint
		{
			Flexible = 0,
			FixedColumnCount = 1,
			FixedRowCount = 2
		}

		/// <summary>Corner of the first cell.</summary>
		public Corner startCorner = Corner.UpperLeft;

		/// <summary>Direction cells are filled in first.</summary>
		public Axis startAxis = Axis.Horizontal;

		/// <summary>Size of each cell.</summary>
		public Vector2 cellSize = new Vector2(100f, 100f);

		/// <summary>Space between cells.</summary>
		public Vector2 spacing = Vector2.zero;

		/// <summary>Limit on rows or columns.</summary>
		public Constraint constraint = Constraint.Flexible;

		/// <summary>Number of rows or columns for a fixed constraint.</summary>
		public int constraintCount = 2;

		void GetGrid(int count, out int cellsX, out int cellsY)
		{
			Rect r = rectTransform.rect;
			if (constraint == Constraint.FixedColumnCount)
			{
				cellsX = Mathf.Max(1, constraintCount);
				cellsY = Mathf.Max(1, (count + cellsX - 1) / cellsX);
			}
			else if (constraint == Constraint.FixedRowCount)
			{
				cellsY = Mathf.Max(1, constraintCount);
				cellsX = Mathf.Max(1, (count + cellsY - 1) / cellsY);
			}
			else
			{
				float stepX = cellSize.x + spacing.x;
				float stepY = cellSize.y + spacing.y;
				cellsX = stepX > 0f ? Mathf.Max(1, Mathf.FloorToInt((r.width - padding.horizontal + spacing.x + 0.001f) / stepX)) : 1;
				cellsY = stepY > 0f ? Mathf.Max(1, Mathf.FloorToInt((r.height - padding.vertical + spacing.y + 0.001f) / stepY)) : 1;
			}
		}

		void Place(int axis)
		{
			List<RectTransform> children = rectChildren;
			int cellsX;
			int cellsY;
			GetGrid(children.Count, out cellsX, out cellsY);
			int cornerX = (int)startCorner % 2;
			int cornerY = (int)startCorner / 2;
			for (int i = 0; i < children.Count; i++)
			{
				int x;
				int y;
				if (startAxis == Axis.Horizontal)
				{
					x = i % cellsX;
					y = i / cellsX;
				}
				else
				{
					x = i / cellsY;
					y = i % cellsY;
				}
				if (cornerX == 1)
				{
					x = cellsX - 1 - x;
				}
				if (cornerY == 1)
				{
					y = cellsY - 1 - y;
				}
				if (axis == 0)
				{
					SetChildAlongAxis(children[i], 0, padding.left + (cellSize.x + spacing.x) * x, cellSize.x);
				}
				else
				{
					SetChildAlongAxis(children[i], 1, padding.top + (cellSize.y + spacing.y) * y, cellSize.y);
				}
			}
		}

		/// <inheritdoc/>
		public override void SetLayoutHorizontal()
		{
			Place(0);
		}

		/// <inheritdoc/>
		public override void SetLayoutVertical()
		{
			Place(1);
		}
	}

	/// <summary>
	/// Sizes its RectTransform to the content (settings kept as state).
	/// </summary>
	[RequireComponent(typeof(RectTransform))]
	public class ContentSizeFitter : UIBehaviour
	{
	}
}
