/*
 * Shows a rewarded video ad with no UI of its own, handling its loading, playback and cleanup
 * through AdManager callbacks. Clicking play sends a BI event, turns on the video block, and plays
 * at once if the ad is ready; otherwise it requests the ad if needed, starts a timer that later
 * shows a close button, and waits for a load-success callback. PlayVideoAd accepts only this
 * screen's ad unit, stops the timer, swaps the load listeners for playback listeners, mutes the
 * game audio and plays. The reward, disappear, close and failure callbacks each remove some or all
 * listeners, and Close removes all of them and restores sound.
 */
using UnityEngine;

using Princess.Game.BILogging;
using Princess.Game.Events;
using Princess.Plugin.MoPub;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.UX.Screens
{
    // <summary>
    // Base class for video ad screens.  
    // This class is intended for "invisible" video ads that only show a video, without UI overlays.
    // The only visuals should come from the actual ad!
    // </summary>
    public class BaseVideoAdScreen : ClosableScreen
    {
        /// <summary>
        /// Element name, protected so subclasses can look up the same block.
        /// </summary>
        protected const string VIDEO_BLOCK_OBJECT = "video_block";
        private const string VIDEO_BLOCK_CLOSE_BUTTON = "close_button3";

        protected GameObject videoBlock;
        private UnityEngine.UI.Button videoBlockCloseButton;

        /// <summary>
        /// Left null if no AdManager exists when the screen is built.
        /// </summary>
        protected string adUnitName;
        /// <summary>
        /// Handle for the stale-loading timer. It is non-null only while a click is waiting for an
        /// ad to load.
        /// </summary>
        private TimedEvent staleLoadingEvent;

        public BaseVideoAdScreen(string adUnit, string prefabPath) : base(prefabPath, true)
        {
            AdManager adManager = Service.Get<AdManager>();
            if (adManager != null)
            {
                adUnitName = adManager.CreateAdUnitName(adUnit);
            }
        }

        public override string ScreenTypeName
        {
			get { return "BaseVideoAdScreen"; }
        }

        protected override DepthLayer Layer
        {
            get
            {
                return DepthLayer.WINDOW;
            }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            get
            {
                return ScreenQueueOrder.VIDEO_AD_SCREEN;
            }
        }

        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            SetupVideoBlockElements();
        }

        private void SetupVideoBlockElements()
        {
            // The return values are ignored. A missing element leaves its field null, and every
            // use checks for null.
            TryGetElement(VIDEO_BLOCK_OBJECT, out videoBlock);            
            TryGetElement(VIDEO_BLOCK_CLOSE_BUTTON, out videoBlockCloseButton);
        }

        // Request a video ad.  We'll catch the response in VideoAdCompleted and handle it accordingly.
        protected virtual void RequestVideoAd()
        {
            AdManager adManager = Service.Get<AdManager>();
            // Requests an ad only when the player is eligible and the ad is not already loaded.
            // The failure callback is added first, so a failed load closes the screen.
            if (adManager != null && adManager.EligibleForVideoAds && !adManager.IsVideoAdReady(adUnitName))
            {
                adManager.AddVideoLoadedFailureCallback(VideoFailedToLoad);
                adManager.RequestVideoAd(adUnitName);
            }
        }

        protected virtual void OnPlayButtonClicked(string context)
        {
            AdManager adManager = Service.Get<AdManager>();
            if (adManager != null)
            {
                // The BI event is sent on every click, before it is known whether the ad is ready.
                Service.Get<BI>().SendMoPubAdAction("rewarded_video", context, "offer_accepted");

                // Turn on the block to prevent any interactions
                if (videoBlock != null)
                {
					videoBlock.SetActive(true);
				}
                if (videoBlockCloseButton != null)
                {
                    // The close button stays hidden while waiting. StaleLoadingScreenClose shows
                    // it if loading takes longer than the timeout.
                    videoBlockCloseButton.gameObject.SetActive(false);
                }

                if (adManager.IsVideoAdReady(adUnitName))
                {
                    PlayVideoAd(adManager.GetAdUnitIdWithAdUnitName(adUnitName));
                }
                else
                {
                    // Skips the request if this ad unit is already in the requested set, so one
                    // click does not send a duplicate request.
                    if (!adManager.adUnitVideosRequested.Contains(adUnitName))
                    {
                        RequestVideoAd();
                    }

                    GameEvents gameEvents = Service.Get<GameEvents>();
                    if (gameEvents != null)
                    {
                        staleLoadingEvent = gameEvents.StartTimedEvent(adManager.StaleLoadingTimeout, StaleLoadingScreenClose);
                    }

                    // Waiting for the callback from the ad manager.  We'll play the ad once we get a responce
                    adManager.AddVideoLoadedSuccessCallback(PlayVideoAd);
                }
            }
        }

        // Plays the video ad, muting our audio along the way
        protected virtual void PlayVideoAd(string adUnitId)
        {
            AdManager adManager = Service.Get<AdManager>();
            if (adManager != null)
            {   
                // Ignores load callbacks for other ad units and keeps waiting for this one.
                if (adUnitId != adManager.GetAdUnitIdWithAdUnitName(adUnitName))
                {
                    return;
                }
                if (videoBlock != null)
                {
                    videoBlock.SetActive(false);
                }

                GameEvents gameEvents = Service.Get<GameEvents>();
                if (gameEvents != null)
                {
                    if (staleLoadingEvent != null)
                    {
                        gameEvents.StopTimedEvent(staleLoadingEvent);
                        staleLoadingEvent = null;
                    }
                }

                // The load listeners are removed before playback, so a later load does not start
                // the ad a second time.
                adManager.RemoveVideoLoadedSuccessCallback(PlayVideoAd);
                adManager.RemoveVideoLoadedFailureCallback(VideoFailedToLoad);

                MuteSounds();

                // The playback listeners are registered before PlayVideoAd is called, so they are
                // in place when playback events arrive.
                adManager.AddVideoAdRewardCompletedCallback(VideoAdRewardSuccessCallback);
                adManager.AddVideoAdDidDisappearEventCallback(VideoAdDisappeared);
                adManager.AddVideoAdClosedCallback(AdClosedCallback);
                adManager.AddVideoPlayFailureCallback(VideoFailedToPlay);
                adManager.PlayVideoAd(adUnitName);
            }
        }

        // Close this screen
        protected virtual void VideoFailedToLoad(string adUnitId)
        {
            // Close also removes every listener and restores sound.
            Close();
        }

        protected virtual void VideoFailedToPlay(string adUnitId)
        {
            Log.Error("Video Ad {0} failed to play. Initial Screen Ad Unit Name {1}", adUnitId, adUnitName);
            Close();
        }

        protected virtual void VideoAdDisappeared(string adUnitId)
        {
            if (videoBlock != null)
            {
                videoBlock.SetActive(false);
            }
            // Removes the listeners but does not unmute. Sound comes back through AdClosedCallback
            // or Close.
            RemoveAllAdManagerListeners();
        }

        protected virtual void AdClosedCallback(string adUnitId)
        {
            if (videoBlock != null)
            {
                videoBlock.SetActive(false);
            }
            RemoveAllAdManagerListeners();
            UnMuteSounds();
        }

        // Video ad completions are always honored.
        protected virtual void VideoAdRewardSuccessCallback(string adUnitId)
        {
            if (videoBlock != null)
            {
                videoBlock.SetActive(false);
            }

            AdManager adManager = Service.Get<AdManager>();

            if (adManager != null)
            {
                // Only the reward and disappear listeners are removed here. The closed and
                // play-failure listeners stay, so AdClosedCallback can still run.
                adManager.RemoveVideoAdRewardCompletedCallback(VideoAdRewardSuccessCallback);
                adManager.RemoveVideoAdDidDisappearEventCallback(VideoAdDisappeared);

                // Remove one "view" from the limit of views per day
                adManager.DecrementVideoAdLimit();
            }
        }

        private void StaleLoadingScreenClose()
        {
            if (staleLoadingEvent != null)
            {
                // The timer has already fired, so its handle is dropped and PlayVideoAd will not
                // try to stop it.
                staleLoadingEvent = null;
            }
            
            if(videoBlockCloseButton != null)
            {
                videoBlockCloseButton.gameObject.SetActive(true);
            }
        }

        // Disable our audio
        private void MuteSounds()
        {
            AudioManager audioManager = Service.Get<AudioManager>();
            if (audioManager != null)
            {
                audioManager.MuteAllSounds();
            }
        }

        // Reset our audio
        private void UnMuteSounds()
        {
            AudioManager audioManager = Service.Get<AudioManager>();
            if (audioManager != null)
            {
                // Sound is restored through SetSoundSettings rather than a direct unmute.
                audioManager.SetSoundSettings();
            }
        }

        public override void Close(object modalResult = null)
        {
            // Listeners are removed and sound is restored even when no ad ever played, before the
            // base screen closes.
            RemoveAllAdManagerListeners();
            UnMuteSounds();
            base.Close(modalResult);
        }

        /// <summary>
        /// Removes all six callbacks this class can register. It is protected so subclasses can
        /// detach the same set.
        /// </summary>
        protected void RemoveAllAdManagerListeners()
        {
            AdManager adManager = Service.Get<AdManager>();

            if (adManager != null)
            {                
                adManager.RemoveVideoLoadedFailureCallback(VideoFailedToLoad);
                adManager.RemoveVideoPlayFailureCallback(VideoFailedToPlay);
                adManager.RemoveVideoAdRewardCompletedCallback(VideoAdRewardSuccessCallback);
                adManager.RemoveVideoLoadedSuccessCallback(PlayVideoAd);
                adManager.RemoveVideoAdClosedCallback(AdClosedCallback);
                adManager.RemoveVideoAdDidDisappearEventCallback(VideoAdDisappeared);
            }
        }
    }
}
