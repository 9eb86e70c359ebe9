/*
 * Callback signature receiving a Unity LogType plus strings for the log name, message and stack
 * hash.
 */
using UnityEngine;

namespace Princess.Plugin.HockeyApp
{
    public delegate void WriteLogToDiskCallback( LogType logType, string logName, string logString, string logStackHash );
}
