// Stand-in for the Unity engine's Rect: a 2D rectangle (x, y, width, height) with Unity's edge/centre accessors.
using System;
using System.Globalization;

namespace UnityEngine
{
	/// <summary>
	/// An axis-aligned 2D rectangle given by its minimum corner (x, y) and its size (width, height).
	/// </summary>
	[Serializable]
	public struct Rect : IEquatable<Rect>, IFormattable
	{
		private float m_XMin;
		private float m_YMin;
		private float m_Width;
		private float m_Height;

		public Rect(float x, float y, float width, float height)
		{
			m_XMin = x;
			m_YMin = y;
			m_Width = width;
			m_Height = height;
		}

		public Rect(Vector2 position, Vector2 size)
		{
			m_XMin = position.x;
			m_YMin = position.y;
			m_Width = size.x;
			m_Height = size.y;
		}

		public Rect(Rect source)
		{
			m_XMin = source.m_XMin;
			m_YMin = source.m_YMin;
			m_Width = source.m_Width;
			m_Height = source.m_Height;
		}

		public float x { get { return m_XMin; } set { m_XMin = value; } }
		public float y { get { return m_YMin; } set { m_YMin = value; } }
		public float width { get { return m_Width; } set { m_Width = value; } }
		public float height { get { return m_Height; } set { m_Height = value; } }

		public Vector2 center
		{
			get { return new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f); }
			set
			{
				m_XMin = value.x - m_Width / 2f;
				m_YMin = value.y - m_Height / 2f;
			}
		}

		public Vector2 min
		{
			get { return new Vector2(xMin, yMin); }
			set
			{
				xMin = value.x;
				yMin = value.y;
			}
		}

		public Vector2 size
		{
			get { return new Vector2(m_Width, m_Height); }
			set
			{
				m_Width = value.x;
				m_Height = value.y;
			}
		}

		/// <summary>Left edge; setting it keeps xMax fixed.</summary>
		public float xMin
		{
			// With a negative width, this stub returns the smaller of x and x + width, unlike
			// Unity, which returns x itself. For x = 10 and width = -4 it gives 6 where Unity
			// gives 10, and xMax gives 10 where Unity gives 6.
			get { return Math.Min(m_XMin, m_XMin + m_Width); }
			set
			{
				float oldMax = xMax;
				m_XMin = value;
				m_Width = oldMax - m_XMin;
			}
		}

		/// <summary>Top (lower y) edge; setting it keeps yMax fixed.</summary>
		public float yMin
		{
			// yMin and yMax differ from Unity in the same way when height is negative.
			get { return Math.Min(m_YMin, m_YMin + m_Height); }
			set
			{
				float oldMax = yMax;
				m_YMin = value;
				m_Height = oldMax - m_YMin;
			}
		}

		public float xMax
		{
			get { return Math.Max(m_XMin, m_XMin + m_Width); }
			set { m_Width = value - m_XMin; }
		}

		public float yMax
		{
			get { return Math.Max(m_YMin, m_YMin + m_Height); }
			set { m_Height = value - m_YMin; }
		}

		public bool Equals(Rect other)
		{
			return m_XMin.Equals(other.m_XMin) && m_YMin.Equals(other.m_YMin) && m_Width.Equals(other.m_Width) && m_Height.Equals(other.m_Height);
		}

		public override bool Equals(object other)
		{
			return other is Rect r && Equals(r);
		}

		public override int GetHashCode()
		{
			return m_XMin.GetHashCode() ^ (m_Width.GetHashCode() << 2) ^ (m_YMin.GetHashCode() >> 2) ^ (m_Height.GetHashCode() >> 1);
		}

		public override string ToString()
		{
			return ToString("F2", CultureInfo.InvariantCulture);
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			if (string.IsNullOrEmpty(format))
			{
				format = "F2";
			}
			if (formatProvider == null)
			{
				formatProvider = CultureInfo.InvariantCulture;
			}
			return "(x:" + FloatFormat.Format(x, format, formatProvider) + ", y:" + FloatFormat.Format(y, format, formatProvider) + ", width:" + FloatFormat.Format(width, format, formatProvider) + ", height:" + FloatFormat.Format(height, format, formatProvider) + ")";
		}
	}
}
