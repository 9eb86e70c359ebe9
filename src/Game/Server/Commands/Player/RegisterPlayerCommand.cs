/*
 * Sends the player id, secret and request token under the
 * auth.preauth.registerPlayerAndGetAuthToken action with the caller's completion callback;
 * RegisterPlayerResponse reads the returned token.
 */
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands.Player
{

    public class RegisterPlayerCommand : GameCommand<RegisterPlayerRequest, RegisterPlayerResponse>
    {
        private const string ACTION = "auth.preauth.registerPlayerAndGetAuthToken";

        public RegisterPlayerCommand(string playerId, string secret, string requestToken, OnCompleteCallback callback)
            : base(ACTION, new RegisterPlayerRequest(), new RegisterPlayerResponse())
        {
            // Resets the inherited Token to null before the request fields are filled.
            Token = null;
            Request.PlayerId = playerId;
            Request.Secret = secret;
            Request.RequestToken = requestToken;
            AddCompleteCallback(callback);
        }

        public override CommandSimulationType SimulationType
        {
            get { return CommandSimulationType.None; }
        }
    }
}
