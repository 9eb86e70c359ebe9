// Stand-in for the Unity engine's Random: a global pseudo-random source backed by a seeded System.Random so runs are reproducible.
using System;

namespace UnityEngine
{
	/// <summary>
	/// Global pseudo-random numbers. Backed by System.Random with a fixed default seed (0), so a run
	/// is reproducible; assigning <see cref="seed"/> or calling <see cref="InitState"/> restarts the sequence.
	/// </summary>
	public static class Random
	{
		private static readonly object sync = new object();
		private static int currentSeed;
		private static System.Random generator = new System.Random(0);

		/// <summary>The seed last given; setting it restarts the sequence.</summary>
		public static int seed
		{
			get
			{
				lock (sync)
				{
					return currentSeed;
				}
			}
			set
			{
				InitState(value);
			}
		}

		/// <summary>Restarts the sequence from the given seed.</summary>
		public static void InitState(int seed)
		{
			lock (sync)
			{
				currentSeed = seed;
				generator = new System.Random(seed);
			}
		}

		/// <summary>A float in [0, 1], both ends inclusive.</summary>
		public static float value
		{
			get
			{
				lock (sync)
				{
					return generator.Next(0x1000001) / (float)0x1000000;
				}
			}
		}

		/// <summary>A float in [min, max], both ends inclusive.</summary>
		public static float Range(float min, float max)
		{
			float t = value;
			return min + (max - min) * t;
		}

		/// <summary>An int in [min, max) (max exclusive); returns min when min == max, and a value in (max, min] when max &lt; min.</summary>
		public static int Range(int min, int max)
		{
			lock (sync)
			{
				if (min < max)
				{
					return (int)(min + (long)(generator.NextDouble() * ((long)max - min)));
				}
				if (min > max)
				{
					return (int)(min - (long)(generator.NextDouble() * ((long)min - max)));
				}
				return min;
			}
		}

		/// <summary>A random point inside (or on) the unit circle.</summary>
		public static Vector2 insideUnitCircle
		{
			get
			{
				float angle = value * 2f * Mathf.PI;
				float radius = (float)Math.Sqrt(value);
				return new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
			}
		}

		/// <summary>A random point on the unit sphere surface.</summary>
		public static Vector3 onUnitSphere
		{
			get
			{
				float z = value * 2f - 1f;
				float angle = value * 2f * Mathf.PI;
				float r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
				return new Vector3(r * (float)Math.Cos(angle), r * (float)Math.Sin(angle), z);
			}
		}

		/// <summary>A random point inside (or on) the unit sphere.</summary>
		public static Vector3 insideUnitSphere
		{
			get
			{
				Vector3 direction = onUnitSphere;
				float radius = (float)Math.Pow(value, 1.0 / 3.0);
				return direction * radius;
			}
		}

		/// <summary>A uniformly random rotation.</summary>
		public static Quaternion rotation
		{
			get
			{
				float u1 = value;
				float u2 = value * 2f * Mathf.PI;
				float u3 = value * 2f * Mathf.PI;
				float a = (float)Math.Sqrt(1f - u1);
				float b = (float)Math.Sqrt(u1);
				return new Quaternion(a * (float)Math.Sin(u2), a * (float)Math.Cos(u2), b * (float)Math.Sin(u3), b * (float)Math.Cos(u3));
			}
		}

		public static Quaternion rotationUniform
		{
			get { return rotation; }
		}

		public static Color ColorHSV()
		{
			return ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
		}

		public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
		{
			float h = Mathf.Lerp(hueMin, hueMax, value);
			float s = Mathf.Lerp(saturationMin, saturationMax, value);
			float v = Mathf.Lerp(valueMin, valueMax, value);
			Color c = Color.HSVToRGB(h, s, v);
			c.a = Mathf.Lerp(alphaMin, alphaMax, value);
			return c;
		}
	}
}
