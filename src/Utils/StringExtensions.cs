namespace Princess.Utils
{
	/// <summary>
	/// Ordinal (culture-free, case-sensitive) prefix and suffix tests on strings. A null string
	/// or null value gives false.
	/// </summary>
	public static class StringExtensions
	{
		public static bool FastStartsWith(this string text, string value)
		{
			if (text == null || value == null || value.Length > text.Length)
			{
				return false;
			}
			for (int i = 0; i < value.Length; i++)
			{
				if (text[i] != value[i])
				{
					return false;
				}
			}
			return true;
		}

		public static bool FastEndsWith(this string text, string value)
		{
			if (text == null || value == null || value.Length > text.Length)
			{
				return false;
			}
			int offset = text.Length - value.Length;
			for (int i = 0; i < value.Length; i++)
			{
				if (text[offset + i] != value[i])
				{
					return false;
				}
			}
			return true;
		}
	}
}
