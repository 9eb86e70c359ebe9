/*
 * Collects every LogEntry the game's Log hands it, so tests can read back messages level by level.
 */
using System.Collections.Generic;
using Princess.Utils.Diagnostics;

namespace Princess.Tests
{
	/// <summary>
	/// Starts the game's Log with every level on and keeps what reaches it.
	/// </summary>
	public class LogCapture : ILogAppender
	{
		public readonly List<LogEntry> Entries = new List<LogEntry>();

		public static LogCapture Start(LogLevel levels = LogLevel.Critical | LogLevel.Error | LogLevel.Warning | LogLevel.Info | LogLevel.Debug)
		{
			var capture = new LogCapture();
			Log.Reset();
			Log.ErrorLevels = levels;
			Log.AddAppender(capture);
			// Start comes last; entries logged before it are held and only delivered once it runs.
			Log.Start();
			return capture;
		}

		public void AddLogMessage(LogEntry logEntry)
		{
			Entries.Add(logEntry);
		}

		public List<string> Messages(LogLevel level)
		{
			var list = new List<string>();
			foreach (var e in Entries)
			{
				// Compares with ==, not a flag test, so a combined mask matches only entries of
				// that exact value.
				if (e.Level == level)
				{
					list.Add(e.Message);
				}
			}
			return list;
		}
	}
}
