// Stand-in for the Unity engine's RectTransform: the 2D layout rectangle of a UI object (anchors, pivot, size), kept as plain state with the rect computed from it.
namespace UnityEngine
{
	/// <summary>
	/// Transform of a UI object: a rectangle placed by anchors, pivot and size.
	/// </summary>
	public sealed class RectTransform : Transform
	{
		Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
		Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
		Vector2 pivotValue = new Vector2(0.5f, 0.5f);
		Vector2 sizeDeltaValue = new Vector2(100f, 100f);

		/// <summary>Created by GameObject only.</summary>
		internal RectTransform()
		{
		}

		/// <summary>Lower-left anchor, as a fraction of the parent rectangle.</summary>
		public Vector2 anchorMin
		{
			get { return anchorMinValue; }
			set { Vector2 a = anchoredPosition; anchorMinValue = value; anchoredPosition = a; }
		}

		/// <summary>Upper-right anchor, as a fraction of the parent rectangle.</summary>
		public Vector2 anchorMax
		{
			get { return anchorMaxValue; }
			set { Vector2 a = anchoredPosition; anchorMaxValue = value; anchoredPosition = a; }
		}

		/// <summary>Pivot, as a fraction of the own rectangle.</summary>
		public Vector2 pivot
		{
			get { return pivotValue; }
			set { Vector2 a = anchoredPosition; pivotValue = value; anchoredPosition = a; }
		}

		/// <summary>Size minus the size the anchors span in the parent.</summary>
		public Vector2 sizeDelta
		{
			get { return sizeDeltaValue; }
			set { sizeDeltaValue = value; }
		}

		/// <summary>Position of the pivot relative to the anchor reference point.</summary>
		public Vector2 anchoredPosition
		{
			get
			{
				Vector3 lp = localPosition;
				Vector2 r = AnchorReference();
				return new Vector2(lp.x - r.x, lp.y - r.y);
			}
			set
			{
				Vector2 r = AnchorReference();
				Vector3 lp = localPosition;
				localPosition = new Vector3(value.x + r.x, value.y + r.y, lp.z);
			}
		}

		/// <summary>Offset of the lower-left corner from the lower-left anchor.</summary>
		public Vector2 offsetMin
		{
			get
			{
				Vector2 a = anchoredPosition;
				return new Vector2(a.x - sizeDeltaValue.x * pivotValue.x, a.y - sizeDeltaValue.y * pivotValue.y);
			}
			set
			{
				Vector2 max = offsetMax;
				SetOffsets(value, max);
			}
		}

		/// <summary>Offset of the upper-right corner from the upper-right anchor.</summary>
		public Vector2 offsetMax
		{
			get
			{
				Vector2 a = anchoredPosition;
				return new Vector2(a.x + sizeDeltaValue.x * (1f - pivotValue.x), a.y + sizeDeltaValue.y * (1f - pivotValue.y));
			}
			set
			{
				Vector2 min = offsetMin;
				SetOffsets(min, value);
			}
		}

		void SetOffsets(Vector2 min, Vector2 max)
		{
			sizeDeltaValue = new Vector2(max.x - min.x, max.y - min.y);
			anchoredPosition = new Vector2(min.x + sizeDeltaValue.x * pivotValue.x, min.y + sizeDeltaValue.y * pivotValue.y);
		}

		/// <summary>The rectangle in local space (origin at the pivot).</summary>
		public Rect rect
		{
			get
			{
				Vector2 size = Size();
				return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
			}
		}

		/// <summary>Fills four world-space corners (bottom-left, top-left, top-right, bottom-right).</summary>
		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			GetLocalCorners(fourCornersArray);
			for (int i = 0; i < 4; i++)
			{
				fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
			}
		}

		/// <summary>Fills four local-space corners (bottom-left, top-left, top-right, bottom-right).</summary>
		public void GetLocalCorners(Vector3[] fourCornersArray)
		{
			Rect r = rect;
			fourCornersArray[0] = new Vector3(r.x, r.y, 0f);
			fourCornersArray[1] = new Vector3(r.x, r.y + r.height, 0f);
			fourCornersArray[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
			fourCornersArray[3] = new Vector3(r.x + r.width, r.y, 0f);
		}

		Vector2 ParentSize()
		{
			RectTransform p = parentTransform as RectTransform;
			if (p == null)
			{
				return Vector2.zero;
			}
			Rect r = p.rect;
			return new Vector2(r.width, r.height);
		}

		Vector2 Size()
		{
			Vector2 parentSize = ParentSize();
			return new Vector2(sizeDeltaValue.x + parentSize.x * (anchorMaxValue.x - anchorMinValue.x), sizeDeltaValue.y + parentSize.y * (anchorMaxValue.y - anchorMinValue.y));
		}

		Vector2 AnchorReference()
		{
			RectTransform p = parentTransform as RectTransform;
			if (p == null)
			{
				return Vector2.zero;
			}
			Rect r = p.rect;
			float ax = anchorMinValue.x + (anchorMaxValue.x - anchorMinValue.x) * pivotValue.x;
			float ay = anchorMinValue.y + (anchorMaxValue.y - anchorMinValue.y) * pivotValue.y;
			return new Vector2(r.x + r.width * ax, r.y + r.height * ay);
		}

		internal override void CopyPoseFrom(Transform other)
		{
			base.CopyPoseFrom(other);
			RectTransform o = other as RectTransform;
			if (o != null)
			{
				anchorMinValue = o.anchorMinValue;
				anchorMaxValue = o.anchorMaxValue;
				pivotValue = o.pivotValue;
				sizeDeltaValue = o.sizeDeltaValue;
			}
		}
	}
}
