// Stand-in helper for the Unity engine's maths types: formats floats the way Unity's (Mono) runtime printed them.
using System;
using System.Globalization;

namespace UnityEngine
{
	/// <summary>
	/// Float formatting shared by the maths types' ToString: invariant culture by default, and no
	/// "-0.0" for negative zero or for small negatives that round to zero (the old runtime printed "0.0").
	/// </summary>
	internal static class FloatFormat
	{
		internal static string Format(float value, string format, IFormatProvider formatProvider)
		{
			if (formatProvider == null)
			{
				formatProvider = CultureInfo.InvariantCulture;
			}
			string text = value.ToString(format, formatProvider);
			if (text.Length > 1 && text[0] == '-' && IsZeroText(text))
			{
				text = text.Substring(1);
			}
			return text;
		}

		private static bool IsZeroText(string text)
		{
			for (int i = 1; i < text.Length; i++)
			{
				char c = text[i];
				if (c >= '1' && c <= '9')
				{
					return false;
				}
				if (c == 'E' || c == 'e')
				{
					break;
				}
			}
			return true;
		}
	}
}
