// Stand-in for the Unity engine's GraphicRaycaster: hit-tests the pointer against the raycast-target Graphics of a Canvas.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	/// <summary>
	/// Raycaster for a Canvas: a Graphic is hit when it is enabled on an active object, is a raycast
	/// target, contains the pointer, and its raycast filters accept the point. Graphics of nested
	/// canvases that have their own GraphicRaycaster are left to that raycaster.
	/// </summary>
	[RequireComponent(typeof(Canvas))]
	public class GraphicRaycaster : BaseRaycaster
	{
		Canvas canvas
		{
			get { return GetComponent<Canvas>(); }
		}

		/// <summary>Null for an overlay canvas, otherwise the canvas camera (or the main camera).</summary>
		public override Camera eventCamera
		{
			get
			{
				Canvas c = canvas;
				if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay)
				{
					return null;
				}
				if (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null)
				{
					return null;
				}
				return c.worldCamera != null ? c.worldCamera : Camera.main;
			}
		}

		/// <summary>Overlay canvases sort by their sorting order ahead of other raycasters.</summary>
		public override int sortOrderPriority
		{
			get
			{
				Canvas c = canvas;
				if (c != null && c.renderMode == RenderMode.ScreenSpaceOverlay)
				{
					return c.renderOrder;
				}
				return base.sortOrderPriority;
			}
		}

		GraphicRaycaster OwningRaycaster(Graphic graphic)
		{
			Transform t = graphic.transform;
			while (t != null)
			{
				Canvas c = t.GetComponent<Canvas>();
				if (c != null)
				{
					if (!c.enabled)
					{
						return null;
					}
					GraphicRaycaster r = t.GetComponent<GraphicRaycaster>();
					if (r != null && r.enabled)
					{
						return r;
					}
				}
				t = t.parent;
			}
			return null;
		}

		static int SortingOrderOf(Graphic graphic)
		{
			Canvas c = graphic.canvas;
			return c != null ? c.renderOrder : 0;
		}

		/// <inheritdoc/>
		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
		{
			Canvas c = canvas;
			if (c == null || !c.isActiveAndEnabled)
			{
				return;
			}
			Camera cam = eventCamera;
			Vector2 pointer = eventData.position;
			Graphic[] drawOrder = c.rootCanvas.GetComponentsInChildren<Graphic>();
			List<RaycastResult> hits = new List<RaycastResult>();
			for (int i = 0; i < drawOrder.Length; i++)
			{
				Graphic graphic = drawOrder[i];
				if (graphic == null || !graphic.raycastTarget || !graphic.isActiveAndEnabled)
				{
					continue;
				}
				if (OwningRaycaster(graphic) != this)
				{
					continue;
				}
				RectTransform rt = graphic.rectTransform;
				if (rt == null || !RectTransformUtility.RectangleContainsScreenPoint(rt, pointer, cam))
				{
					continue;
				}
				if (!graphic.Raycast(pointer, cam))
				{
					continue;
				}
				Vector3 world;
				RectTransformUtility.ScreenPointToWorldPointInRectangle(rt, pointer, cam, out world);
				float distance = 0f;
				if (cam != null)
				{
					distance = Vector3.Dot(rt.position - cam.transform.position, cam.transform.forward);
					if (distance < 0f)
					{
						continue;
					}
				}
				RaycastResult result = new RaycastResult
				{
					gameObject = graphic.gameObject,
					module = this,
					distance = distance,
					screenPosition = pointer,
					worldPosition = world,
					worldNormal = rt.rotation * new Vector3(0f, 0f, -1f),
					depth = i,
					sortingLayer = c.sortingLayerID,
					sortingOrder = SortingOrderOf(graphic)
				};
				hits.Add(result);
			}
			hits.Sort((a, b) => b.depth.CompareTo(a.depth));
			resultAppendList.AddRange(hits);
		}
	}
}
