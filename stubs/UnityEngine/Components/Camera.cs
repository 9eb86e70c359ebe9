// Stand-in for the Unity engine's Camera: projection settings and real world/viewport/screen conversions from the camera's transform (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// A camera. It looks along its transform's forward (+Z) axis; screen space is in pixels with the origin at the bottom left
	/// and z the depth in front of the camera, viewport space runs from 0 to 1.
	/// </summary>
	public class Camera : Behaviour
	{
		float aspectValue = -1f;

		/// <summary>Vertical field of view in degrees (perspective cameras).</summary>
		public float fieldOfView = 60f;

		/// <summary>Distance of the near clip plane.</summary>
		public float nearClipPlane = 0.3f;

		/// <summary>Distance of the far clip plane.</summary>
		public float farClipPlane = 1000f;

		/// <summary>True for an orthographic camera.</summary>
		public bool orthographic;

		/// <summary>Half the vertical size of the view volume (orthographic cameras).</summary>
		public float orthographicSize = 5f;

		/// <summary>The first enabled camera tagged "MainCamera", else the first enabled camera; null when there is none.</summary>
		public static Camera main
		{
			get
			{
				Camera first = null;
				foreach (Camera c in allCameras)
				{
					if (c.CompareTag("MainCamera"))
					{
						return c;
					}
					if (first == null)
					{
						first = c;
					}
				}
				return first;
			}
		}

		/// <summary>Every enabled camera on an active object.</summary>
		public static Camera[] allCameras
		{
			get
			{
				List<Camera> result = new List<Camera>();
				foreach (Camera c in Object.FindObjectsOfType<Camera>())
				{
					if (c.isActiveAndEnabled)
					{
						result.Add(c);
					}
				}
				return result.ToArray();
			}
		}

		/// <summary>Width of the view in pixels (the screen width).</summary>
		public int pixelWidth
		{
			get { return Math.Max(1, Screen.width); }
		}

		/// <summary>Height of the view in pixels (the screen height).</summary>
		public int pixelHeight
		{
			get { return Math.Max(1, Screen.height); }
		}

		/// <summary>Width divided by height; follows the screen unless set.</summary>
		public float aspect
		{
			get { return aspectValue > 0f ? aspectValue : (float)pixelWidth / pixelHeight; }
			set { aspectValue = value; }
		}

		Vector3 CameraPosition
		{
			get { return transform != null ? transform.position : Vector3.zero; }
		}

		Quaternion CameraRotation
		{
			get { return transform != null ? transform.rotation : Quaternion.identity; }
		}

		/// <summary>World point to viewport point (x, y in 0..1 across the view, z the depth in front of the camera).</summary>
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 p = Quaternion.Inverse(CameraRotation) * (position - CameraPosition);
			float halfHeight;
			if (orthographic)
			{
				halfHeight = orthographicSize;
			}
			else
			{
				float depthAbs = Math.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
				halfHeight = depthAbs * (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
			}
			float halfWidth = halfHeight * aspect;
			return new Vector3(0.5f + 0.5f * p.x / halfWidth, 0.5f + 0.5f * p.y / halfHeight, p.z);
		}

		/// <summary>Viewport point (z the depth in front of the camera) to world point.</summary>
		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float halfHeight = orthographic ? orthographicSize : position.z * (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
			float halfWidth = halfHeight * aspect;
			Vector3 local = new Vector3((position.x * 2f - 1f) * halfWidth, (position.y * 2f - 1f) * halfHeight, position.z);
			return CameraPosition + CameraRotation * local;
		}

		/// <summary>World point to screen point in pixels (z the depth in front of the camera).</summary>
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			return ViewportToScreenPoint(WorldToViewportPoint(position));
		}

		/// <summary>Screen point in pixels to viewport point.</summary>
		public Vector3 ScreenToViewportPoint(Vector3 position)
		{
			return new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
		}

		/// <summary>Viewport point to screen point in pixels.</summary>
		public Vector3 ViewportToScreenPoint(Vector3 position)
		{
			return new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
		}

		/// <summary>Ray from the near clip plane through a viewport point.</summary>
		public Ray ViewportPointToRay(Vector3 position)
		{
			Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			Vector3 direction;
			if (orthographic)
			{
				direction = CameraRotation * new Vector3(0f, 0f, 1f);
			}
			else
			{
				direction = (origin - CameraPosition).normalized;
			}
			return new Ray(origin, direction);
		}

		/// <summary>Ray from the near clip plane through a screen point in pixels.</summary>
		public Ray ScreenPointToRay(Vector3 position)
		{
			return ViewportPointToRay(ScreenToViewportPoint(position));
		}
	}

	/// <summary>
	/// The listener that hears audio (nothing is heard here); volume and pause are plain state.
	/// </summary>
	public class AudioListener : Behaviour
	{
	}
}
