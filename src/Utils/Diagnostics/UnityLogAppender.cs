/*
 * Writes log entries to the Unity console. Each entry becomes one line with a time stamp and
 * level, cut to at most 1024 characters, and is sent to the Unity call that matches its severity.
 */
using System;

using UnityEngine;

namespace Princess.Utils.Diagnostics
{
	public class UnityLogAppender : ILogAppender
	{
		#region self variables...
		protected LogEntry Entry;
		#endregion

		#region ILogAppender implementation
		public void AddLogMessage (LogEntry entry)
		{
			if(entry == null) { throw new ArgumentNullException("entry"); }
			Entry = entry;
			// The time is written as hours:minutes:seconds:milliseconds, e.g. 9:05:03.007 becomes
			// "09:05:03:007 " followed by the level name and the message.
			string s = String.Format("{0:00}:{1:00}:{2:00}:{3:000} {4}: {5}", entry.Timestamp.Hour, entry.Timestamp.Minute, entry.Timestamp.Second, entry.Timestamp.Millisecond, Log.LogLevelNameLookup[entry.Level], entry.Message); 
			s = TruncateString(s, 1024);

			switch(Entry.Level)
			{
				case LogLevel.Critical:
					// Critical entries are wrapped in an Exception so they appear as exceptions in
					// the console.
					Debug.LogException(new Exception(s));
					break;
				case LogLevel.Error:
					Debug.LogError(s);
					break;
				case LogLevel.Warning:
					Debug.LogWarning(s);
					break;
				default:
					Debug.Log(s);
					break;
			}
		}
		#endregion
		
		#region private methods
		private string TruncateString(string s, int maxLength)
		{
			if (string.IsNullOrEmpty(s))
			{
				return s;
			}

			// Keeps the first maxLength characters, so a 1500-character line is cut to 1024.
			return s.Length <= maxLength ? s : s.Substring(0, maxLength);
		}
		#endregion
	}
}
