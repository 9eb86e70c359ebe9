/*
 * Small numeric helpers for chance and ratio values.
 */
using System;

namespace Princess.Utils
{
	public class Formulas
	{
		public static float NormalizedDropChance(float actionTimer, float rateOfEntry, float minChance, float maxChance, float slope)
		{
			if (rateOfEntry <= 0f) return 100f;
			// Example: timer 5, rate 10, slope 0.5 and min 10 give 35; only the upper bound is
			// applied.
			float normalVal = actionTimer / rateOfEntry * 100f * slope + minChance;
			normalVal = Math.Min(normalVal, maxChance);
			return normalVal;
		}

		public static float GetRatioFloat(int val, int min, int max)
		{
			int diff = max - min;
			float inc = 0.0f;
			if (diff != 0)
			{
				int valMinRatio = val - min;
				inc = valMinRatio / (float)diff;
			}
			return inc;
		}
	}
}
