// Stand-in for the Unity engine's Gradient: colour and alpha keys evaluated by linear blending (or stepping).
using System;

namespace UnityEngine
{
	/// <summary>How a Gradient goes from one key to the next.</summary>
	public enum GradientMode
	{
		Blend = 0,
		Fixed = 1
	}

	/// <summary>A colour key of a Gradient: colour at a time in [0,1].</summary>
	[Serializable]
	public struct GradientColorKey
	{
		public Color color;
		public float time;

		public GradientColorKey(Color col, float time)
		{
			this.color = col;
			this.time = time;
		}
	}

	/// <summary>An alpha key of a Gradient: alpha at a time in [0,1].</summary>
	[Serializable]
	public struct GradientAlphaKey
	{
		public float alpha;
		public float time;

		public GradientAlphaKey(float alpha, float time)
		{
			this.alpha = alpha;
			this.time = time;
		}
	}

	/// <summary>
	/// A colour ramp over [0,1]. Colour and alpha are interpolated separately from their own keys.
	/// A new gradient is opaque white (keys at 0 and 1).
	/// </summary>
	[Serializable]
	public class Gradient : IEquatable<Gradient>
	{
		private GradientColorKey[] m_ColorKeys;
		private GradientAlphaKey[] m_AlphaKeys;

		public Gradient()
		{
			m_ColorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
			m_AlphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
			mode = GradientMode.Blend;
		}

		public GradientMode mode { get; set; }

		/// <summary>The colour at time (clamped to the first/last key outside their range).</summary>
		public Color Evaluate(float time)
		{
			Color c = EvaluateColor(time);
			c.a = EvaluateAlpha(time);
			return c;
		}

		private Color EvaluateColor(float time)
		{
			GradientColorKey[] keys = m_ColorKeys;
			if (keys.Length == 0)
			{
				return Color.white;
			}
			if (time <= keys[0].time)
			{
				return keys[0].color;
			}
			for (int i = 1; i < keys.Length; i++)
			{
				if (time <= keys[i].time)
				{
					if (mode == GradientMode.Fixed)
					{
						return keys[i].color;
					}
					float span = keys[i].time - keys[i - 1].time;
					float t = span > 0f ? (time - keys[i - 1].time) / span : 1f;
					return Color.LerpUnclamped(keys[i - 1].color, keys[i].color, t);
				}
			}
			return keys[keys.Length - 1].color;
		}

		private float EvaluateAlpha(float time)
		{
			GradientAlphaKey[] keys = m_AlphaKeys;
			if (keys.Length == 0)
			{
				return 1f;
			}
			if (time <= keys[0].time)
			{
				return keys[0].alpha;
			}
			for (int i = 1; i < keys.Length; i++)
			{
				if (time <= keys[i].time)
				{
					if (mode == GradientMode.Fixed)
					{
						return keys[i].alpha;
					}
					float span = keys[i].time - keys[i - 1].time;
					float t = span > 0f ? (time - keys[i - 1].time) / span : 1f;
					return keys[i - 1].alpha + (keys[i].alpha - keys[i - 1].alpha) * t;
				}
			}
			return keys[keys.Length - 1].alpha;
		}

		public bool Equals(Gradient other)
		{
			if (ReferenceEquals(other, null))
			{
				return false;
			}
			if (ReferenceEquals(this, other))
			{
				return true;
			}
			if (mode != other.mode || m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length)
			{
				return false;
			}
			for (int i = 0; i < m_ColorKeys.Length; i++)
			{
				if (!m_ColorKeys[i].color.Equals(other.m_ColorKeys[i].color) || m_ColorKeys[i].time != other.m_ColorKeys[i].time)
				{
					return false;
				}
			}
			for (int i = 0; i < m_AlphaKeys.Length; i++)
			{
				if (m_AlphaKeys[i].alpha != other.m_AlphaKeys[i].alpha || m_AlphaKeys[i].time != other.m_AlphaKeys[i].time)
				{
					return false;
				}
			}
			return true;
		}

		public override bool Equals(object o)
		{
			return Equals(o as Gradient);
		}

		public override int GetHashCode()
		{
			return (int)mode ^ (m_ColorKeys.Length << 4) ^ (m_AlphaKeys.Length << 8);
		}
	}
}
