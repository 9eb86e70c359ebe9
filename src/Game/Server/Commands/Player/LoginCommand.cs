/*
 * Logs a player in with a caller-built LoginRequest. OnFailure does not call the base, so login
 * failures send no BI event. Status 1009 is treated as Ok and every other status as Desync.
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
	public class LoginCommand : GameCommand<LoginRequest, LoginResponse>
	{
		public const string ACTION = "player.login";
		private const uint PLAYER_OFFLINE_STATUS = 1009;
		
		#region MessageCommand Overrides
		public override CommandSimulationType SimulationType
		{
			get
			{
				return CommandSimulationType.None;
			}
		}
	
		public override OnCompleteAction OnFailure (uint status)
		{
			//Ignore if the server thinks we're offline.
			if(status==PLAYER_OFFLINE_STATUS)
			{
				return OnCompleteAction.Ok;
			}
			return OnCompleteAction.Desync;
		}
		#endregion

		#region Constructors
		public LoginCommand(LoginRequest request) : base(ACTION, request, new LoginResponse())
		{
			// Token, inherited from the base command, is set to null, as GetAuthTokenCommand also
			// does.
			Token = null;
		}
		#endregion
	}
}
