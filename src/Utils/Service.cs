using System.Collections.Generic;

namespace Princess.Utils
{
	/// <summary>
	/// Service locator: one instance per type argument. Get gives null (the default) for a type
	/// that was never set or was cleared; Set replaces any earlier instance and returns its
	/// argument. The slot is chosen by the type argument, so Set((ICore)core) is found by
	/// Get&lt;ICore&gt;() only, not by Get&lt;Core&gt;().
	/// </summary>
	public static class Service
	{
		private static readonly object sync = new object();
		private static readonly List<IServiceWrapper> services = new List<IServiceWrapper>();

		/// <summary>
		/// Holds the instance of one service type and its entry in the registration list.
		/// </summary>
		private sealed class ServiceWrapper<T> : IServiceWrapper
		{
			public static ServiceWrapper<T> Registered;

			public T Value;

			public object Instance
			{
				get { return Value; }
			}

			public void Unset()
			{
				Value = default(T);
				if (Registered == this)
				{
					Registered = null;
				}
			}
		}

		/// <summary>
		/// The registered services in the order they were first set; a snapshot, so services may
		/// be set or cleared while it is walked.
		/// </summary>
		public static IEnumerator<IServiceWrapper> Services
		{
			get
			{
				lock (sync)
				{
					return new List<IServiceWrapper>(services).GetEnumerator();
				}
			}
		}

		public static T Get<T>()
		{
			ServiceWrapper<T> wrapper = ServiceWrapper<T>.Registered;
			return wrapper == null ? default(T) : wrapper.Value;
		}

		public static T Set<T>(T instance)
		{
			lock (sync)
			{
				ServiceWrapper<T> wrapper = ServiceWrapper<T>.Registered;
				if (wrapper == null)
				{
					wrapper = new ServiceWrapper<T>();
					ServiceWrapper<T>.Registered = wrapper;
					services.Add(wrapper);
				}
				wrapper.Value = instance;
			}
			return instance;
		}

		/// <summary>
		/// True when a non-null instance is set for T.
		/// </summary>
		public static bool IsSet<T>()
		{
			ServiceWrapper<T> wrapper = ServiceWrapper<T>.Registered;
			return wrapper != null && wrapper.Value != null;
		}

		public static void Clear<T>()
		{
			lock (sync)
			{
				ServiceWrapper<T> wrapper = ServiceWrapper<T>.Registered;
				if (wrapper == null)
				{
					return;
				}
				services.Remove(wrapper);
				wrapper.Unset();
			}
		}

		/// <summary>
		/// Unsets every service; afterwards each Get gives null until it is set again.
		/// </summary>
		public static void ResetAll()
		{
			List<IServiceWrapper> all;
			lock (sync)
			{
				all = new List<IServiceWrapper>(services);
				services.Clear();
			}
			foreach (IServiceWrapper wrapper in all)
			{
				wrapper.Unset();
			}
		}
	}
}
