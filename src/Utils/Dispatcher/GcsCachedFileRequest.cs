/*
 * Downloads a file from a storage bucket through Unity's versioned cache. If a copy of this URL
 * with the same version is already cached, it is reused instead of downloaded again.
 */
using UnityEngine;

using Princess.Game.Server.Google;
using Princess.Game.Events;

namespace Princess.Utils.Dispatcher
{
	public class GcsCachedFileRequest : GcsFileRequest
	{
		private int version;

		public GcsCachedFileRequest(string filename, GcsBucket bucket, int version,  RequestDispatcher.RequestCallback handler)
			: base(filename, bucket, handler)
		{
			this.version = version;
		}

		/// <summary>
		/// Overrides the whole start instead of calling the base class, so it records the start
		/// time and begins polling itself once the token arrives.
		/// </summary>
		public override void Start()
		{
			Url = bucket.GetDownloadLink(Name);
			bucket.GetAuthToken((token) => {
				gotToken = true;
				Url = string.Format("{0}&access_token={1}",Url,token);

				Download = WWW.LoadFromCacheOrDownload(Url, version);
				Download.threadPriority =  ThreadPriority.Low;
				
				GameEvents events = Service.Get<GameEvents>();
				
				if (events != null)
				{
					StartTime = events.RealTimeSinceStartup;
				}
				
				StartPolling();
			});
		}
		
	}
}
