// Stand-in for the Unity engine's Debug: logging to the console (and Application.logMessageReceived); drawing calls do nothing.
using System;

namespace UnityEngine
{
	/// <summary>
	/// Logging. Each message goes to EngineHost's log writer (the console by default) and to Application.logMessageReceived.
	/// </summary>
	public static class Debug
	{
		static readonly object sync = new object();

		/// <summary>Where log lines are written; null means the current Console.Out (stand-in host API).</summary>
		public static System.IO.TextWriter Writer { get; set; }

		/// <summary>When true, nothing is written (events are still raised) (stand-in host API).</summary>
		public static bool Quiet { get; set; }

		/// <summary>True (development build).</summary>
		public static bool isDebugBuild
		{
			get { return true; }
		}

		/// <summary>Logs a message.</summary>
		public static void Log(object message)
		{
			Write(LogType.Log, message);
		}

		/// <summary>Logs a formatted message.</summary>
		public static void LogFormat(string format, params object[] args)
		{
			Write(LogType.Log, string.Format(format, args));
		}

		/// <summary>Logs a warning.</summary>
		public static void LogWarning(object message)
		{
			Write(LogType.Warning, message);
		}

		/// <summary>Logs an error.</summary>
		public static void LogError(object message)
		{
			Write(LogType.Error, message);
		}

		/// <summary>Logs an exception.</summary>
		public static void LogException(Exception exception)
		{
			Emit(LogType.Exception, exception == null ? "null" : exception.GetType().Name + ": " + exception.Message, exception == null ? "" : exception.StackTrace ?? "");
		}

		/// <summary>Does nothing (no rendering).</summary>
		public static void DrawLine(Vector3 start, Vector3 end, Color color)
		{
		}

		/// <summary>Does nothing (no rendering).</summary>
		public static void DrawRay(Vector3 start, Vector3 dir, Color color)
		{
		}

		/// <summary>Does nothing (no rendering).</summary>
		public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
		{
		}

		static void Write(LogType type, object message)
		{
			Emit(type, message == null ? "Null" : message.ToString(), "");
		}

		static void Emit(LogType type, string text, string stackTrace)
		{
			lock (sync)
			{
				System.IO.TextWriter w = Writer ?? Console.Out;
				if (!Quiet)
				{
					w.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
					if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace))
					{
						w.WriteLine(stackTrace);
					}
				}
			}
			Application.RaiseLog(text, stackTrace, type);
		}
	}

	/// <summary>
	/// Kinds of log message.
	/// </summary>
	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4
	}
}
