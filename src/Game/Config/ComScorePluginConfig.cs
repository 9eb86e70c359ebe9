/*
 * Holds the three ComScore settings read by ComScorePlugin, and converts them to and from a JSON
 * object. The keys written by ToJson are the same ones FromJson reads, so the settings survive a
 * round trip.
 */
using Boomlagoon.JSON;

namespace Princess.Game.Config
{
    public class ComScorePluginConfig : PluginConfig
    {

        public static string ConfigId { get { return "ComScore"; } }
        public string AppName = string.Empty;
        public string CustomerC2 = string.Empty;
        public string PublisherSecret = string.Empty;

        public override JSONObject ToJson()
        {
            JSONObject ret = new JSONObject();
            ret["appName"] = AppName;
            ret["customerC2"] = CustomerC2;
            ret["publisherSecret"] = PublisherSecret;
            return ret;
        }

        public override void FromJson(JSONObject json)
        {
            // Each value is cast from the JSON entry of the same key that ToJson writes.
            AppName = (string) json["appName"];
            CustomerC2 = (string) json["customerC2"];
            PublisherSecret = (string) json["publisherSecret"];

        }

    }
}
