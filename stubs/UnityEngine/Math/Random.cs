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
	}
}
