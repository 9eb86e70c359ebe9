/*
 * Response for commands with no extra result fields; FromJson only defers to the base parsing of
 * id, messages, result and status.
 */
using Boomlagoon.JSON;
using UnityEngine;

using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
	/// <summary>
	/// Default response.
	/// </summary>
	public class DefaultResponse : CommandResponse
	{
        public DefaultResponse()
        {
        }

        public override void FromJson(JSONObject jsonValue)
        {
            base.FromJson (jsonValue);
        }
    }
}
