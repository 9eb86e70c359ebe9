// Stand-in for the Unity engine's Plane: an infinite plane (normal, distance) with ray intersection.
using System;
using System.Globalization;

namespace UnityEngine
{
	/// <summary>
	/// An infinite plane: points p with Dot(normal, p) + distance == 0.
	/// </summary>
	public struct Plane : IFormattable
	{
		private Vector3 m_Normal;
		private float m_Distance;

		public Plane(Vector3 inNormal, Vector3 inPoint)
		{
			m_Normal = inNormal.normalized;
			m_Distance = -Vector3.Dot(m_Normal, inPoint);
		}

		public Plane(Vector3 inNormal, float d)
		{
			m_Normal = inNormal.normalized;
			m_Distance = d;
		}

		public Plane(Vector3 a, Vector3 b, Vector3 c)
		{
			m_Normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
			m_Distance = -Vector3.Dot(m_Normal, a);
		}

		/// <summary>
		/// Intersects the ray with the plane. Returns true with the distance along the ray when it hits in front;
		/// false with enter 0 when parallel, or with the negative distance when the plane is behind.
		/// </summary>
		public bool Raycast(Ray ray, out float enter)
		{
			float vdot = Vector3.Dot(ray.direction, m_Normal);
			float ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
			if (Mathf.Approximately(vdot, 0f))
			{
				enter = 0f;
				return false;
			}
			enter = ndot / vdot;
			return enter > 0f;
		}

		public override string ToString()
		{
			return ToString("F1", CultureInfo.InvariantCulture);
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			if (string.IsNullOrEmpty(format))
			{
				format = "F1";
			}
			if (formatProvider == null)
			{
				formatProvider = CultureInfo.InvariantCulture;
			}
			return "(normal:" + m_Normal.ToString(format, formatProvider) + ", distance:" + FloatFormat.Format(m_Distance, format, formatProvider) + ")";
		}
	}
}
