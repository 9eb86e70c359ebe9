/*
 * Fetches a file from a storage bucket. The request first asks the bucket for an auth token, then
 * appends the token to the download link before the normal web request starts.
 */
using UnityEngine;

using Princess.Game.Server.Google;
using Princess.Game.Events;

namespace Princess.Utils.Dispatcher
{
	public class GcsFileRequest : WebRequest
	{
		protected GcsBucket bucket;
		protected string filename;
		protected bool gotToken;

		public GcsFileRequest(string filename, GcsBucket bucket, RequestDispatcher.RequestCallback handler)
			: base(string.Empty, handler)
		{
			this.filename = filename;
			this.bucket = bucket;
			gotToken = false;
		}
		
		public override string Name
		{
			get { return filename; }
		}
		
		public override bool IsDone
		{
			// Stays false until the token callback runs, even if the base request reports done.
			get { return gotToken && base.IsDone; }
		}

		public override void Start()
		{
			Url = bucket.GetDownloadLink(Name);
			bucket.GetAuthToken((token) =>{
				gotToken = true;
				// Joins with "&", so the download link is expected to already have a query string.
				Url = string.Format("{0}&access_token={1}",Url,token);
				base.Start();
			});
			
		}
		
	}
}
