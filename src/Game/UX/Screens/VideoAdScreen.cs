/*
 * Runs a rewarded-video offer screen. On load it maps the ad unit to an analytics context, logs
 * the offer, wires the play button, and fills the texts and reward from the MOPUB_REWARD constant.
 * The base class plays the ad and raises the callbacks overridden here. The play button is
 * disabled while an ad runs, then re-enabled with a fresh ad request when the ad closes or
 * disappears. A reward-success callback switches the screen to its claim state and sets
 * claimReward; the reward itself is granted only inside Close, and only when that flag is set.
 */
using UnityEngine;
using UnityEngine.UI;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.BILogging;

namespace Princess.Game.UX.Screens
{
    public class VideoAdScreen : BaseVideoAdScreen
    {
        #region Const
        private const string PREFAB_PATH = "UI/Prefab/movieplayer/ui_video_ad_screen";
        private const string CLAIM_REWARD_BUTTON = "collect_button";
        private const string PLAY_VIDEO_BUTTON = "play_button";
        private const string REWARD_ICON = "reward_icon";
        private const string REWARD_AMOUNT = "reward_amount_text";
        private const string REWARD_TEXT = "desc_text";
        private const string REWARD_ANIMATOR_CONTAINER = "reward_container";
        private const string WATCHED_TEXT = "watched_text";
        private const string REWARD_TEXT_BEFORE_VIEWING_UID = "video_ad_screen_reward_text_before_viewing";
        private const string REWARD_TEXT_AFTER_VIEWING_UID = "video_ad_screen_reward_text_after_viewing";
        private const string WATCHED_TEXT_BEFORE_VIEWING_UID = "video_ad_screen_watched_text_before_viewing";
        private const string WATCHED_TEXT_AFTER_VIEWING_UID = "video_ad_screen_watched_text_after_viewing";


        #region Context Map
        /// <summary>
        /// Maps ad unit strings to analytics context labels. An ad unit that is empty or not listed
        /// leaves context as "unknown"; for example, "SpeedUp" is logged as "speed_up".
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> PlacementMap = new System.Collections.Generic.Dictionary<string, string>()
        {
            {"IapStore", "iap_store"},
            {"QuestCarousel", "quest_carousel"},
            {"SpeedUp", "speed_up"},
            {"InGameObject", "in_game_object"}
        };
        #endregion

        #endregion // Const

        #region Data
        private Text rewardText;
        private Text watchedText;
        private Button playVideoButton;
        private string rewardUid;
        private int rewardAmount;
        /// <summary>
        /// Set only by VideoAdRewardSuccessCallback and cleared at the end of ClaimReward, so a
        /// reward is paid at most once per success.
        /// </summary>
        private bool claimReward = false;
        private string adUnit = string.Empty;
        private string context = "unknown";
        #endregion // Data

        public VideoAdScreen(string adUnit) : base(adUnit, PREFAB_PATH)
        {
            this.adUnit = adUnit;
        }


        protected override DepthLayer Layer
        {
            get { return DepthLayer.WINDOW; }
        }

        public override string ScreenTypeName { get { return "VideoAdScreen"; } }

        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            if(!string.IsNullOrEmpty(adUnit) && PlacementMap.ContainsKey(adUnit))
            {
                context = PlacementMap[adUnit];
            }

            Service.Get<BI>().SendMoPubAdAction("rewarded_video", context, "offer_extended");

            playVideoButton = GetElement<Button>(PLAY_VIDEO_BUTTON);
            // The lambda reads the context field at click time, so it passes the value mapped just
            // above.
            playVideoButton.onClick.AddListener(() => OnPlayButtonClicked(context));

            SetupText();
            SetupReward();
        }

        /// <summary>
        /// Stores the context before calling the base so the later analytics calls in ClaimReward
        /// use the same value. Disabling the button stops a second tap while the ad starts.
        /// </summary>
        protected override void OnPlayButtonClicked(string context)
        {
            this.context = context;
            base.OnPlayButtonClicked(this.context);
            if (playVideoButton != null)
            {
                playVideoButton.interactable = false;
            }
        }

        private void SetupText()
        {
            rewardText = GetElement<Text>(REWARD_TEXT);
            rewardText.text = Service.Get<StringData>().GetString(REWARD_TEXT_BEFORE_VIEWING_UID);
            watchedText = GetElement<Text>(WATCHED_TEXT);
            watchedText.text = Service.Get<StringData>().GetString(WATCHED_TEXT_BEFORE_VIEWING_UID);
        }

        /// <summary>
        /// Fills rewardAmount and rewardUid, which ClaimReward uses later. If the constant is
        /// missing, it returns early and leaves both fields at their defaults and the amount text
        /// unset.
        /// </summary>
        private void SetupReward()
        {
            // Get the mopub generic reward from GameData
            ConstantItem moPubReward = Service.Get<GameData>().GetItem<ConstantItem>("MOPUB_REWARD");        
            
            if(moPubReward == null)
            {

                Log.Error("Failed to load MoPub reward in video ad screen. Constant UID: {0}", "MOPUB_REWARD");
                return;
            }
                
            string rewardValue = moPubReward.Value;

            #region Data
            GameData.ScalarOperation rewardOperation;
            #endregion // Data.

            // The parsed operation is not used; ClaimReward passes only the amount to
            // ModifyScalar.
            GameData.ParseReward(rewardValue, out rewardAmount, out rewardUid, out rewardOperation);

            Text rewardAmountText = GetElement<Text>(REWARD_AMOUNT);
            rewardAmountText.text = rewardAmount.ToString();

            BaseItem items;

            Service.Get<GameData>().TryGetItem(this.rewardUid, out items);

            GameItem item = items as GameItem;

            // The icon loads only when the reward uid resolves to a GameItem with a non-empty icon
            // name; otherwise the prefab's own image stays.
            if (item != null && !string.IsNullOrEmpty(item.Icon))
            {
                Image rewardIcon = GetElement<Image>(REWARD_ICON);
                LoadIcon(rewardIcon, "UI/Textures/Icons/" + item.Icon);
            }
        }

        protected override void PlayVideoAd(string adUnitId)
        {
            base.PlayVideoAd(adUnitId);
            if (playVideoButton != null)
            {
                playVideoButton.interactable = false;
            }
        }

        protected override void VideoAdDisappeared(string adUnitId)
        {

            base.VideoAdDisappeared(adUnitId);
            if (playVideoButton != null)
            {
                playVideoButton.interactable = true;
            }
            // Requests another ad so one can be ready if the player presses play again.
            RequestVideoAd();
        }

        protected override void AdClosedCallback(string adUnitId)
        {
            base.AdClosedCallback(adUnitId);
            if (playVideoButton != null)
            {
                playVideoButton.interactable = true;
            }
            RequestVideoAd();
        }

        protected override void VideoAdRewardSuccessCallback(string adUnitId)
        {
            base.VideoAdRewardSuccessCallback(adUnitId);

            // Looks the button up again into the field and hides it, so no second video can be
            // started after a reward.
            if (TryGetElement<Button>(PLAY_VIDEO_BUTTON, out playVideoButton))
            {
                playVideoButton.gameObject.SetActive(false);
            }

            // From here on, any call to Close grants the reward.
            claimReward = true;
            rewardText.text = Service.Get<StringData>().GetString(REWARD_TEXT_AFTER_VIEWING_UID);
            watchedText.text = Service.Get<StringData>().GetString(WATCHED_TEXT_AFTER_VIEWING_UID);

            Button claimRewardButton = GetElement<Button>(CLAIM_REWARD_BUTTON);
            // The claim button only closes the screen; the payout happens in Close through
            // ClaimReward.
            claimRewardButton.onClick.AddListener(() => Close());
            claimRewardButton.gameObject.SetActive(true);
            GameObject rewardAnimatorContainer = GetElement(REWARD_ANIMATOR_CONTAINER);
            Animator rewardAnimator = rewardAnimatorContainer.GetComponent<Animator>();
            if (rewardAnimator != null)
            {
                rewardAnimator.Play("enlargeState");
            }
        }

        /// <summary>
        /// Adds the amount to the player's scalar, reads the resulting balance for the currency
        /// event, and sends the reward-received ad event. It then spawns a doober from the reward
        /// container. The doober string is amount*uid, so 50 of "soft" gives "50*soft". The flag is
        /// cleared last so a repeated Close does not pay again.
        /// </summary>
        private void ClaimReward()
        {
            if(!claimReward)
            {
                return;
            }
            PlayerData playerData = Service.Get<PlayerData>();
            if (playerData == null)
            {
                return;
            }

            playerData.ModifyScalar(this.rewardUid, this.rewardAmount);
            int endingValue = playerData.GetScalar(this.rewardUid);
            Service.Get<BI>().SendInAppCurrencyAction(this.rewardUid, this.rewardAmount, string.Empty, 0, this.context, "rewarded_ads", "consumable", endingValue);
            Service.Get<BI>().SendMoPubAdAction("rewarded_video", context, "reward_received");
            
            GameObject rewardAnimatorContainer = GetElement(REWARD_ANIMATOR_CONTAINER);
            if (rewardAnimatorContainer != null)
            {
                Service.Get<ScreenManager>().CreateUiDoober(rewardAnimatorContainer.gameObject.transform, string.Format("{0}*{1}", this.rewardAmount, this.rewardUid));
            }
            claimReward = false;
        }

        public override void Close(object modalResult = null)
        {
            // ClaimReward runs before base.Close, so the reward is granted and the doober created
            // while this screen is still open.
            if(claimReward)
            {
                ClaimReward();
            }
            base.Close(modalResult);
        }
    }
}
