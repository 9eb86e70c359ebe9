// Stand-in for the game's Android game-services plugin (Java class com.cytera.princess.plugin.GameServicesWrapper, Google Play sign-in): signs a local player in when asked, with no real account.
using System.Collections.Generic;
using UnityEngine;

namespace com.cytera.princess.plugin
{
	/// <summary>
	/// Reached through AndroidJavaClass("com.cytera.princess.plugin.GameServicesWrapper").CallStatic.
	/// signIn answers the way the plugin does, with Unity messages to the "Game Services Manager"
	/// object: the user id, then an auth token, delivered at the end of the frame. No account
	/// exists: the player is always LocalPlayerId and the token only names it.
	/// </summary>
	public static class GameServicesWrapper
	{
		/// <summary>
		/// The object the plugin sends its answers to.
		/// </summary>
		public const string ListenerObjectName = "Game Services Manager";

		/// <summary>
		/// The id of the one local player this stand-in signs in.
		/// </summary>
		public const string LocalPlayerId = "local-player";

		private static readonly Queue<KeyValuePair<string, string>> pendingMessages = new Queue<KeyValuePair<string, string>>();

		static GameServicesWrapper()
		{
			EngineHost.FrameEnded += DeliverPending;
			EngineHost.Resetting += ResetForTests;
		}

		/// <summary>
		/// True from signIn until signOut.
		/// </summary>
		public static bool SignedIn { get; private set; }

		/// <summary>
		/// The server client id (scope) given to the last signIn.
		/// </summary>
		public static string ServerClientId { get; private set; }

		/// <summary>
		/// Signs the local player in and answers with GameServicesUserIdCallback and
		/// GameServicesAuthTokenCallback at the end of the frame.
		/// </summary>
		public static void signIn(string serverClientId)
		{
			SignedIn = true;
			ServerClientId = serverClientId;
			Debug.Log("GameServicesWrapper (stand-in): signing in " + LocalPlayerId);
			pendingMessages.Enqueue(new KeyValuePair<string, string>("GameServicesUserIdCallback", LocalPlayerId));
			pendingMessages.Enqueue(new KeyValuePair<string, string>("GameServicesAuthTokenCallback", "local-token:" + LocalPlayerId + ":" + serverClientId));
		}

		public static void signOut()
		{
			SignedIn = false;
			pendingMessages.Clear();
		}

		/// <summary>
		/// Back to signed out, with no answers waiting.
		/// </summary>
		public static void ResetForTests()
		{
			SignedIn = false;
			ServerClientId = null;
			pendingMessages.Clear();
		}

		private static void DeliverPending()
		{
			while (pendingMessages.Count > 0)
			{
				KeyValuePair<string, string> message = pendingMessages.Dequeue();
				// Like UnitySendMessage: a message to an object that is not there is dropped.
				GameObject listener = GameObject.Find(ListenerObjectName);
				if (listener != null)
				{
					listener.SendMessage(message.Key, message.Value, SendMessageOptions.DontRequireReceiver);
				}
			}
		}
	}
}
