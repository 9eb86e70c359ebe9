/*
 * Posts a file's raw bytes with a given content type, and reads the file only when the dispatcher
 * starts the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Princess.Utils.Diagnostics;

namespace Princess.Utils.Dispatcher
{
    public class UploadFileRequest : WebPostRequest
    {
		string fileName = null;
		string contentType;
		public UploadFileRequest(string url, string file, string contentType, RequestDispatcher.RequestCallback handler) : base(url, null, null, handler)
		{
			this.fileName = file;
			this.contentType = contentType;
		}
		
		public override void Start()
		{
			Log.Info ("Starting post request: {0}", this.Url);
			// Reading here means each start or retry sends the file as it is at that moment; a
			// failed read throws out of Start.
			this.Data = System.IO.File.ReadAllBytes(this.fileName);
			this.Headers = new Dictionary<string, string>();
			this.Headers.Add("Content-Type", contentType);
			base.Start();
		}

		public static UploadFileRequest UploadJsonFile(string url, string file, RequestDispatcher.RequestCallback handler)
		{
			return new UploadFileRequest(url, file, "application/json", handler);
		}
	}
}
