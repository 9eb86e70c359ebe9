// Stand-in for the Facebook sign-in SDK: signs in one local user, with no real account or network, and makes an access token for each sign-in.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Facebook
{
	/// <summary>
	/// The answer to a sign-in: the access token, or a null token and the reason when the sign-in is refused.
	/// </summary>
	public delegate void SignInAnswer(string accessToken, string error);

	/// <summary>
	/// SignIn answers at the end of the frame, as the SDK answers once its sign-in dialog closes: the one local user
	/// signs in to the app and the answer carries an access token made for that sign-in. An app without an id is refused.
	/// </summary>
	public static class FacebookSignIn
	{
		private const string LocalUserId = "local-facebook-user";

		private static readonly Queue<Action> pendingAnswers = new Queue<Action>();

		static FacebookSignIn()
		{
			EngineHost.FrameEnded += DeliverPending;
			EngineHost.Resetting += SignOut;
		}

		public static void SignIn(string appId, SignInAnswer answer)
		{
			if (string.IsNullOrEmpty(appId))
			{
				pendingAnswers.Enqueue(() => answer(null, "no app id, so the app cannot sign in"));
				return;
			}
			Debug.Log("FacebookSignIn (stand-in): signing in " + LocalUserId);
			string accessToken = "local-access:" + LocalUserId + ":" + appId + ":" + Guid.NewGuid().ToString("N");
			pendingAnswers.Enqueue(() => answer(accessToken, null));
		}

		/// <summary>
		/// Signs the user out; a sign-in not answered yet is dropped.
		/// </summary>
		public static void SignOut()
		{
			pendingAnswers.Clear();
		}

		private static void DeliverPending()
		{
			while (pendingAnswers.Count > 0)
			{
				pendingAnswers.Dequeue()();
			}
		}
	}
}
