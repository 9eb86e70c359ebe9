/*
 * Defines the player.error command, which takes a request already built by the caller and pairs it
 * with a default response. SimulationType is None, and the request's ToJson returns an empty JSON
 * object.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
	public class PlayerErrorCommand : GameCommand<PlayerErrorRequest, DefaultResponse>
	{
		public const string ACTION = "player.error";

		/// <summary>
		/// The caller creates and fills the request; no completion callback is registered here.
		/// </summary>
		public PlayerErrorCommand(PlayerErrorRequest request)
			: base(ACTION, request, new DefaultResponse())
		{
		}
		
		public override CommandSimulationType SimulationType
		{
			get { return CommandSimulationType.None; }
		}
	}
	
	public class PlayerErrorRequest : PlayerIdRequest
	{
		public PlayerErrorRequest()
		{
			
		}
		
		public string Prefix { get; set; }
		public string ClientCheckSumString { get; set; }
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			
			return json;
		}
	}
}
