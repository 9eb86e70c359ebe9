/*
 * Draws a debug panel for one RequestDispatcher in Unity's immediate-mode GUI. The panel has a
 * header with the active count and limit, then tables of the active, queued and delayed requests.
 * Each row is a horizontal group indented by the same offset, so its columns line up under the
 * header cells. When a GetSize callback is given, the active table gains size, transferred and
 * rate columns, all derived from each request's Progress and StartTime.
 */
using System.Collections.Generic;

namespace Princess.Utils.Dispatcher
{
    public class RequestDispatcherUtils
    {
		/// <summary>
		/// Maps a request name (for web requests, the URL) to its total size; the panel uses it
		/// only to derive the transferred amount and the rate.
		/// </summary>
		public delegate long GetSizeDelegate(string  name);

		public static void DrawRequestGUI(string title, RequestDispatcher dispatcher, GetSizeDelegate GetSize = null)
		{
			UnityEngine.GUILayout.Space(10);
			UnityEngine.GUILayout.BeginVertical("box");
			// In the active and delayed tables the first column is 100-Offset wide, so the indent
			// plus that column totals 100.
			const int Offset = 28;
			UnityEngine.GUILayout.Label(title);

			UnityEngine.GUILayout.BeginHorizontal();
			UnityEngine.GUILayout.Space(Offset);
			UnityEngine.GUILayout.Label(string.Format("Active: {0}/{1}", dispatcher.ActiveRequestCount, dispatcher.MaxActiveRequests));
			UnityEngine.GUILayout.EndHorizontal();
			GUI.DebugGUI.ToggleField("Allow Request Starting", dispatcher.AllowRequestStarting);

			// active requests
			UnityEngine.GUILayout.BeginHorizontal();
			UnityEngine.GUILayout.Space(Offset);
			// Header cells are drawn as buttons for their boxed look; their click results are not
			// read.
			UnityEngine.GUILayout.Button("Progress", UnityEngine.GUILayout.Width(100-Offset));
			UnityEngine.GUILayout.Button("Name", UnityEngine.GUILayout.Width(600));
			if(GetSize != null)
			{
				UnityEngine.GUILayout.Button("Size", UnityEngine.GUILayout.Width(200));
				UnityEngine.GUILayout.Button("Amount Xfered", UnityEngine.GUILayout.Width(200));
				UnityEngine.GUILayout.Button("Rate (kb/s)", UnityEngine.GUILayout.Width(200));
			}
			UnityEngine.GUILayout.EndHorizontal();
			foreach (RequestDispatcher.IRequest r in dispatcher.Active)
			{
				UnityEngine.GUILayout.BeginHorizontal();
				UnityEngine.GUILayout.Space(Offset);
				// Progress is in [0,1], so 0.25 shows as 25%.
				UnityEngine.GUILayout.Label(string.Format("{0}%", r.Progress * 100), UnityEngine.GUILayout.Width(100-Offset));
				UnityEngine.GUILayout.Label(r.Name, UnityEngine.GUILayout.Width(600));

				if(GetSize != null)
				{
					long totSize = GetSize(r.Name);
					// The transferred amount is estimated from progress, not measured: progress
					// 0.5 of a size of 2048000 gives 1024000.
					long amountRead = (long)(r.Progress * totSize);
					float KbPerSec = 0;
					// A StartTime of 0 is taken as not started, which leaves the rate at 0.
					if(r.StartTime != 0)
					{
						// Elapsed time comes from the same real-time clock as StartTime. Example:
						// 1024000 transferred after 10 s is 102400 per second, and dividing by
						// 1024 gives 100 kb/s.
						float totalTimeSoFar = Service.Get<Game.Events.GameEvents>().RealTimeSinceStartup - r.StartTime;
						KbPerSec = amountRead / totalTimeSoFar;
						KbPerSec = KbPerSec / 1024.0f;
					}
					UnityEngine.GUILayout.Label(totSize.ToString(), UnityEngine.GUILayout.Width(200));
					UnityEngine.GUILayout.Label(amountRead.ToString(), UnityEngine.GUILayout.Width(200));
					UnityEngine.GUILayout.Label(KbPerSec.ToString(), UnityEngine.GUILayout.Width(200));
				}

				UnityEngine.GUILayout.EndHorizontal();
			}

			// pending requests
			UnityEngine.GUILayout.BeginHorizontal();
			UnityEngine.GUILayout.Space(Offset);
			UnityEngine.GUILayout.Label(string.Format("Queued: {0}", dispatcher.QueuedRequestCount));
			UnityEngine.GUILayout.EndHorizontal();

			UnityEngine.GUILayout.BeginHorizontal();
			UnityEngine.GUILayout.Space(Offset);
			UnityEngine.GUILayout.Button("Attempts", UnityEngine.GUILayout.Width(100));
			UnityEngine.GUILayout.Button("Name", UnityEngine.GUILayout.Width(600));
			UnityEngine.GUILayout.EndHorizontal();
			foreach(RequestDispatcher.IRequest r in dispatcher.Pending)
			{
				UnityEngine.GUILayout.BeginHorizontal();
				UnityEngine.GUILayout.Space(Offset);
				// A request that is retried waits in the delayed table first and reaches this
				// table once its time is due, with its earlier starts counted here.
				UnityEngine.GUILayout.Label(r.StartAttempts.ToString(), UnityEngine.GUILayout.Width(100));
				UnityEngine.GUILayout.Label(r.Name, UnityEngine.GUILayout.Width(600));
				UnityEngine.GUILayout.EndHorizontal();
			}

			// delayed requests
			UnityEngine.GUILayout.BeginHorizontal();
			UnityEngine.GUILayout.Space(Offset);
			UnityEngine.GUILayout.Label(string.Format("Delayed: {0}", dispatcher.DelayedRequestCount));
			UnityEngine.GUILayout.EndHorizontal();
			// The delayed table's column headers are drawn only when it has entries.
			if(dispatcher.DelayedRequestCount > 0)
			{
				UnityEngine.GUILayout.BeginHorizontal();
				UnityEngine.GUILayout.Space(Offset);
				UnityEngine.GUILayout.Button("Time", UnityEngine.GUILayout.Width(100-Offset));
				UnityEngine.GUILayout.Button("Attempts", UnityEngine.GUILayout.Width(100));
				UnityEngine.GUILayout.Button("Name", UnityEngine.GUILayout.Width(600));
				UnityEngine.GUILayout.EndHorizontal();

				// Each key is the absolute time at which the request becomes due (the current time
				// plus the delay when it was queued), not the wait that remains.
				foreach(KeyValuePair<float, RequestDispatcher.IRequest> kvp in dispatcher.Delayed)
				{
					float delay = kvp.Key;
					RequestDispatcher.IRequest r = kvp.Value;
					UnityEngine.GUILayout.BeginHorizontal();
					UnityEngine.GUILayout.Space(Offset);
					// Scientific format keeps large clock values narrow enough for the column.
					UnityEngine.GUILayout.Label(delay.ToString("0.##E-00"), UnityEngine.GUILayout.Width(100-Offset));
					UnityEngine.GUILayout.Label(r.StartAttempts.ToString(), UnityEngine.GUILayout.Width(100));
					UnityEngine.GUILayout.Label(r.Name, UnityEngine.GUILayout.Width(600));
					UnityEngine.GUILayout.EndHorizontal();
				}
			}

			UnityEngine.GUILayout.EndVertical();
		}
    }
}
