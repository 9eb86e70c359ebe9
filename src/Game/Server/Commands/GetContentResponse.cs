/*
 * Parses the server's content reply from ResultJSON into CDN roots, app code, environment,
 * manifest path, manifest version and patch list. base.FromJson runs first because every field
 * after it is read from ResultJSON.
 */
using Boomlagoon.JSON;

using System.Collections.Generic;

using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands
{
    public class GetContentResponse : CommandResponse
    {
        #region Public Properties
        public List<string> CdnRoots { get; set; }
        public string AppCode { get; set; }
        public string Environment { get; set; }
        public string Manifest { get; set; }
        public string ManifestVersion { get; set; }
        public List<string> Patches { get; set; }

        #endregion

        #region Parsing JSON
        public override void FromJson(JSONObject json)
        {	
            base.FromJson(json);

            // cdnRoots and patches are read without a ContainsKey check, so the reply is expected
            // to carry both arrays.
            JSONArray arr = ResultJSON["cdnRoots"].Array;
            CdnRoots = new List<string>(arr.Length);
            for (int i = 0; i < arr.Length; ++i)
            {
                CdnRoots.Add(arr[i].Str);
            }
            AppCode = (string)ResultJSON["appCode"];
            Environment = (string)ResultJSON["environment"];
            Manifest = (string)ResultJSON["manifest"];
            ManifestVersion = (string)ResultJSON["manifestVersion"];

			if(ResultJSON.ContainsKey("manifestUri"))
			{
				Manifest = (string)ResultJSON["manifestUri"];
				if(Manifest.FastStartsWith("https://"))
				{
					//Strip URL down to the manifests/ path
					int loc = Manifest.IndexOf("manifests/");
					string manifest = Manifest.Substring(loc);
					Manifest = manifest;
				}
			}
			JSONArray patchesArr = ResultJSON["patches"].Array;
            Patches = new List<string>(patchesArr.Length);
            for (int i = 0; i < patchesArr.Length; ++i)
            {
                Patches.Add(patchesArr[i].Str);
            }
        }
        #endregion
    }
}
