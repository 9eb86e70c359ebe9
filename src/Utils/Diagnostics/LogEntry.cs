using System;

namespace Princess.Utils.Diagnostics
{
	/// <summary>
	/// One log message as handed to each ILogAppender. Log stamps Timestamp (UTC) when it
	/// processes the entry.
	/// </summary>
	public class LogEntry
	{
		public LogLevel Level { get; set; }
		public string Message { get; set; }
		public DateTime Timestamp { get; set; }

		public LogEntry()
		{
			Level = LogLevel.None;
			Message = string.Empty;
			Timestamp = DateTime.UtcNow;
		}
	}
}
