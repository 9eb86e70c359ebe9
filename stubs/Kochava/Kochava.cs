// Stand-in for the Kochava attribution SDK's Kochava component: records the events fired, sends nothing.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The Kochava tracker component. Settings are plain fields read by StartUp; FireEvent appends to
/// FiredEvents (and logs when debugMode is on). No network.
/// </summary>
public class Kochava : MonoBehaviour
{
	/// <summary>
	/// One fired event: its name and value text.
	/// </summary>
	public class FiredEvent
	{
		public string Name { get; private set; }
		public string Value { get; private set; }

		public FiredEvent(string name, string value)
		{
			Name = name;
			Value = value;
		}
	}

	public string kochavaAppId;
	public string appVersion;
	public string appCurrency;
	public bool debugMode;
	public bool incognitoMode;
	public bool requestAttribution;

	private static Kochava started;
	private static readonly List<FiredEvent> firedEvents = new List<FiredEvent>();

	/// <summary>
	/// The tracker that ran StartUp most recently, or null.
	/// </summary>
	public static Kochava StartedInstance
	{
		get { return started; }
	}

	/// <summary>
	/// Events fired so far, oldest first (a copy).
	/// </summary>
	public static List<FiredEvent> FiredEvents
	{
		get
		{
			lock (firedEvents)
			{
				return new List<FiredEvent>(firedEvents);
			}
		}
	}

	/// <summary>
	/// Forgets the started tracker and the fired events, for tests.
	/// </summary>
	public static void ResetForTests()
	{
		started = null;
		lock (firedEvents)
		{
			firedEvents.Clear();
		}
	}

	/// <summary>
	/// Starts the tracker with the fields as they are now.
	/// </summary>
	public void StartUp()
	{
		started = this;
		if (debugMode)
		{
			Debug.Log(string.Format("Kochava (stand-in): started app {0} version {1} currency {2} incognito {3} attribution {4}",
				kochavaAppId, appVersion, appCurrency, incognitoMode, requestAttribution));
		}
	}

	/// <summary>
	/// Records an event; it is kept even before StartUp, as the tracker queues early events.
	/// </summary>
	public static void FireEvent(string eventName, string eventValue)
	{
		lock (firedEvents)
		{
			firedEvents.Add(new FiredEvent(eventName, eventValue));
		}
		if (ReferenceEquals(started, null) || started.debugMode)
		{
			Debug.Log("Kochava (stand-in): event " + eventName + " = " + eventValue);
		}
	}

	private void OnDestroy()
	{
		if (ReferenceEquals(started, this))
		{
			started = null;
		}
	}
}
