/*
 * Request for commands that take no arguments; it serializes to an empty JSON object, which
 * AbstractCommand places under "args".
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Veltanor.TransferObjects.Request
{
	/// <summary>
	/// Default request.
	/// </summary>
	public class DefaultRequest : AbstractRequest
	{
        public DefaultRequest()
        {
        }

        public override JSONObject ToJson()
		{
			return new JSONObject();
		}
	}
}
