/*
 * Sends a POST through Unity's WWW with the given body and headers, then starts polling in place
 * of WebRequest.Start.
 */
using System.Collections.Generic;

namespace Princess.Utils.Dispatcher
{
	public class WebPostRequest : WebRequest
	{
		public byte[] Data;
		public Dictionary<string, string> Headers;

		public WebPostRequest(string url, byte[] postData, Dictionary<string, string> headers, RequestDispatcher.RequestCallback handler) : base(url, handler)
		{
			this.Headers = headers;
			this.Data = postData;
		}

		public override void Start()
		{
			this.Download = new UnityEngine.WWW(this.Url, this.Data, this.Headers);
			this.StartPolling();
		}
	}
}
