/*
 * A flags enum where each level has its own bit, so levels combine; for example, Error | Warning
 * is 6.
 */
using System;

namespace Princess.Utils.Diagnostics
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Critical = 1,
        Error = 2,
        Warning = 4,
        Debug = 8,
        Info = 16
    }
}
