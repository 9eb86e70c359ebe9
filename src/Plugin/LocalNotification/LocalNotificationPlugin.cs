/*
 * Bridges to an Android Java class through static calls. It schedules and cancels local
 * notifications, and it drains the messages the Java side queues about notification actions,
 * forwarding each one to the BI service. Start only keeps the config, so the static methods work
 * without any instance.
 */
using System;
using UnityEngine;
using Princess.Game.Config;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Utils;

namespace Princess.Plugin.LocalNotification
{
	public class LocalNotificationPlugin : IDisposable, IPlugin
	{
		private const string ANDROID_CLASS = "com.cytera.princess.plugin.LocalNotificationPlugin";
		private const string STACKED_NOTIFICATION_KEY = "ln_stacked_android";
		
		private LocalNotificationPluginConfig Config;
		
		void IDisposable.Dispose()
		{
			Stop();
		}
		
		public void Start(PluginConfig config)
		{
			this.Config = config as LocalNotificationPluginConfig;
		}

		public void Stop()
		{
		}

		/// <summary>
		/// Send BI for received local notification actions
		/// </summary>
		public static void SendBIForReceivedNotifications()
		{
			using(AndroidJavaClass androidClass = new AndroidJavaClass(ANDROID_CLASS))
			{
				string nextMessage;
				// The loop pops messages until the Java side returns null or an empty string, so
				// each queued message is reported once.
				while(!String.IsNullOrEmpty(nextMessage = androidClass.CallStatic<string>("popNextMessageForBINotifications")))
				{
					// Splitting into at most three parts keeps any commas in the third field; for
					// example "true,daily,push,x" gives "true", "daily" and "push,x". Messages
					// with fewer than three parts are skipped.
					string[] bits = nextMessage.Split(new char[]{','}, 3);
					if (bits != null && bits.Length == 3)
					{
						string storedApp = string.Empty;
						if (!String.IsNullOrEmpty(bits[0]))
						{
							// bool.Parse accepts only true or false, ignoring case, and other text
							// throws out of this method. An empty first field sends an empty app
							// state.
							bool boolVal = bool.Parse(bits[0]);
							storedApp = boolVal ? "view" : "close";
						}
						string notificationType = bits[1];
						string storedChannel = bits[2];
						Service.Get<BI>().SendLocalNotificationAction(storedChannel, notificationType, storedApp);
					}
				}
			}
		}
		
		public static void RegisterForNotifications()
		{			
			
		}
		
		public static void ClearIconBadges()
		{
			
		}
		
		/// <summary>
		/// Schedule a local notification
		/// </summary>
		public static void ScheduleLocalNotification(int seconds, int badgeNumber, string title, string message, string biNotificationType)
		{
			string storeId = string.Empty;
			StringData storeIdData = Service.Get<StringData>();
			// storeId stays empty when Service.Get returns null. Otherwise the value stored under
			// ln_stacked_android is passed to the Java side.
			if (storeIdData != null)
			{
				storeId = storeIdData.GetString(STACKED_NOTIFICATION_KEY);
			}
			using(AndroidJavaClass androidClass = new AndroidJavaClass(ANDROID_CLASS))
			{
				androidClass.CallStatic("scheduleLocalNotification", seconds, title, message, storeId, biNotificationType);
			}
		}
		
		/// <summary>
		/// Cancel all local notifications
		/// </summary>
		public static void CancelAllNotifications()
		{
			using(AndroidJavaClass androidClass = new AndroidJavaClass(ANDROID_CLASS))
			{
				androidClass.CallStatic("cancelAllLocalNotifications");
			}
		}
	}
}
