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
			return text != null && value != null && text.StartsWith(value, System.StringComparison.Ordinal);
		}

		public static bool FastEndsWith(this string text, string value)
		{
			return text != null && value != null && text.EndsWith(value, System.StringComparison.Ordinal);
		}
	}
}
