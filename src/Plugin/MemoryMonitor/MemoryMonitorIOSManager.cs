/*
 * iOS variant of MemoryMonitorManager that overrides nothing, so every base default applies.
 */
using UnityEngine;
using Princess.Utils;

namespace Princess.Plugin.MemoryMonitor
{
	public class MemoryMonitorIOSManager : MemoryMonitorManager
	{
		
	}
}
