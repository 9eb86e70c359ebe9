/*
 * Plays the intro movie during startup when the player data allows it, then records the viewing
 * with the server. Start either completes at once or opens a MoviePlayerScreen. The screen's modal
 * result drives IntroMovieFinished, which sends an acknowledgement command and then completes the
 * task. A debug quick-start flag on ICore bypasses the whole sequence.
 */
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Utils;
using Princess.Game.Asset;
using UnityEngine;
using Princess.Game.Config;
using ExcaliburUnity.Dot2Dot;
using Princess.Utils.Json;
using Princess.Game.Player;
using Princess.Game.Data.Items;
using Princess.Game.Data;
using Princess.Game.Events;
using Princess.Plugin;
using Boomlagoon.JSON;
using Princess.Plugin.HockeyApp;
using Princess.Plugin.Kochava;
using Princess.Plugin.ElvofenAnalytics;
using Princess.Plugin.Swrve;
using Princess.Plugin.IAP;
using Princess.Game.UX.Screens;
using Princess.Game;
using Princess.Game.Cameras;
using Princess.Utils.Startup.Tasks;
using Princess.Game.UserInput;
using Princess.Utils.Startup;
using Princess.Game.Data.Util;
using Princess.Game.UX;
using Princess.Game.Server.Commands;
using static Princess.Game.Server.Utils.ANDIHelper;
using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils.Diagnostics.WatchDog;
using Princess.Utils.Localization;
using Princess.Game.Player.Items;
using Princess.Plugin.Social;
using Princess.Plugin.GameServices;
using Princess.Plugin.ReferralStore;
using Princess.Plugin.ComScore;
using Princess.Game.Abtest;
using Princess.Game.Data.PatchPipeline;
using Princess.Plugin.LocalNotification;
using Princess.Plugin.MoPub;
using Princess.Utils.Unity;
using Princess.Utils.Diagnostics.Matrix;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Princess.Game.Server.Utils.GcsHelper;
using Princess.Utils.Raf;
using Princess.Game.Error;
using Princess.Game.UX.Notifications;
using Princess.Game.Notifications;
using Serializer = ProtoBuf.Serializer;
using Princess.Game.Server.Veltanor;

namespace Princess.Game.Startup.Tasks
{
    public class PlayStartupMovieTask : StartupTask
    {
        #region Public methods
        public override void Start()
        {
            // With the quick-start debug flag set, no movie is shown and the task finishes
            // immediately.
            bool skipMovies = Service.Get<ICore>().DebugQuickStart;
            if (skipMovies)
            {
                Complete();
                return;
            }

            // The movie plays only when the "storyboard_intro_viewed" scalar is above zero. A
            // value of 0 completes the task here, while a value of 1 goes on to play the movie.
            bool introMovieToPlay = Service.Get<PlayerData>().GetScalar("storyboard_intro_viewed") > 0;
            if (!introMovieToPlay)
            {
                Complete();
                return;
            }

            // The movie name comes from the INTRO_MOVIE constant item in game data and is handed
            // to the screen with a null second argument.
            string introMovie = Service.Get<GameData>().GetItem<ConstantItem>("INTRO_MOVIE").Value;
            MoviePlayerScreen moviePlayerScreen = new MoviePlayerScreen(introMovie, null);
            // The handler is attached before Load, so it is already in place whenever the screen
            // reports its result.
            moviePlayerScreen.OnModalResult += IntroMovieFinished;
            moviePlayerScreen.Load();
        }
        #endregion

        #region Private methods
        private void IntroMovieFinished(object result, object cookie)
        {
            // The acknowledgement uses the current GamePlayer's id. Its callback only logs a
            // non-zero status, so a rejected acknowledgement never fails startup.
            PlayerScreenAcknowledgeViewedCommand cachedCommand = new PlayerScreenAcknowledgeViewedCommand("storyboard_intro_viewed", Service.Get<GamePlayer>().PlayerId, delegate(PlayerScreenAcknowledgeViewedResponse response)
            {
                if (response.Status != 0)
                {
                    Log.Error("Failed to mark screen {0} viewed. Status Code: {1}", "storyboard_intro_viewed", response.Status);
                }
            });

            Service.Get<IServerAPI>().Sync(cachedCommand);

            // Complete runs right after Sync returns, not from the response callback, so startup
            // continues without waiting for the server's answer.
            Complete();
        }
        #endregion
    }
}
