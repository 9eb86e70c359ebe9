using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
    /// <summary>
    /// No fields beyond the base response; status and reason come from CommandResponse.
    /// </summary>
    public class PlayerSocialNetworkAssociateResponse : CommandResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Princess.Game.Server.Commands.Player.PlayerSocialNetworkAssociateResponse"/> class.
        /// </summary>
        public PlayerSocialNetworkAssociateResponse() { }

        /// <summary>
        /// Poplates from Json the specified json.
        /// </summary>
        /// <param name="json">Json.</param>
        public override void FromJson(JSONObject json)
        {
            base.FromJson(json);
        }
    }

}
