/*
 * One reward entry from the server: an id, a time and the Message that holds the reward itself,
 * read and written under "messageId", "messageTime" and "message". The nested Message is created
 * in the constructor and filled in place by FromJson.
 */
using Boomlagoon.JSON;

using Princess.Utils.Json;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    public class RewardMessage : IJsonSerializable
    {
        public RewardMessage()
        {
            Message = new Message();
        }

        public string MessageId { get; set; }
        public long MessageTime { get; set; }
        public Message Message { get; set; }
        
        public JSONObject ToJson()
        {
            var value = new JSONObject();
            value["messageId"] = MessageId;
            value["messageTime"] = MessageTime;
            value["message"] = Message.ToJson();
            return value;
        }

        public void FromJson(JSONObject json)
        {
            MessageId = (string)json["messageId"];
            MessageTime = (long) json["messageTime"];
            Message.FromJson((JSONObject)json["message"]);
        }
    }
}
