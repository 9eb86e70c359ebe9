/*
 * Links the current player id to a social network account on the server. Each static Send helper
 * builds the command for one network key with just one credential slot filled (access token, auth
 * token or raw JSON credentials), passes the shared OnResponse callback and hands the command to
 * IServerAPI.Sync. The request then folds that slot into networkCredentials. Every failure path
 * logs the player out of all social networks, and statuses 768 and 769 also load a generic error
 * screen and report Ok instead of deferring to the base handling.
 */
using Boomlagoon.JSON;
using Princess.Game.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.UX.Screens;
using Princess.Plugin.Social;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Commands.Player
{
    public class PlayerSocialNetworkAssociateCommand : GameCommand<PlayerSocialNetworkAssociateRequest,
        PlayerSocialNetworkAssociateResponse>
    {
        public const string ACTION = "player.social.network.associate";

        /// <summary>
        /// Values sent as networkKey; each Send helper pairs one of them with the credential slot
        /// that network uses.
        /// </summary>
        public const string NETWORK_KEY_FACEBOOK = "facebook";
        public const string NETWORK_KEY_GOOGLE_PLAY = "googlePlay";
        public const string NETWORK_KEY_GAME_CENTER = "gameCenter";

        /// <summary>
        /// Callers fill only the credential argument their network needs; if jsonCredentials is
        /// non-null the request ignores both tokens when serializing.
        /// </summary>
        public PlayerSocialNetworkAssociateCommand(string playerId, string networkKey, string accessToken, string authToken, string jsonCredentials, OnCompleteCallback callback)
            : base(ACTION, new PlayerSocialNetworkAssociateRequest(), new PlayerSocialNetworkAssociateResponse())
        {
            Request.PlayerId = playerId;
            Request.NetworkKey = networkKey;
            Request.AccessToken = accessToken;
            Request.AuthToken = authToken;
            Request.JsonCredentials = jsonCredentials;
            AddCompleteCallback(callback);
        }

        /// <summary>
        /// Logs the JSON that would be sent and sets only status 0 before returning the response.
        /// </summary>
        public override CommandResponse SimulateResponse()
        {
            UnityEngine.Debug.LogWarning("PlayerSocialNetworkAssociateCommand Simulating with JSON:" + Request.ToJson());
            Response.Status = 0;
            return Response;
        }

        public override OnCompleteAction OnFailure(uint status)
        {
            // Status 768 = trying to register this Social Network account to a a playerID that already registered to another social network account
            // Status 769 = trying to add this social network account to a playerID that already has a different account for this social network
            //    Example - Facebook, Google plus, etc

            if (status == 768)
            {
                // The two conflict branches show the same generic title and message and differ
                // only in their log text.
                ErrorScreen errorScreen = new ErrorScreen("su_str_error_generic_title", "su_str_error_generic_message", false, status);
                errorScreen.Load();
                Log.Warning("PlayerSocialNetworkAssociateCommand: Already registered with another player ID");
                SocialController.LogoutFromAllSocialNetworks();
                return OnCompleteAction.Ok;
            }
            else if (status == 769)
            {
                ErrorScreen errorScreen = new ErrorScreen("su_str_error_generic_title", "su_str_error_generic_message", false, status);
                errorScreen.Load();
                Log.Warning("PlayerSocialNetworkAssociateCommand: Player ID already registered with different social account");
                SocialController.LogoutFromAllSocialNetworks();
                return OnCompleteAction.Ok;
            }

            // Any other status still clears every social login before the base class decides how
            // to handle it.
            SocialController.LogoutFromAllSocialNetworks();
            return base.OnFailure(status);
        }

        /// <summary>
        /// Takes the player id current at call time and sends the token in the AccessToken slot.
        /// </summary>
        public static void SendFacebookAssociateCommand(string facebookAccessToken)
        {
            PlayerSocialNetworkAssociateCommand cmd = new PlayerSocialNetworkAssociateCommand(Service.Get<GamePlayer>().PlayerId,
                NETWORK_KEY_FACEBOOK, facebookAccessToken, null, null, OnResponse);

            Service.Get<IServerAPI>().Sync(cmd);
        }

        /// <summary>
        /// NETWORK_KEY_GOOGLE_PLAY uses the AuthToken slot, not AccessToken, so the token lands
        /// under authToken in networkCredentials.
        /// </summary>
        public static void SendGooglePlayAssociateCommand(string googlePlayAuthToken)
        {
            PlayerSocialNetworkAssociateCommand cmd = new PlayerSocialNetworkAssociateCommand(Service.Get<GamePlayer>().PlayerId,
                NETWORK_KEY_GOOGLE_PLAY, null, googlePlayAuthToken, null, OnResponse);

            Service.Get<IServerAPI>().Sync(cmd);
        }

        /// <summary>
        /// NETWORK_KEY_GAME_CENTER credentials arrive as JSON text, which the request parses and
        /// sends as the networkCredentials object itself.
        /// </summary>
        public static void SendGameCenterAssociateCommand(string jsonCredentials)
        {
            PlayerSocialNetworkAssociateCommand cmd = new PlayerSocialNetworkAssociateCommand(Service.Get<GamePlayer>().PlayerId,
                NETWORK_KEY_GAME_CENTER, null, null, jsonCredentials, OnResponse);

            Service.Get<IServerAPI>().Sync(cmd);
        }

        /// <summary>
        /// Shared by the three Send helpers; it only logs and changes no state.
        /// </summary>
        private static void OnResponse(PlayerSocialNetworkAssociateResponse response)
        {
            if (response.Status != 0
            && response.Status != 99 /* 'duplicate account' - just ignore this since logging in caused the account to be created */)
            {
                Log.Error("PlayerSocialNetworkAssociateCommand FAILED: {0} - {1}", response.Status, response.Reason);
            }
        }

        public override CommandSimulationType SimulationType
        {
            get { return CommandSimulationType.None; }
        }
    }
}
