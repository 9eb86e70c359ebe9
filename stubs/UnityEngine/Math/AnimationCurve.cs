// Stand-in for the Unity engine's AnimationCurve and Keyframe: a float curve of keys evaluated by cubic Hermite interpolation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// One key of an AnimationCurve: a value at a time with incoming and outgoing slopes.
	/// </summary>
	[Serializable]
	public struct Keyframe
	{
		public float time;
		public float value;
		public float inTangent;
		public float outTangent;

		public Keyframe(float time, float value)
		{
			this.time = time;
			this.value = value;
			this.inTangent = 0f;
			this.outTangent = 0f;
		}

		public Keyframe(float time, float value, float inTangent, float outTangent)
		{
			this.time = time;
			this.value = value;
			this.inTangent = inTangent;
			this.outTangent = outTangent;
		}
	}

	/// <summary>
	/// A float curve over time made of keys sorted by time. Between two keys it is a cubic Hermite
	/// segment using the left key's out-slope and the right key's in-slope (a step if either slope is infinite);
	/// before the first key / after the last it holds the end value.
	/// </summary>
	[Serializable]
	public class AnimationCurve : IEquatable<AnimationCurve>
	{
		private readonly List<Keyframe> m_Keys = new List<Keyframe>();

		public AnimationCurve()
		{
		}

		public AnimationCurve(params Keyframe[] keys)
		{
			this.keys = keys;
		}

		/// <summary>All keys, sorted by time (a copy). Setting replaces them.</summary>
		public Keyframe[] keys
		{
			get { return m_Keys.ToArray(); }
			set
			{
				m_Keys.Clear();
				if (value != null)
				{
					m_Keys.AddRange(value);
					SortKeys();
				}
			}
		}

		public int length { get { return m_Keys.Count; } }

		private void SortKeys()
		{
			// Stable by time.
			Keyframe[] arr = m_Keys.ToArray();
			int[] order = new int[arr.Length];
			for (int i = 0; i < order.Length; i++)
			{
				order[i] = i;
			}
			Array.Sort(order, (a, b) =>
			{
				int c = arr[a].time.CompareTo(arr[b].time);
				return c != 0 ? c : a.CompareTo(b);
			});
			m_Keys.Clear();
			foreach (int i in order)
			{
				m_Keys.Add(arr[i]);
			}
		}

		/// <summary>The curve's value at time.</summary>
		public float Evaluate(float time)
		{
			int count = m_Keys.Count;
			if (count == 0)
			{
				return 0f;
			}
			Keyframe first = m_Keys[0];
			if (count == 1 || time <= first.time)
			{
				return first.value;
			}
			Keyframe last = m_Keys[count - 1];
			if (time >= last.time)
			{
				return last.value;
			}
			int hi = 1;
			while (hi < count - 1 && m_Keys[hi].time < time)
			{
				hi++;
			}
			Keyframe k0 = m_Keys[hi - 1];
			Keyframe k1 = m_Keys[hi];
			float dt = k1.time - k0.time;
			if (dt <= 0f)
			{
				return k1.value;
			}
			if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
			{
				return k0.value;
			}
			float t = (time - k0.time) / dt;
			float t2 = t * t;
			float t3 = t2 * t;
			float h00 = 2f * t3 - 3f * t2 + 1f;
			float h10 = t3 - 2f * t2 + t;
			float h01 = -2f * t3 + 3f * t2;
			float h11 = t3 - t2;
			return h00 * k0.value + h10 * dt * k0.outTangent + h01 * k1.value + h11 * dt * k1.inTangent;
		}

		public bool Equals(AnimationCurve other)
		{
			if (ReferenceEquals(other, null))
			{
				return false;
			}
			if (ReferenceEquals(this, other))
			{
				return true;
			}
			if (m_Keys.Count != other.m_Keys.Count)
			{
				return false;
			}
			for (int i = 0; i < m_Keys.Count; i++)
			{
				if (!m_Keys[i].Equals(other.m_Keys[i]))
				{
					return false;
				}
			}
			return true;
		}

		public override bool Equals(object o)
		{
			return Equals(o as AnimationCurve);
		}

		public override int GetHashCode()
		{
			int h = 17;
			foreach (Keyframe k in m_Keys)
			{
				h = h * 31 + k.time.GetHashCode() ^ k.value.GetHashCode();
			}
			return h;
		}
	}
}
