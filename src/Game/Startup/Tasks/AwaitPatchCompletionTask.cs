/*
 * Startup task that waits for unlocked-asset patching to end while reporting its progress. Start
 * completes at once if there is no asset manager, or if the load state already shows all assets or
 * all unlocked assets loaded. Otherwise it registers for the patching-complete game event and
 * starts a half-second timed loop. Each tick refreshes the description and step count from the
 * asset manager and the first active web request. The completion handler removes its event handler
 * and stops the loop before completing.
 */
using System;
using System.Linq;
using Princess.Game.Asset;
using Princess.Game.Asset.Loader;
using Princess.Game.Events;
using Princess.Utils;
using Princess.Utils.Dispatcher;
using Princess.Utils.Startup;
using P31RestKit;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Startup.Tasks
{
    public class AwaitPatchCompletionTask : StartupTask
    {
        public AwaitPatchCompletionTask()
        {
        }

		/// <summary>
		/// This override skips the base setter's logging, so the description, rewritten on every
		/// tick, is not logged each time.
		/// </summary>
		override public string Description
        {
            get { return curDescription; }
            set
            {
				curDescription = value;
            }
        }

		/// <summary>
		/// 100 steps turn the asset manager's 0 to 1 progress into whole percent; progress 0.437
		/// gives StepsComplete 43.
		/// </summary>
		override public int TotalSteps
        {
            get { return 100; }
        }

        public override void Start()
        {
			Log.Info("Awaiting patch completion...");

            AssetManager assetManager = Service.Get<AssetManager>();
            if(assetManager == null)
            {
                Log.Error("Missing asset manager");
                Complete();
                return;
            }
            // Early exit on already complete compare to both
            // full catalog and unlocked so we can potentially save
            // objects setting up catalogs
            if (assetManager.LoadState == AssetLoadState.ALL_ASSETS_LOADED)
            {
                Complete();
                return;
            }
            if (assetManager.LoadState == AssetLoadState.ALL_UNLOCKED_ASSETS_LOADED)
            {
                Complete();
                return;
            }
            completeEventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.PATCHING_UNLOCKED_ASSETS_COMPLETE, OnPatchComplete);

			Description = "Patching assets";
				
            UpdateProgressLoop();
        }

        /// <summary>
        /// Periodically updates patch progress UI.
        /// </summary>
        private void UpdateProgressLoop()
        {
            UpdateProgress();
			
            // The loop reschedules itself and keeps only the latest handle, which OnPatchComplete
            // uses to stop it.
            updateProgressEvent = Service.Get<GameEvents>().StartTimedEvent(0.5f, UpdateProgressLoop);
        }

        /// <summary>
        /// Handle patch complete event
        /// </summary>
        /// <param name="obj"></param>
        private void OnPatchComplete(object[] obj)
        {
			Service.Get<GameEvents>().RemoveEventHandler(GameEventType.PATCHING_UNLOCKED_ASSETS_COMPLETE, completeEventId);
			
			if(updateProgressEvent != null)
			{
	            // We're done, we don't need to keep checking for updated progress.
	            Service.Get<GameEvents>().StopTimedEvent(updateProgressEvent);
	            updateProgressEvent = null;
			}
			
            Complete();
        }

        /// <summary>
        /// Update the online progress with patching progress.
        /// </summary>
        protected void UpdateProgress()
        {
            AssetManager assetManager = Service.Get<AssetManager>();
            if(assetManager == null)
            {
                Log.Error("Missing asset manager");
                return;
            }

			Description = string.Format("Patched asset: {0}", assetManager.LastPatchedAssetName);

            // This adds ongoing download update to the description.
            ICore core = Service.Get<ICore>();
            // When the dispatcher or its active list is missing, the description stays as the last
            // patched asset name.
            if(core != null && core.NetDispatcher != null && core.NetDispatcher.Active != null)
            {
                // Report the first ongoing web request.
                WebRequest request = core.NetDispatcher.Active.FirstOrDefault() as WebRequest;
                if(request != null)
                {
                    // Request progress is scaled to a percentage; 0.4567 becomes 45.67 after
                    // formatting with "##0.00".
                    var percent = request.Progress*100f;
                    Description = string.Format("Patching asset: {0} - {1}%", request.Name, percent.ToString("##0.00"));
                }
            }
			
			// An asset name is logged only when it changes, so repeated ticks on the same asset
			// add no log entries.
			if(lastLoggedAsset != assetManager.LastPatchedAssetName)
			{
				Log.Info("AwaitPatchCompletionTask - asset patched:  " + assetManager.LastPatchedAssetName);
				lastLoggedAsset = assetManager.LastPatchedAssetName;
			}
            StepsComplete = (int)(assetManager.Progress*TotalSteps);
        }

        private int completeEventId;
        private string curDescription;
        private TimedEvent updateProgressEvent;
        private string lastLoggedAsset;
    }
}
