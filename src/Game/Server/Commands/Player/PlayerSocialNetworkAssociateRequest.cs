/*
 * Serializes the association request into JSON with playerId, networkKey when set, and a
 * networkCredentials object that is always present. JsonCredentials, when set, is parsed and used
 * whole as that object; otherwise the object is built from whichever of AccessToken and AuthToken
 * is non-null.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Commands.Player
{
    public class PlayerSocialNetworkAssociateRequest : PlayerIdRequest
    {
        public const string NETWORK_KEY = "networkKey";
        public const string NETWORK_CREDENTIALS = "networkCredentials";

        public const string ACCESS_TOKEN = "accessToken";
        public const string AUTH_TOKEN = "authToken";

        public PlayerSocialNetworkAssociateRequest()
        {
        }

        /// <summary>
        /// NetworkKey of type String
        /// </summary>
        public string NetworkKey { get; set; }

        /// <summary>
        /// The social network credentials. (Fb token)
        /// </summary>
        /// <value>The credentials.</value>
        public string AccessToken { get; set; }
        public string AuthToken { get; set; }

        /// <summary>
        /// Raw JSON text; nothing checks it on assignment, and it is only parsed inside ToJson.
        /// </summary>
        public string JsonCredentials { get; set; }

        public override JSONObject ToJson()
        {
            JSONObject json = new JSONObject();
            json["playerId"] = PlayerId;
            if (NetworkKey != null)
            {
                json[NETWORK_KEY] = NetworkKey;
            }

            JSONObject credentials = null;
            if (JsonCredentials != null)
            {
                // Malformed text is logged and replaced by an empty object, so the request still
                // goes out, with empty credentials.
                try
                {
                    credentials = JSONObject.Parse(JsonCredentials);
                }
                catch
                {
                    Log.Error("Unable to JSON parse credentials object: {0}", JsonCredentials);
                    credentials = new JSONObject();
                }
            }
            else
            {
                // For example AccessToken "abc" with AuthToken null yields {"accessToken":"abc"};
                // both null yields an empty object.
                credentials = new JSONObject();
                if (AccessToken != null)
                {
                    credentials[ACCESS_TOKEN] = AccessToken;
                }

                if (AuthToken != null)
                {
                    credentials[AUTH_TOKEN] = AuthToken;
                }
            }

            json[NETWORK_CREDENTIALS] = credentials;

            return json;
        }
    }
}
