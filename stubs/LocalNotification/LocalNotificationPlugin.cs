// Stand-in for the game's Android local-notification plugin (Java class com.cytera.princess.plugin.LocalNotificationPlugin): keeps the scheduled notifications in a list, no device shows them.
using System.Collections.Generic;
using UnityEngine;

namespace com.cytera.princess.plugin
{
	/// <summary>
	/// Reached through AndroidJavaClass("com.cytera.princess.plugin.LocalNotificationPlugin").CallStatic.
	/// scheduleLocalNotification adds to Scheduled, cancelAllLocalNotifications empties it; no
	/// notification is ever received, so the BI queue is always empty.
	/// </summary>
	public static class LocalNotificationPlugin
	{
		/// <summary>
		/// One scheduled notification, as the game passed it.
		/// </summary>
		public class Notification
		{
			public int Seconds;
			public string Title;
			public string Message;
			public string StoreId;
			public string BiType;
		}

		/// <summary>
		/// The notifications scheduled and not cancelled, in the order given.
		/// </summary>
		public static readonly List<Notification> Scheduled = new List<Notification>();

		static LocalNotificationPlugin()
		{
			// The device's schedule goes with the engine run.
			EngineHost.Resetting += Scheduled.Clear;
		}

		public static void scheduleLocalNotification(int seconds, string title, string message, string storeId, string biType)
		{
			Scheduled.Add(new Notification { Seconds = seconds, Title = title, Message = message, StoreId = storeId, BiType = biType });
		}

		public static void cancelAllLocalNotifications()
		{
			Scheduled.Clear();
		}

		public static string popNextMessageForBINotifications()
		{
			return null;
		}
	}
}
