using UnityEngine;
using Princess.Utils;

namespace Princess.Plugin.MemoryMonitor
{
	/// <summary>
	/// The Android memory monitor. There is no Android device under the engine stand-in, so it
	/// reads no device data and reports the same values as MemoryMonitorManager.
	/// </summary>
	public class MemoryMonitorAndroidManager : MemoryMonitorManager
	{
		
	}
}
