// Stand-in for the Cytera ELVOFEN analytics SDK (Cytera.ELVOFENAnalytics.ELVOFENAnalytics): records events in memory and logs them; no network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Cytera.ELVOFENAnalytics
{
	/// <summary>
	/// One analytics event as it was logged: its name and a copy of its payload.
	/// </summary>
	public class ELVOFENAnalyticsEvent
	{
		public string Name { get; private set; }
		public Dictionary<string, object> Data { get; private set; }

		public ELVOFENAnalyticsEvent(string name, Dictionary<string, object> data)
		{
			Name = name;
			Data = data;
		}
	}

	/// <summary>
	/// The analytics SDK. Nothing is sent anywhere: each event is appended to Events and written to
	/// Debug.Log.
	/// </summary>
	public class ELVOFENAnalytics
	{
		private static ELVOFENAnalytics sharedAnalytics;

		private readonly List<ELVOFENAnalyticsEvent> events = new List<ELVOFENAnalyticsEvent>();

		/// <summary>
		/// The one shared instance, created on first use.
		/// </summary>
		public static ELVOFENAnalytics SharedAnalytics
		{
			get
			{
				if (sharedAnalytics == null)
				{
					sharedAnalytics = new ELVOFENAnalytics();
				}
				return sharedAnalytics;
			}
		}

		/// <summary>
		/// Forgets the shared instance (with its events and keys), for tests.
		/// </summary>
		public static void ResetForTests()
		{
			sharedAnalytics = null;
		}

		public bool IsInitialized { get; private set; }
		public string AnalyticsKey { get; private set; }
		public string AnalyticsSecret { get; private set; }

		/// <summary>
		/// The events logged so far, oldest first (a copy).
		/// </summary>
		public List<ELVOFENAnalyticsEvent> Events
		{
			get
			{
				lock (events)
				{
					return new List<ELVOFENAnalyticsEvent>(events);
				}
			}
		}

		/// <summary>
		/// Stores the key and secret; the host object is not needed since nothing is sent.
		/// </summary>
		public void initWithAnalyticsKeySerect(MonoBehaviour host, string key, string secret)
		{
			AnalyticsKey = key;
			AnalyticsSecret = secret;
			IsInitialized = true;
		}

		public void LogAppStart()
		{
			Record("app_start", null);
		}

		public void LogAppBackground()
		{
			Record("app_background", null);
		}

		public void LogAppForeground()
		{
			Record("app_foreground", null);
		}

		/// <summary>
		/// Logs a "game_action" event with the payload.
		/// </summary>
		public void LogGameAction(Dictionary<string, object> data)
		{
			Record("game_action", data);
		}

		/// <summary>
		/// Logs an event named by context with the payload.
		/// </summary>
		public void LogAnalyticsEventWithContext(string context, Dictionary<string, object> data)
		{
			if (string.IsNullOrEmpty(context))
			{
				throw new ArgumentException("an analytics event needs a context name", "context");
			}
			Record(context, data);
		}

		private void Record(string name, Dictionary<string, object> data)
		{
			Dictionary<string, object> copy = data == null ? new Dictionary<string, object>() : new Dictionary<string, object>(data);
			lock (events)
			{
				events.Add(new ELVOFENAnalyticsEvent(name, copy));
			}
			Debug.Log("ELVOFENAnalytics: " + name + " " + Describe(copy));
		}

		private static string Describe(object value)
		{
			if (value == null)
			{
				return "null";
			}
			if (value is string)
			{
				return "\"" + value + "\"";
			}
			if (value is IDictionary dict)
			{
				StringBuilder sb = new StringBuilder("{");
				bool first = true;
				foreach (DictionaryEntry entry in dict)
				{
					if (!first)
					{
						sb.Append(", ");
					}
					first = false;
					sb.Append(entry.Key).Append(": ").Append(Describe(entry.Value));
				}
				return sb.Append('}').ToString();
			}
			if (value is IEnumerable list)
			{
				StringBuilder sb = new StringBuilder("[");
				bool first = true;
				foreach (object item in list)
				{
					if (!first)
					{
						sb.Append(", ");
					}
					first = false;
					sb.Append(Describe(item));
				}
				return sb.Append(']').ToString();
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
