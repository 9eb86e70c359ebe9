/*
 * Unity component that registers itself as the MemoryMonitorManager service on Awake, runs the
 * overridable Init hook and survives scene loads. Its virtual getters return fixed values, which
 * subclasses can override.
 */
using UnityEngine;
using Princess.Utils;
using System;
using Princess.Plugin;


namespace Princess.Plugin.MemoryMonitor
{
	public class MemoryMonitorManager : MonoBehaviour
	{
		public void Awake()
		{
			// A failed registration is only logged, so Init and DontDestroyOnLoad still run.
			try
			{
				Service.Set<MemoryMonitorManager>(this);
			}
			catch (Exception e)
			{
				Debug.Log(" =====> Princess.Plugin.MemoryMonitor.Awake(): Exception: " + e.Message);
			}
			Init();
			DontDestroyOnLoad(gameObject);
		}
		
		protected virtual void Init()
		{
		}

		public virtual ulong GetHeapSize()
		{
			//stub code
			return 10;  
		}

		public virtual ulong GetFreeBytes()
		{
			//stub code
			return 1000000000;
		}
		
		public virtual ulong GetTotalBytes()
		{  
			return 1000000000;
		}

		public virtual float GetBatteryPercent()
		{
			//stub code
			return 1.0f;
		}

		public virtual ulong GetProcessUsedBytes()
		{
			//stub code
			return 0;
		}
	}
}
