/*
 * Requests an auth token for a player. Failures first go through GameCommand.OnFailure for its
 * throttled BI event, but its Desync result is replaced: the two HMAC statuses give Skip and every
 * other status gives Retry.
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
	internal class GetAuthTokenCommand : GameCommand<GetAuthTokenRequest, GetAuthTokenResponse>
	{
		private const string ACTION = "auth.getAuthToken";
		private const uint HMAC_VALIDATION_FAILED_STATUS = 800;
		private const uint HMAC_DECRYPT_FAILED_STATUS = 801;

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
			// The base call is kept for the BI event it sends; its returned Desync is discarded.
			base.OnFailure (status);
			if(status == HMAC_VALIDATION_FAILED_STATUS || status == HMAC_DECRYPT_FAILED_STATUS)
			{
				return OnCompleteAction.Skip;
			}
			else
			{
				return OnCompleteAction.Retry;
			}
		}
		#endregion
		
		#region Constructors
		public GetAuthTokenCommand(GetAuthTokenRequest request) : base(ACTION, request, new GetAuthTokenResponse())
		{
			// Token, inherited from the base command, is set to null, as LoginCommand also does.
			Token = null;
		}
		#endregion
	}
}
