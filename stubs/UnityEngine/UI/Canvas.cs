// Stand-in for the Unity engine's Canvas, CanvasGroup, ICanvasRaycastFilter and RectTransformUtility (real screen/rect maths), plus Sprites.DataUtility.
using UnityEngine.EventSystems;

namespace UnityEngine
{
	/// <summary>
	/// How a Canvas is placed.
	/// </summary>
	public enum RenderMode
	{
		ScreenSpaceOverlay = 0,
		ScreenSpaceCamera = 1,
		WorldSpace = 2
	}

	/// <summary>
	/// Root of a UI tree. Disabling it hides (and stops raycasts into) everything under it.
	/// In screen-overlay mode, world positions of its RectTransforms are screen pixels.
	/// </summary>
	[RequireComponent(typeof(RectTransform))]
	public sealed class Canvas : Behaviour
	{
		/// <summary>Placement mode.</summary>
		public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

		/// <summary>Camera for camera-space and world-space canvases.</summary>
		public Camera worldCamera { get; set; }

		/// <summary>Draw order among canvases; higher is on top.</summary>
		public int sortingOrder { get; set; }

		/// <summary>Sorting layer id.</summary>
		public int sortingLayerID { get; set; }

		/// <summary>Whether a nested canvas sorts on its own.</summary>
		public bool overrideSorting { get; set; }

		/// <summary>Pixels per unit of sprites at scale 1.</summary>
		public float referencePixelsPerUnit { get; set; } = 100f;

		/// <summary>The outermost canvas this one is under (itself when it is the root).</summary>
		public Canvas rootCanvas
		{
			get
			{
				Canvas root = this;
				Canvas parent = ParentCanvas();
				while (parent != null)
				{
					root = parent;
					parent = parent.ParentCanvas();
				}
				return root;
			}
		}

		/// <summary>Sorting order that applies to this canvas (its own when root or overriding, else its parent's).</summary>
		public int renderOrder
		{
			get
			{
				Canvas c = this;
				while (!c.overrideSorting)
				{
					Canvas parent = c.ParentCanvas();
					if (parent == null)
					{
						break;
					}
					c = parent;
				}
				return c.sortingOrder;
			}
		}

		Canvas ParentCanvas()
		{
			Transform t = transform != null ? transform.parent : null;
			while (t != null)
			{
				Canvas c = t.GetComponent<Canvas>();
				if (c != null)
				{
					return c;
				}
				t = t.parent;
			}
			return null;
		}
	}

	/// <summary>
	/// Controls alpha, interactivity and raycast blocking of everything under it.
	/// </summary>
	public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
	{
		/// <summary>Whether Selectables under the group can be used.</summary>
		public bool interactable { get; set; } = true;

		/// <summary>Whether graphics under the group can be hit by raycasts.</summary>
		public bool blocksRaycasts { get; set; } = true;

		/// <summary>Whether groups above this one are ignored.</summary>
		public bool ignoreParentGroups { get; set; }

		/// <summary>A group passes raycasts only when it blocks them.</summary>
		public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
		{
			return blocksRaycasts;
		}
	}

	/// <summary>
	/// A component that can refuse raycasts at some screen points.
	/// </summary>
	public interface ICanvasRaycastFilter
	{
		/// <summary>False to let the raycast pass through at this screen point.</summary>
		bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
	}

	/// <summary>
	/// Conversions between screen points and RectTransform space. A null camera means a
	/// screen-overlay canvas, where world x/y are screen pixels.
	/// </summary>
	public static class RectTransformUtility
	{
		/// <summary>Ray through a screen point: from the camera, or straight into the screen for a null camera.</summary>
		public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
		{
			if (cam != null)
			{
				return cam.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
			}
			return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), new Vector3(0f, 0f, 1f));
		}

		/// <summary>Screen point of a world point (x/y of the point itself for a null camera).</summary>
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
		{
			if (cam == null)
			{
				return new Vector2(worldPoint.x, worldPoint.y);
			}
			Vector3 screen = cam.WorldToScreenPoint(worldPoint);
			return new Vector2(screen.x, screen.y);
		}

		/// <summary>
		/// Where the ray through a screen point meets the plane of the rectangle, in world space.
		/// False when the ray is parallel to the plane or the plane is behind the ray.
		/// </summary>
		public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
		{
			worldPoint = Vector3.zero;
			if (rect == null)
			{
				return false;
			}
			Ray ray = ScreenPointToRay(cam, screenPoint);
			Vector3 normal = rect.rotation * new Vector3(0f, 0f, -1f);
			Vector3 origin = ray.origin;
			Vector3 direction = ray.direction;
			float denominator = Vector3.Dot(direction, normal);
			if (Mathf.Abs(denominator) < 1e-6f)
			{
				return false;
			}
			float distance = Vector3.Dot(rect.position - origin, normal) / denominator;
			if (distance < 0f)
			{
				return false;
			}
			worldPoint = origin + direction * distance;
			return true;
		}

		/// <summary>A screen point in the local space of the rectangle (same units as rect.rect).</summary>
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = Vector2.zero;
			Vector3 worldPoint;
			if (ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out worldPoint))
			{
				Vector3 local = rect.InverseTransformPoint(worldPoint);
				localPoint = new Vector2(local.x, local.y);
				return true;
			}
			return false;
		}

		/// <summary>True when the screen point lies inside the rectangle (edges included).</summary>
		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
		{
			Vector2 local;
			if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local))
			{
				return false;
			}
			Rect r = rect.rect;
			return local.x >= r.x && local.y >= r.y && local.x <= r.x + r.width && local.y <= r.y + r.height;
		}
	}
}

namespace UnityEngine.Sprites
{
	/// <summary>
	/// Sprite data helpers used by UI drawing code.
	/// </summary>
	public static class DataUtility
	{
		/// <summary>Padding (left, bottom, right, top) between the sprite rect and its packed texture rect.</summary>
		public static Vector4 GetPadding(Sprite sprite)
		{
			if (sprite == null)
			{
				return Vector4.zero;
			}
			Rect rect = sprite.rect;
			Rect textureRect = sprite.textureRect;
			Vector2 offset = sprite.textureRectOffset;
			if (textureRect.width <= 0f || textureRect.height <= 0f)
			{
				return Vector4.zero;
			}
			float left = offset.x;
			float bottom = offset.y;
			float right = rect.width - textureRect.width - left;
			float top = rect.height - textureRect.height - bottom;
			return new Vector4(Mathf.Max(0f, left), Mathf.Max(0f, bottom), Mathf.Max(0f, right), Mathf.Max(0f, top));
		}

		/// <summary>Outer UV rectangle (xMin, yMin, xMax, yMax) of the sprite in its texture.</summary>
		public static Vector4 GetOuterUV(Sprite sprite)
		{
			if (sprite == null || sprite.texture == null || sprite.texture.width <= 0 || sprite.texture.height <= 0)
			{
				return new Vector4(0f, 0f, 1f, 1f);
			}
			Rect r = sprite.textureRect;
			float w = sprite.texture.width;
			float h = sprite.texture.height;
			return new Vector4(r.x / w, r.y / h, (r.x + r.width) / w, (r.y + r.height) / h);
		}
	}
}
