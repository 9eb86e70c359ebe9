/*
 * Base for outbound request payloads: subclasses supply ToJson, while FromJson always throws, so
 * request objects can be written but not parsed.
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Json;

namespace Princess.Game.Server.Veltanor.TransferObjects.Request
{
	/// <summary>
	/// Abstract request.
	/// </summary>
	public abstract class AbstractRequest : IJsonSerializable
	{
        public abstract JSONObject ToJson();

        protected AbstractRequest() { }

        public void FromJson(JSONObject json)
        {
            throw new System.NotImplementedException();
        }
	}
}
