using System;

using Princess.Utils.Diagnostics;

namespace Princess.Utils.Test.Integration
{
	/// <summary>
	/// Checks for the integration test states. A failed check does not throw: it logs an error
	/// through Log ("Assert.True failed: message") and returns false, so the test goes on.
	/// message is a string.Format pattern for args.
	/// </summary>
	public static class Assert
	{
		public static bool True(bool condition, string message, params object[] args)
		{
			return Check(condition, "True", message, args);
		}

		public static bool False(bool condition, string message, params object[] args)
		{
			return Check(!condition, "False", message, args);
		}

		/// <summary>
		/// An engine object that has been destroyed counts as null.
		/// </summary>
		public static bool NotNull(object value, string message, params object[] args)
		{
			UnityEngine.Object engineObject = value as UnityEngine.Object;
			bool isNull = value is UnityEngine.Object ? engineObject == null : value == null;
			return Check(!isNull, "NotNull", message, args);
		}

		private static bool Check(bool passed, string checkName, string message, params object[] args)
		{
			if (passed)
			{
				return true;
			}
			Log.Error("Assert.{0} failed: {1}", checkName, FormatMessage(message, args));
			return false;
		}

		private static string FormatMessage(string message, object[] args)
		{
			if (message == null)
			{
				return string.Empty;
			}
			if (args == null || args.Length == 0)
			{
				return message;
			}
			try
			{
				return string.Format(message, args);
			}
			catch (FormatException)
			{
				return message;
			}
		}
	}
}
