/*
 * Names the status codes for server command results; CommandResponse carries the code in its uint
 * Status field, and the last code is kept for local use.
 */
namespace Princess.Game.Server.Veltanor
{
    public class ServerStatusCode
    {
        //general
        public const uint SUCCESS = 0;
        public const uint SUCCESS_NO_RESPONSE = 99;
        public const uint BAD_INPUT = 701;
        /// <summary>
        /// These two are int rather than uint; comparing either with a uint converts both sides to
        /// long, so equality checks still hold.
        /// </summary>
        public const int SOCIAL_ACCOUNT_ASSOCIATED_WITH_OTHER_PLAYER = 768;
        public const int ASSOCIATED_WITH_DIFFERENT_ACCOUNT_FOR_NETWORK = 769;
        public const uint AUTHENTICATION_FAILED = 800;
        public const uint AUTHORIZATION_FAILED = 801;
        public const uint COMMAND_NOT_RUN = 900;
        public const uint FAILURE_STORAGE_TIMOUT = 916;
        public const uint RECEIPT_TOO_OLD = 922;
        public const uint ALREADY_CONSUMED = 923;
        public const uint NOT_FOUND = 1001;
        public const uint NOT_ALLOWED = 1008;
        public const uint CLIENT_VERSION_TOO_OLD = 1009;
        public const uint CHARACTER_ALREADY_UNLOCKED = 1011;

        //local use codes
        public const uint NO_NETWORK_CONNECTION = 99999;
    }
}
