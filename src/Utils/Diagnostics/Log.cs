/*
 * A static logger that formats messages, filters them by a bit-flag level mask and passes each
 * surviving entry to every registered appender. Entries made before Start are queued and replayed
 * once Start sets the started flag; turning Enabled back on also runs Start. Each level method
 * checks the disabled flag, a null message and the mask before building an entry, and ProcessEntry
 * checks the mask again at dispatch. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Princess.Game;

namespace Princess.Utils.Diagnostics
{

    public static class Log
    {
        /// <summary>
        /// Null until an entry arrives before Start; set back to null after each flush.
        /// </summary>
        private static List<LogEntry> pendingEntries;
        private static bool started;
        public static Dictionary<LogLevel, string> LogLevelNameLookup;

        /// <summary>
        /// Bit mask of levels allowed through; with None nothing is logged, while Error | Warning
        /// passes those two and drops Info.
        /// </summary>
        public static LogLevel ErrorLevels = LogLevel.None;
        private static List<ILogAppender> logAppenders = new List<ILogAppender>();
        private static bool disabled = false;

        public static void AddAppender(ILogAppender appender)
        {
            if (appender == null) { throw new ArgumentNullException("appender"); }
            logAppenders.Add(appender);
        }

        public static void Start()
        {
            // Rebuilt on every call, so a repeated Start does not throw on duplicate keys.
            LogLevelNameLookup = new Dictionary<LogLevel, string>();
            LogLevelNameLookup.Add(LogLevel.Critical, "CRITICAL");
            LogLevelNameLookup.Add(LogLevel.Error, "ERROR");
            LogLevelNameLookup.Add(LogLevel.Warning, "WARNING");
            LogLevelNameLookup.Add(LogLevel.Debug, "DEBUG");
            LogLevelNameLookup.Add(LogLevel.Info, "INFO");
            Start(logAppenders);
            disabled = false;
        }

        public static void Start(List<ILogAppender> appenders)
        {
            started = true;
            // Runs after started is set, so replayed entries go to appenders instead of being
            // queued again.
            FlushPendingEntries();
        }

        public static void FlushPendingEntries()
        {
            if (pendingEntries == null) { return; }
            for (var i = 0; i < pendingEntries.Count; i++)
            {
                ProcessEntry(pendingEntries[i]);
            }

            pendingEntries = null;
        }

        public static bool Enabled
        {
            get { return !disabled; }
            set
            {
                var oldDisableValue = disabled;
                disabled = !value;
                // Setting the current value does nothing; only a change from disabled to enabled
                // calls Start.
                if (oldDisableValue == disabled)
                {
                    return;
                }
                if (!disabled)
                {
                    Start();
                }
            }
        }

        public static void Clear()
        {
            // Replaces the list, so earlier appenders no longer receive entries; queued entries
            // are kept.
            logAppenders = new List<ILogAppender>();
        }

        public static void Reset()
        {
            Clear();
            // After Reset, entries queue again until the next Start.
            started = false;
        }

        private static void ProcessEntry(LogEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }

            // Set on every pass, so a queued entry is stamped again when it is flushed.
            entry.Timestamp = DateTime.UtcNow;

            if (!started)
            {
                if (pendingEntries == null) { pendingEntries = new List<LogEntry>(); }
                pendingEntries.Add(entry);
                return;
            }

            // A level is dispatched only if its bit is in the mask; for example, Debug against
            // Error | Warning gives zero and returns.
            if ((ErrorLevels & entry.Level) == 0) { return; }

            foreach (var appender in logAppenders)
            {
                appender.AddLogMessage(entry);
            }
        }

        /// <summary>
        /// Calls to this method, including evaluation of their arguments, are compiled out unless
        /// UNITY_EDITOR or DEBUG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR"), System.Diagnostics.Conditional("DEBUG")]
        public static void Debug(string message, params object[] args)
        {

            if (disabled) { return; }

            if (message == null) { throw new ArgumentNullException("message"); }

            if (!ErrorLevels.IsSetInt(LogLevel.Debug)) return;

       
            // string.Format throws FormatException if the message refers to more arguments than
            // were passed.
            var entry = new LogEntry
            {
                Message = string.Format(message, args),
                Level = LogLevel.Debug,
            };

            ProcessEntry(entry);

        }

        public static void Critical(string message, params object[] args)
        {
            if (disabled) { return; }

            if (message == null) { throw new ArgumentNullException("message"); }

            if (!ErrorLevels.IsSetInt(LogLevel.Critical)) return;

            var entry = new LogEntry
            {
                Message = string.Format(message, args),
                Level = LogLevel.Critical
            };
            ProcessEntry(entry);
        }

        public static void Warning(string message, params object[] args)
        {
            if (disabled) { return; }

            if (message == null) { throw new ArgumentNullException("message"); }

            if (!ErrorLevels.IsSetInt(LogLevel.Warning)) return;

            var entry = new LogEntry
            {
                Message = string.Format(message, args),
                Level = LogLevel.Warning
            };
            ProcessEntry(entry);
        }

        public static void Error(string message, params object[] args)
        {
            if (disabled) { return; }

            if (message == null) { throw new ArgumentNullException("message"); }

            if (!ErrorLevels.IsSetInt(LogLevel.Error)) return;

            var entry = new LogEntry
            {
                Message = string.Format(message, args),
                Level = LogLevel.Error
            };
            ProcessEntry(entry);

        }

        public static void Info(string message, params object[] args)
        {
            if (disabled) { return; }

            if (message == null) { throw new ArgumentNullException("message"); }

            if (!ErrorLevels.IsSetInt(LogLevel.Info)) return;
       
            var entry = new LogEntry
            {
                Message = string.Format(message, args),
                Level = LogLevel.Info
            };

            ProcessEntry(entry);

        }
    }
}
