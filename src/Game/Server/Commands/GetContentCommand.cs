/*
 * Builds the request for the player's content descriptor and, when the reply is simulated locally,
 * fills a GetContentResponse itself: the CDN root and patches from GameConfig, and a manifest URL
 * fetched through AssetManager. SimulateResponse returns at once and lets the manifest callback
 * fill Manifest whenever it runs. DeferredSimulateResponse hands the response to its callback only
 * from inside the manifest callback. When that URL comes back empty, it first shows an error
 * screen that quits the application on close.
 */
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Config;
using Princess.Game.Player;
using Princess.Game.Data.Items;
using Princess.Game.Asset;
using Princess.Game.UX.Presenters;
using Princess.Game.UX.Screens;
using System.Collections.Generic;
using System;

namespace Princess.Game.Server.Commands
{
    public class GetContentCommand : GameCommand<GetContentRequest, GetContentResponse>
    {
        /// <summary>
        /// Passed to the base constructor as the command's action; GameCommand also uses it as the
        /// key for throttling BI error events.
        /// </summary>
        public const string ACTION = "player.content.get";
        /// <summary>
        /// Status code shown on the ErrorScreen when no manifest URL can be fetched.
        /// </summary>
        private const uint WEBREQUEST_ERROR_STATUS = 9900;

        #region MessageCommand Overrides
        public override CommandSimulationType SimulationType
        {
            get
            {
                return CommandSimulationType.None;
            }
        }

        public override CommandResponse SimulateResponse()
        {//not a deferred sync response because it is used during initial loading where it's ok to pause
            // Response is the GetContentResponse given to the base constructor, so the cast does
            // not yield null here.
            var content = Response as GetContentResponse;

            // Manifest is set only when LoadManifestUrl calls back; if that happens after this
            // method returns, the caller sees the response without it.
            Service.Get<AssetManager>().LoadManifestUrl((url) =>
            {
                content.Manifest = url;
            });

            // The simulated reply always has exactly one CDN root, the configured one, while a
            // parsed server reply may list several.
            var cdnRoots = new List<string>();
            cdnRoots.Add(Service.Get<GameConfig>().CdnRoot);
            content.CdnRoots = cdnRoots;
            content.Patches = Service.Get<GameConfig>().Patches;
            return content;
        }
		#endregion
		
        #region Constructors
        /// <summary>
        /// The caller's callback is registered after the save-data callback that GameCommand's
        /// constructor adds.
        /// </summary>
        public GetContentCommand(bool fullUrls, string playerId, OnCompleteCallback callback) : base(ACTION, new GetContentRequest(), new GetContentResponse())
        {
            Request.FullUrls = fullUrls;
            Request.PlayerId = playerId;

            AddCompleteCallback(callback);
        }
        #endregion

		public override void DeferredSimulateResponse(Action<CommandResponse> callback)
		{
			// Without a callback nothing is fetched, since no one would receive the result.
			if(callback == null)
			{
				return;
			}

			GetContentResponse content = Response as GetContentResponse;

			var cdnRoots = new List<string>();
			cdnRoots.Add(Service.Get<GameConfig>().CdnRoot);
			content.CdnRoots = cdnRoots;
			content.Patches = Service.Get<GameConfig>().Patches;

			//This logic comes from SimulateResponse
			Log.Info("Fetching mapping file");
			DateTime startTime = System.DateTime.Now;
			Service.Get<AssetManager>().LoadManifestUrl((url) =>
			{
				// A null or empty URL counts as failure, but the code goes on: Manifest is still
				// set to that value and the callback still runs.
				if (string.IsNullOrEmpty(url))
				{
					Log.Error("Failed to get valid manifest!");
					//Modal complaining about a broken connection that quits the application when closed
					var localScreen = new ErrorScreen("su_str_error_generic_title",
					                                   "su_str_error_network_message",
					                                   true,
					                                   WEBREQUEST_ERROR_STATUS,
					                                   string.Empty);
					localScreen.OnModalResult += delegate(object result, object cookie) 
					{
						UnityEngine.Application.Quit();
					};
					localScreen.Load();

				}
				content.Manifest = url;

				// The caller's callback waits on the manifest load because it is only invoked
				// here.
				callback(content);
			});
		}
	}
}
