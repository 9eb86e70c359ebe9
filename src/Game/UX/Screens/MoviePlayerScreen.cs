/*
 * Plays a full-screen movie looked up by uid, shows timed subtitles over it, and runs a
 * caller-supplied callback when playback ends or is skipped. When the screen loads it mutes audio,
 * wires skip to both the skip button and the back action, and starts playback through Play. The
 * video image and skip button stay hidden until ShowMovieWhenPlaying sees the player advance or a
 * two-second grace period run out. Close always runs Stop first, which unsubscribes both frame
 * handlers, unloads the player, restores sound and sleep settings, and fires the finished
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
    public class MoviePlayerScreen : ClosableScreen
    {
        /// <summary>
        /// Only stores the uid and callback; playback starts from OnScreenLoaded once the prefab's
        /// elements exist.
        /// </summary>
        public MoviePlayerScreen(string movieUid, Action onMovieFinishedCallback)
            : base(PREFAB_PATH)
        {
            this.movieUid = movieUid;
            this.finishedCallback = onMovieFinishedCallback;
        }
        
        protected override DepthLayer Layer
        {
            get { return DepthLayer.LOADING; }
        }
        
        //-----------
		// PATHS
		//
        private const string PREFAB_PATH = "UI/Prefab/Movieplayer/ui_movieplayer_screen";

        //-----------
		// ELEMENTNAMES
		//
        private const string MOVIE_RAWIMAGE = "movie";
        private const string SUBTITLE_TEXT = "subtitle_text";
        private const string SKIP_BUTTON = "skipButton";

        public override string ScreenTypeName
        {
            get { return "MoviePlayerScreen"; }
        }

        //--------------
        // Screen
        //
        /// <summary>
        /// We do not need the world to be rendered while we play videos.
        /// This can improve performance on old devices.
        /// </summary>
        protected override bool RenderWorld {  get { return false; } }

        protected override bool LoadAsResource { get { return true; } }

        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            //Mute all sounds during playback.
            Service.Get<AudioManager>().MuteAllSounds();
            
            UnityEngine.UI.Button skipButton = GetElement<UnityEngine.UI.Button>(SKIP_BUTTON);
            if (skipButton != null)
            {
                skipButton.onClick.AddListener(Skip);
            }

            // The same Skip runs for a button click and for the back action, so either path
            // reports the skip and closes.
            SetBackButton(skipButton, (Button button) => { Skip(); });
            
            //All movies should be played during chapters and introductions.
            Play(movieUid, finishedCallback);

            subtitleText = GetElement<Text>(SUBTITLE_TEXT);
            // Play only subscribes UpdateSubtitles and does not call it, so the text field is
            // assigned here before any frame update reads it, and starts blank until the first
            // subtitle is due.
            subtitleText.text = string.Empty;

            // Hide the movie and skip button until playback has started.
            var rawImage = GetElement<RawImage>(MOVIE_RAWIMAGE);
            if (rawImage != null)
            {
                rawImage.enabled = false;
            }

            var skipButtonObject = GetElement(SKIP_BUTTON);
            if (skipButtonObject != null)
            {
                skipButtonObject.SetActive(false);
            }

            // ShowMovieWhenPlaying removes itself once it has revealed the movie, and Stop also
            // removes it if the screen closes first.
            Service.Get<GameEvents>().FrameUpdate += ShowMovieWhenPlaying;
        }

        /// <summary>
        /// Looks up the story's content group, adjusts the camera for its tutorial and plays its
        /// intro movie. With debug quick start on, or with no intro movie, the screen closes at
        /// once, which still runs Stop. Play is given a null callback here, so a successful play
        /// replaces any callback stored earlier.
        /// </summary>
        public void StartStoryMovie(string story)
        {
            string introMovie = string.Empty;
            var contentGroupItem = Service.Get<GameData>().GetItem<ContentGroupItem>(story);
            if (contentGroupItem != null)
            {
                introMovie = contentGroupItem.IntroMovie;
                // set camera location for the story tutorial
                contentGroupItem.AdjustCameraForTutorial();
            }

            if (Service.Get<ICore>().DebugQuickStart || string.IsNullOrEmpty(introMovie))
            {
                Close(null);
            }
            else
            {
                Play(introMovie, null);
            }
        }

        //------------
        // INTERNALS
        //

        private MediaPlayerCtrl playerControl;
        private Text subtitleText;

        private string movieUid;
        private Action finishedCallback;
        private List<SubtitleItem> subtitles;
        private SubtitleItem currentSubtitle;
        /// <summary>
        /// Seconds left in the grace period, counted down by frame deltas in ShowMovieWhenPlaying;
        /// once below zero the movie is shown even if the player still reports position 0.
        /// </summary>
        private float showMovieTime = 2.0f;

        /// <summary>
        /// Returns without touching any state when the uid is empty or matches no MovieItem, so the
        /// earlier uid and callback stay in place. Otherwise it stores them and loads the file with
        /// auto-play, full screen and no looping. It then starts subtitles for the new uid.
        /// </summary>
        public void Play(string movieUid, Action onFinishedCallback)
        {
            if (string.IsNullOrEmpty(movieUid))
            {
                return;
            }

            MovieItem movieItem = null;
            Service.Get<GameData>().TryGetItem(movieUid, out movieItem);

            if (movieItem == null)
            {
                return;
            }

            this.movieUid = movieUid;
            this.finishedCallback = onFinishedCallback;

            playerControl = GetElement<MediaPlayerCtrl>(MOVIE_RAWIMAGE);
            playerControl.m_bAutoPlay = true;
            playerControl.m_bFullScreen = true;
            playerControl.m_bLoop = false;
            playerControl.m_bSupportRockchip = true;
            playerControl.Load(movieItem.Filename);
            // Reaching the end of the movie closes the screen, and through Stop that runs the
            // finished callback.
            playerControl.OnEnd += ()=> { Close();};
            StartSubtitles();

            // Keeps the display awake during playback; Stop puts back the system setting.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }

        public override void Close(object modalResult = null)
        {
            // Stop runs before the base close so the player is released and the callback fires
            // even when closing comes from outside.
            Stop();
            base.Close(modalResult);
        }

        private void Skip()
        {
            if (!string.IsNullOrEmpty(movieUid))
            {
                Service.Get<BI>().SendSkipMovieAction(movieUid);
            }

            Close();
        }

        /// <summary>
        /// Removing a frame handler that is not subscribed has no effect, so Stop can run after
        /// either handler has already removed itself.
        /// </summary>
        private void Stop()
        {
            Screen.sleepTimeout =  SleepTimeout.SystemSetting;
            //remove any lingering events
            Service.Get<GameEvents>().FrameUpdate -= UpdateSubtitles;
            Service.Get<GameEvents>().FrameUpdate -= ShowMovieWhenPlaying;
            
            if (playerControl != null)
            {   
                playerControl.Stop();
                playerControl.UnLoad();
                playerControl = null;
            }

            Service.Get<AudioManager>().SetSoundSettings();

            if (finishedCallback != null)
            {
                finishedCallback();
                // Cleared after the call, so a second Stop does not run the callback again.
                finishedCallback = null;
            }
        }

        /// <summary>
        /// Sorting by start time ascending lets UpdateSubtitles treat the list as a queue consumed
        /// from the front.
        /// </summary>
        private void StartSubtitles()
        {
            subtitles = Service.Get<GameData>().GetItemsByType<SubtitleItem>().Where(item => item.MovieUid == movieUid).ToList();
            subtitles.Sort((item1, item2) => { return item1.StartTime.CompareTo(item2.StartTime); });
            Service.Get<GameEvents>().FrameUpdate += UpdateSubtitles;
        }

        /// <summary>
        /// The seek position is in milliseconds, so 12500 becomes 12.5 s. Nothing happens until
        /// playback passes 0. At most one subtitle shows at a time. For example, if the current one
        /// ends at 10 and the next starts at 9, at 9.5 the current stays. At 10.1 it is cleared and
        /// the next is shown in the same call.
        /// </summary>
        private void UpdateSubtitles(float dt)
        {
            if (playerControl == null)
            {
                return;
            }

            float playBackTime = playerControl.GetSeekPosition() / 1000.0f;
            if (playBackTime <= 0.0f)
            {
                return;
            }
            
            if (currentSubtitle != null && playBackTime > currentSubtitle.EndTime)
            {
                currentSubtitle = null;
                subtitleText.text = string.Empty;
            }
            
            if (currentSubtitle == null && subtitles.Count > 0 && playBackTime >= subtitles[0].StartTime)
            {
                currentSubtitle = subtitles[0];
                subtitles.RemoveAt(0);
                subtitleText.text = currentSubtitle.Text;
            }
        }

        /// <summary>
        /// Example with 0.5 s frames and the position stuck at 0: showMovieTime goes 1.5, 1.0, 0.5,
        /// 0.0, -0.5, so the movie appears on the fifth frame because 0.0 is not below zero.
        /// </summary>
        private void ShowMovieWhenPlaying(float dt)
        {
            if (playerControl == null)
            {
                return;
            }

            int seekPosition = playerControl.GetSeekPosition();
            showMovieTime -= dt;
            if (seekPosition > 0 || showMovieTime < 0.0f)
            {
                var rawImage = GetElement<RawImage>(MOVIE_RAWIMAGE);
                if (rawImage != null)
                {
                    rawImage.enabled = true;
                }

                var skipButtonObject = GetElement(SKIP_BUTTON);
                if (skipButtonObject != null)
                {
                    skipButtonObject.SetActive(true);
                }

                Service.Get<GameEvents>().FrameUpdate -= ShowMovieWhenPlaying;
            }
        }
    }
}
