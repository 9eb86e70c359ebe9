/*
 * Posts an object's JSON form as UTF-8 bytes, and serializes at start time so that a retry sends
 * the object's current state.
 */
using System;
using System.Collections.Generic;
using Princess.Utils.Diagnostics;
using Princess.Utils.Json;

namespace Princess.Utils.Dispatcher
{
    public class UploadJsonRequest : WebPostRequest
    {
		private IJsonSerializable JsonData;

		public UploadJsonRequest(string url, IJsonSerializable json, RequestDispatcher.RequestCallback handler) : base(url, null, null, handler)
		{
			this.JsonData = json;
		}

		public override void Start()
		{
			Log.Info ("Starting post request: {0}", this.Url);
			// UTF-8 encoding preserves non-ASCII characters in the JSON.
			this.Data = System.Text.Encoding.UTF8.GetBytes(this.JsonData.ToJson().ToString());
			// A new header map on each start keeps Add from throwing on a duplicate key when the
			// request is retried.
			this.Headers = new Dictionary<string, string>();
			this.Headers.Add("Content-Type", "application/json");
			base.Start();
		}
    }
}
