/*
 * Builds and runs the settings screen: it loads its prefab, reads sound, music and language from
 * ClientSettings when that service exists, then wires labels, buttons, sound toggles, the language
 * button and the tabs, in that order, before handing control to the base screen. The settings and
 * help tabs share one SelectTab path keyed on tabMode, and opening help points the back button at
 * the settings tab instead of closing. The sound and music toggles flip a local flag, play a flip
 * animation, and push the new value to ClientSettings, AudioManager and BI before sending the
 * settings command. The URL buttons and the language button share the SelectedSomething flag, so
 * while one confirmation or language picker is open the others do nothing.
 */
using Princess.Game;
using Princess.Game.BILogging;
using Princess.Game.Config;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Plugin;
using Princess.Plugin.ReferralStore;
using Princess.Plugin.Social;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// A closable screen drawn on the settings depth layer and tracked under the name
    /// "SettingsScreen"; it may be closed during the tutorial.
    /// </summary>
    public class SettingsScreen : ClosableScreen
    {
        #region Constants

        /// <summary>
        /// Prefab resource path passed to the base constructor; every element name below is looked
        /// up inside this prefab.
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/Settings/ui_settings_2";

        /// <summary>
        /// Prefab element names used by GetElement, TryGetElement and UnityUtils.FindGameObject. A
        /// few also serve as case labels in SettingsButtonPressed and as action names sent to BI,
        /// so renaming one changes all of those uses.
        /// </summary>
        private const string TOGGLE_FX = "audio_toggle";
        private const string TOGGLE_MUSIC = "music_toggle";
        private const string SETTINGS_BUTTON = "settings_button";
        private const string SOCIAL_BUTTON = "social_button";
        private const string HELP_BUTTON = "help_button";
        private const string SETTINGS_CONTAINER = "setting_container";
        private const string HELP_CONTAINER = "help_container";
        private const string SETTINGS_TAB_SELECTED = "settings_tab_selected";
        private const string HELP_TAB_SELECTED = "help_tab_selected";
        private const string SETTINGS_TAB_TEXT = "settings_tab_text";
        private const string HELP_TAB_TEXT = "help_tab_text";
        private const string SCREEN_TITLE_TEXT = "title_text";
        private const string SETTINGS_SOUND_TITLE_TEXT = "sound_title_text";
        private const string SETTINGS_SOUND_MUSIC_TEXT = "music_text";
        private const string SETTINGS_SOUND_SFX_TEXT = "sound_effect_text";
        private const string SETTINGS_PRIVACY_TEXT = "privacy_policy_text";
        private const string SETTINGS_TOS_TEXT = "terms_of_use_text";
        private const string SETTINGS_PRIVACY_BUTTON_TEXT = "privacy_policy_button_text";
        private const string SETTINGS_TOS_BUTTON_TEXT = "terms_button_text";
        private const string SETTINGS_LANGUAGE_BUTTON = "language_button";
        private const string SETTINGS_LANGUAGE_BUTTON_TEXT = "language_button_text";
        private const string SETTINGS_PRIVACY_BUTTON = "privacy_policy_button";
        private const string SETTINGS_TOS_BUTTON = "terms_button";
        /// <summary>
        /// The *_CONTAINER names here point at the objects that carry the Animator components, and
        /// the *_BUTTON names point at the clickable objects; SetupSoundToggles relies on exactly
        /// this pairing.
        /// </summary>
        private const string SETTINGS_SOUND_CONTAINER = "sound_effects_animation";
        private const string SETTINGS_MUSIC_CONTAINER = "music_animation";
        private const string SETTINGS_SOUND_BUTTON = "sound_effects_container";
        private const string SETTINGS_MUSIC_BUTTON = "music_container";
        private const string SETTINGS_RATE_BUTTON_TEXT = "rate_text";
        private const string SETTINGS_LIKE_BUTTON_TEXT = "like_text";
        private const string SETTINGS_CHEAT_BUTTON_TEXT = "cheat_text";
        private const string SETTINGS_GAME_CENTER_BUTTON = "gamecenter_button";
        private const string SETTINGS_GAME_CENTER_TEXT = "gamecenter_text";
        private const string SETTINGS_FACEBOOK_BUTTON = "facebook_button";
        private const string SETTINGS_FACEBOOK_BUTTON_TEXT = "facebook_button_text";
        private const string SETTINGS_GAME_CENTER_BUTTON_TEXT = "gamecenter_button_text";
        private const string SETTINGS_GOOGLE_PLAY_BUTTON = "googleplay_button";
        private const string SETTINGS_GOOGLE_PLAY_BUTTON_TEXT = "googleplay_button_text";
        private const string SETTINGS_HELP_TITLE_TEXT = "help_desc_text";
        private const string SETTINGS_HELP_SUPPORT_TEXT = "help_and_support_text";
        private const string SETTINGS_HELP_SUPPORT_BUTTON_TEXT = "forum_text";
        private const string SETTINGS_HELP_PLAYER_SUPPORT_BUTTON_TEXT = "player_text";
        private const string SETTINGS_HELP_CREDITS_TEXT = "credits_text";
        private const string SETTINGS_HELP_PLAYER_ID = "player_id_text";
        private const string REFERRAL_STORE_BUTTON = "more_cytera_button";
        private const string HELP_CYTERA_BUTTON = "cytera_website_button";
        private const string HELP_CUSTOMER_SUPPORT_BUTTON = "player_button";
        private const string CHEAT_BUTTON = "cheat_button";
        private const string VERSION_TEXT = "version_number_text";
        private const string VERSION_TEXT_2 = "version_text";
        private const string VERSION_TEXT_LABEL = "version";
        #endregion

        #region Fields

        /// <summary>
        /// Filled by InitializeVersionText; the label is written once per load.
        /// </summary>
        private UnityEngine.UI.Text versionText;

        /// <summary>
        /// The content panels and their "selected" tab highlights, assigned in SetupTabs and
        /// toggled together by SelectTab.
        /// </summary>
        private GameObject settingsContainer = null;
        private GameObject settingsTab = null;
        private GameObject helpContainer = null;
        private GameObject helpTab = null;

        private GameObject musicContainer = null;
        private GameObject soundContainer = null;

        private Button settingsTabButton;
        private Button helpTabButton;

        /// <summary>
        /// Clicks on these call SoundButtonPressed and MusicButtonPressed.
        /// </summary>
        private Button soundFXButton;
        private Button musicButton;

        //  animators
        private UnityEngine.Animator musicAnimator;
        /// <summary>
        /// Animators whose states show the on/off position of each toggle; they must be assigned
        /// before InitializeSoundToggleButtons runs.
        /// </summary>
        private UnityEngine.Animator soundAnimator;

        /// <summary>
        /// Local copies of the ClientSettings sound flags. They default to true when no
        /// ClientSettings service exists and are re-read each time the settings tab is shown.
        /// </summary>
        private bool soundFXEnabled = true;
        private bool musicEnabled = true;

        /// <summary>
        /// Current tab, read by SelectTab to decide which panel and highlight are active.
        /// </summary>
        private ScreenTabMode tabMode;
        /// <summary>
        /// Language id used as the GameData key for the LocalizationItem; OnScreenLoaded falls back
        /// to "en_us" when ClientSettings is missing.
        /// </summary>
        private string selectedLanguage;

        #endregion

        #region Properties

        /// <summary>
        /// Guard flag: while true, SettingsButtonPressed and LanguageButtonPressed return at once.
        /// It is cleared by a confirm callback, by CancelledScreen, or when the language picker
        /// returns a null cookie.
        /// </summary>
        public bool SelectedSomething
        {
            get;
            set;
        }

        public enum ScreenTabMode
        {
            SETTINGS,
            SOCIAL,
            HELP
        }

        #endregion

        #region ClosableScreen Override

        /// <summary>
        /// Places this screen on the settings depth layer.
        /// </summary>
        protected override DepthLayer Layer { get { return DepthLayer.SETTINGS; } }

        #endregion

        //  TrackableScreen
        public override string ScreenTypeName
        {
            get
            {
                return "SettingsScreen";
            }
        }

        #region Screen Overrides

        public SettingsScreen () : base (PREFAB_PATH, true)
        {
            // Starts with no pending selection, so the first URL or language press is accepted.
            SelectedSomething = false;
        }

        /// <summary>
        /// Returning false means the base class's block on closing during the tutorial does not
        /// apply to this screen.
        /// </summary>
        protected override bool BlockCloseDuringTutorial { get { return false; } }

        protected override void OnScreenLoaded ()
        {
            // Reads the stored sound, music and language choices before any setup method needs
            // them.
            var settings = Princess.Utils.Service.Get<ClientSettings>();

            if(settings != null) {
                soundFXEnabled = settings.soundEnabled;
                musicEnabled = settings.musicEnabled;
                selectedLanguage = settings.GetLanguage();
            }
            else {
                selectedLanguage = "en_us";
            }
            
            // Order matters. SetupLanguageButton needs selectedLanguage from above. SetupTabs ends
            // in SelectTab, which calls InitializeSoundToggleButtons, so SetupSoundToggles must
            // first assign the animators.
            SetupUIText();
            SetupButtons();
            SetupSoundToggles();
            SetupLanguageButton();
            SetupTabs();
            // Makes the base screen play its click sound when the close button is pressed.
            WillPlayCloseButtonClick = true;

            // Base loading runs only after every element is wired.
            base.OnScreenLoaded();
        }

        #endregion

        private void SetupButtons()
        {
            // Clears the guard because this setup runs on every load.
            SelectedSomething = false;
            Button CheatButton = GetElement<Button>(CHEAT_BUTTON);
            // The cheat button only gets a listener when a GameConfig service exists and the
            // environment is not production; in every other case it is hidden.
            if (Service.Get<GameConfig>() != null && GameConfig.IsProductionEnvironment == false) {
                CheatButton.onClick.AddListener(
                                                  OnCheatButtonClick
                                              );
            } else {
                CheatButton.gameObject.SetActive(false);
            }

            // Without ClientSettings or a LocalizationItem for the selected language, the method
            // returns here. The referral, URL and social buttons are then left unwired in their
            // prefab state.
            ClientSettings clientSettings = Service.Get<ClientSettings>();
            if (clientSettings == null) {
                Log.Error("No client settings, unable to setup URL buttons in SettingsScreen");
                return;
            }
            if (clientSettings.SelectedLanguageItem == null) {
                Log.Error("Unable to get localization item for selected language. Unable to setup the URL buttons in SettingsScreen");
                return;
            }
            // Captured by the URL lambdas below, so the links always come from the language that
            // was selected when the screen loaded.
            var localizationItem = clientSettings.SelectedLanguageItem;


            Button referralStoreButton;
            // The referral button is optional in the prefab. A BI impression is sent once per
            // load, and only when the button exists and a BI service is present.
            if (TryGetElement<Button>(REFERRAL_STORE_BUTTON, out referralStoreButton)) {
                referralStoreButton.onClick.AddListener(OnReferralStoreButtonClick);
                BI bi = Service.Get<BI>();
                if (bi != null) {
                    bi.SendReferralStoreImpression();
                }
            }

            Button privacyPolicyButton = GetElement<Button>(SETTINGS_PRIVACY_BUTTON);
            // Each lambda passes its element-name constant, which selects the matching case in
            // SettingsButtonPressed.
            privacyPolicyButton.onClick.AddListener(() => SettingsButtonPressed(SETTINGS_PRIVACY_BUTTON, localizationItem));

            Button termsOfServiceButton = GetElement<Button>(SETTINGS_TOS_BUTTON);
            termsOfServiceButton.onClick.AddListener(() => SettingsButtonPressed(SETTINGS_TOS_BUTTON, localizationItem));

            Button cyteraWebsiteButton = GetElement<Button>(HELP_CYTERA_BUTTON);
            cyteraWebsiteButton.onClick.AddListener(() => SettingsButtonPressed(HELP_CYTERA_BUTTON, localizationItem));

            Button playerFeedbackButton = GetElement<Button>(HELP_CUSTOMER_SUPPORT_BUTTON);
            playerFeedbackButton.onClick.AddListener(() => SettingsButtonPressed(HELP_CUSTOMER_SUPPORT_BUTTON, localizationItem));

            // All social buttons are hidden first, and only those whose controller service exists
            // are shown again below. No controller setup is made for the Game Center button, so it
            // stays hidden.
            TurnOffAllSocialButtons();

            if (Service.Get<FacebookController>() != null) {
                SetupSocialUI<FacebookController>(SETTINGS_FACEBOOK_BUTTON, SETTINGS_FACEBOOK_BUTTON_TEXT);
            }

            if (Service.Get<GooglePlayController>() != null) {
                SetupSocialUI<GooglePlayController>(SETTINGS_GOOGLE_PLAY_BUTTON, SETTINGS_GOOGLE_PLAY_BUTTON_TEXT);
            }
        }

        /// <summary>
        /// Shows and wires one social login button for controller type T. Each click reads
        /// IsLoggedIn at that moment and calls Login or Logout to match. The label is handed to the
        /// controller, which can then update it. Missing elements only log warnings.
        /// </summary>
        private void SetupSocialUI<T> (string buttonName, string buttonTextName) where T : SocialController
        {
            T controller = Service.Get<T>();
            if (controller == null) {
                Log.Warning("Controller not found of type: " + typeof(T));
                return;
            }

            Button settingsButton;
            if (TryGetElement(buttonName, out settingsButton)) {
                settingsButton.gameObject.SetActive(true);
                settingsButton.onClick.AddListener(() => {
                    // The choice is made at click time, not at setup, so the button stays correct
                    // after a login or logout that happens elsewhere.
                    if (!controller.IsLoggedIn) {
                        controller.Login();
                    } else {
                        controller.Logout();
                    }
                });
            } else {
                Log.Warning("Missing social button: " + buttonName);
            }

            Text buttonText;
            if (TryGetElement(buttonTextName, out buttonText)) {
                controller.SocialButtonText = buttonText;
            } else {
                Log.Warning("Missing social button text: " + buttonTextName);
            }
        }

        /// <summary>
        /// Uses TryGetElement, so a prefab that lacks any of these three buttons is skipped
        /// quietly.
        /// </summary>
        private void TurnOffAllSocialButtons ()
        {
            Button settingsButton;
            if (TryGetElement(SETTINGS_FACEBOOK_BUTTON, out settingsButton)) {
                settingsButton.gameObject.SetActive(false);
            }

            if (TryGetElement(SETTINGS_GOOGLE_PLAY_BUTTON, out settingsButton)) {
                settingsButton.gameObject.SetActive(false);
            }

            if (TryGetElement(SETTINGS_GAME_CENTER_BUTTON, out settingsButton)) {
                settingsButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Writes a fixed string literal into the version label, if that label is found.
        /// </summary>
        private void InitializeVersionText ()
        {
            versionText = GetElement<UnityEngine.UI.Text>(VERSION_TEXT);
            if (versionText != null) {
                versionText.text = "1.9.3.231979";
            }
        }

        /// <summary>
        /// Fills the labels with localized strings only when a StringData service exists; otherwise
        /// the prefab's own text stays. The privacy and terms labels use the same string key for
        /// their title and for their button.
        /// </summary>
        private void SetupUIText()
        {
            InitializeVersionText();
            var stringData = Service.Get<StringData>();
            if (stringData != null) {
                Text titleText = GetElement<Text>(SCREEN_TITLE_TEXT);
                titleText.text = stringData.GetString("str_ui_settings_title");

                Text settingsTitleText = GetElement<Text>(SETTINGS_SOUND_TITLE_TEXT);
                settingsTitleText.text = stringData.GetString("str_ui_settings_sound");

                Text musicText = GetElement<Text>(SETTINGS_SOUND_MUSIC_TEXT);
                musicText.text = stringData.GetString("str_ui_settings_music");

                Text sfxText = GetElement<Text>(SETTINGS_SOUND_SFX_TEXT);
                sfxText.text = stringData.GetString("str_ui_settings_sound_effects");

                Text privacyText = GetElement<Text>(SETTINGS_PRIVACY_TEXT);
                privacyText.text = stringData.GetString("str_ui_settings_privacy_policy");

                Text tosText = GetElement<Text>(SETTINGS_TOS_TEXT);
                tosText.text = stringData.GetString("str_ui_settings_terms_of_service");

                Text privacyButtonText = GetElement<Text>(SETTINGS_PRIVACY_BUTTON_TEXT);
                privacyButtonText.text = stringData.GetString("str_ui_settings_privacy_policy");

                Text tosButtonText = GetElement<Text>(SETTINGS_TOS_BUTTON_TEXT);
                tosButtonText.text = stringData.GetString("str_ui_settings_terms_of_service");

                Text cheatButtonText = GetElement<Text>(SETTINGS_CHEAT_BUTTON_TEXT);
                cheatButtonText.text = stringData.GetString("str_ui_settings_cheat_menu");

                // Help Texts

                Text helpAndSupportText = GetElement<Text>(SETTINGS_HELP_SUPPORT_TEXT);
                helpAndSupportText.text = stringData.GetString("str_ui_settings_help_support");
            }

            // The player id label on the help tab is only filled when a GamePlayer service is
            // present.
            GamePlayer gamePlayer = Service.Get<GamePlayer>();
            if (gamePlayer != null) {
                Text playerIdText = GetElement<Text>(SETTINGS_HELP_PLAYER_ID);
                playerIdText.text = gamePlayer.PlayerId;
            }
        }


        /// <summary>
        /// Starts on the settings tab, caches the panels and highlights that SelectTab toggles,
        /// labels both tab buttons, and hooks the tab clicks. The settings tab label reuses the
        /// sound title string key.
        /// </summary>
        private void SetupTabs()
        {
            tabMode = ScreenTabMode.SETTINGS;

            settingsContainer = GetElement(SETTINGS_CONTAINER);
            helpContainer = GetElement(HELP_CONTAINER);

            settingsTab = GetElement(SETTINGS_TAB_SELECTED);
            helpTab = GetElement(HELP_TAB_SELECTED);

            var stringData = Service.Get<StringData>();
            if (stringData != null) {
                Text settingsTabText = GetElement<Text>(SETTINGS_TAB_TEXT);
                settingsTabText.text = stringData.GetString("str_ui_settings_sound");

                Text helpTabText = GetElement<Text>(HELP_TAB_TEXT);
                helpTabText.text = stringData.GetString("str_ui_settings_help");
            }

            settingsTabButton = GetElement<Button>(SETTINGS_BUTTON);
            settingsTabButton.onClick.AddListener(ReturnToSettingTab);

            helpTabButton = GetElement<Button>(HELP_BUTTON);
            helpTabButton.onClick.AddListener(ShowHelpTab);

            SelectTab();
        }

        /// <summary>
        /// Switches to help and reroutes the back button so that it returns to the settings tab
        /// instead of closing the screen.
        /// </summary>
        private void ShowHelpTab()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", "UI Settings Screen Button Press");
            tabMode = ScreenTabMode.HELP;
            SelectTab();
            SetBackButton(settingsTabButton, (button) => {
                ReturnToSettingTab();
            });
        }

        /// <summary>
        /// Also wired to the settings tab button, so it can run when that tab is already showing.
        /// It replays the click sound and restores the back button's normal close behaviour.
        /// </summary>
        private void ReturnToSettingTab()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", "UI Settings Screen Button Press");
            tabMode = ScreenTabMode.SETTINGS;
            SelectTab();
            ResetBackButtonToClose();
        }

        /// <summary>
        /// The animators come from objects found under root by UnityUtils.FindGameObject, while the
        /// buttons come from GetElement. Both must exist, or the calls below throw.
        /// </summary>
        private void SetupSoundToggles()
        {
            musicContainer = UnityUtils.FindGameObject(root, SETTINGS_MUSIC_CONTAINER);
            musicAnimator = musicContainer.GetComponent<UnityEngine.Animator>();

            soundContainer = UnityUtils.FindGameObject(root, SETTINGS_SOUND_CONTAINER);
            soundAnimator = soundContainer.GetComponent<UnityEngine.Animator>();

            soundFXButton = GetElement<Button>(SETTINGS_SOUND_BUTTON);
            soundFXButton.onClick.AddListener(SoundButtonPressed);

            musicButton = GetElement<Button>(SETTINGS_MUSIC_BUTTON);
            musicButton.onClick.AddListener(MusicButtonPressed);

            InitializeSoundToggleButtons();
        }

        /// <summary>
        /// The click listener is added only when GameConfig allows language selection. The label is
        /// set either way, using the LocalizationItem found under selectedLanguage. If that item is
        /// missing, an error is logged and the label keeps its prefab text.
        /// </summary>
        private void SetupLanguageButton()
        {
            GameConfig config = Service.Get<GameConfig>();
            if (config != null && config.EnableLanguageSelection == true) {
                Button langButton = GetElement<Button>(SETTINGS_LANGUAGE_BUTTON);
                langButton.onClick.AddListener(LanguageButtonPressed);
            }

            LocalizationItem locItem = null;
            Service.Get<GameData>().TryGetItem(selectedLanguage, out locItem);
            if (locItem == null) {
                Log.Error("Cannot find Localization Item {0}", selectedLanguage);
                return;
            }
            Text langButtonText = GetElement<Text>(SETTINGS_LANGUAGE_BUTTON_TEXT);
            langButtonText.text = locItem.LanguageName;
        }

        /// <summary>
        /// Re-reads ClientSettings so the local flags match the stored values. It then jumps each
        /// animator to its steady On or Off state rather than a flip state, so the display is
        /// correct without playing a transition.
        /// </summary>
        private void InitializeSoundToggleButtons()
        {
            ClientSettings clientSettings = Service.Get<ClientSettings>();
            if (clientSettings != null) {
                musicEnabled = clientSettings.musicEnabled;
                soundFXEnabled = clientSettings.soundEnabled;
            }

            if (musicEnabled) {
                musicAnimator.Play("musicOn");
            } else {
                musicAnimator.Play("musicOff");
            }

            if (soundFXEnabled) {
                soundAnimator.Play("soundOn");
            } else {
                soundAnimator.Play("soundOff");
            }
        }

        /// <summary>
        /// Handles the privacy, terms, website and customer-support buttons. The guard blocks a
        /// second press while a confirmation is open. Confirming logs to BI, opens the URL from the
        /// captured LocalizationItem and clears the guard; cancelling clears it through
        /// CancelledScreen.
        /// </summary>
        private void SettingsButtonPressed(string context, LocalizationItem selectedLocalizationItem)
        {
            if (SelectedSomething) {
                return;
            }
            SelectedSomething = true;
            Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
            ScreenManager sm = Service.Get<ScreenManager>();
            switch (context) {
                case SETTINGS_PRIVACY_BUTTON:
                    sm.ShowConfirmation<ExitAppScreen>(
                        () => {
                            Service.Get<BI>().SendSettingAdjustmentAction(SETTINGS_PRIVACY_BUTTON, "True");
                            Application.OpenURL(selectedLocalizationItem.PrivacyUrl);
                            SelectedSomething = false;
                        },
                        CancelledScreen);
                    break;

                case SETTINGS_TOS_BUTTON:
                    sm.ShowConfirmation<ExitAppScreen>(
                        () => {
                            Service.Get<BI>().SendSettingAdjustmentAction(SETTINGS_TOS_BUTTON, "True");
                            Application.OpenURL(selectedLocalizationItem.TermsOfServiceUrl);
                            SelectedSomething = false;
                        },
                        CancelledScreen);
                    break;
                case HELP_CYTERA_BUTTON:
                    sm.ShowConfirmation<ExitAppScreen>(
                        () => {
                            Service.Get<BI>().SendSettingAdjustmentAction(HELP_CYTERA_BUTTON, "True");
                            Application.OpenURL(selectedLocalizationItem.VisitCyteraUrl);
                            SelectedSomething = false;
                        },
                        CancelledScreen);
                    break;

                case HELP_CUSTOMER_SUPPORT_BUTTON:
                    sm.ShowConfirmation<ExitAppScreen>(
                        () => {
                            // Unlike the other cases, customer support is logged as a help action
                            // with the "Setting" source rather than as a setting adjustment.
                            Service.Get<BI>().SendHelpButtonAction("Setting");
                            Application.OpenURL(selectedLocalizationItem.CustomerSupportUrl);
                            SelectedSomething = false;
                        },
                        CancelledScreen);
                    break;
            }
        }

        /// <summary>
        /// Cancel callback shared by the confirmations and the language picker; it only releases
        /// the guard.
        /// </summary>
        private void CancelledScreen()
        {
            SelectedSomething = false;
        }

        /// <summary>
        /// Flips the sound-effect flag, plays the matching flip animation, stores the value in
        /// ClientSettings, applies it in AudioManager, plays the click, logs the change to BI, and
        /// sends the settings command with no callback. ClientSettings must exist here, because it
        /// is dereferenced without a check.
        /// </summary>
        private void SoundButtonPressed()
        {
            bool previousValue = soundFXEnabled;
            //  toggle the fx sound
            if (soundFXEnabled == true) {
                soundFXEnabled = false;
                soundAnimator.Play("soundFlipToOff");
            } else {
                soundFXEnabled = true;
                soundAnimator.Play("soundFlipToOn");
            }
            ClientSettings cs = Service.Get<ClientSettings>();
            cs.soundEnabled = soundFXEnabled;
            // Effects are enabled or disabled before the click sound plays, so the click follows
            // the new setting.
            Service.Get<AudioManager>().EnableSoundEffects(soundFXEnabled, 0.35f);
            Service.Get<AudioManager>().PlaySound("UI/Button", "UI Settings Screen Button Press");
            if (previousValue != soundFXEnabled) {
                Service.Get<BI>().SendSettingAdjustmentAction("sound_fx", soundFXEnabled.ToString());
            }
            cs.SendSetSettingsCommand(null);
        }

        /// <summary>
        /// Does nothing at all, not even the click sound, while ICore reports that music should be
        /// muted. Otherwise it follows the same steps as the sound toggle, except that the click
        /// plays before the flag flips.
        /// </summary>
        private void MusicButtonPressed()
        {
            if (Service.Get<ICore>().ShouldMuteMusic) {
                return;
            }

            Service.Get<AudioManager>().PlaySound("UI/Button", "UI Settings Screen Button Press");

            //  toggle the music sound
            bool previousValue = musicEnabled;
            if (musicEnabled == true) {
                musicEnabled = false;
                musicAnimator.Play("musicFlipToOff");
            } else {
                musicEnabled = true;
                musicAnimator.Play("musicFlipToOn");
            }
            ClientSettings cs = Service.Get<ClientSettings>();
            cs.musicEnabled = musicEnabled;
            Service.Get<AudioManager>().EnableMusic(musicEnabled, 0.35f);
            if (previousValue != musicEnabled) {
                Service.Get<BI>().SendSettingAdjustmentAction("sound_music", musicEnabled.ToString());
            }
            cs.SendSetSettingsCommand(null);
        }

        /// <summary>
        /// Returns quietly when there is no PluginManager or no referral store plugin.
        /// </summary>
        private void OnReferralStoreButtonClick ()
        {
            PluginManager pm = Service.Get<PluginManager>();
            if (pm == null) {
                return;
            }
            ReferralStorePlugin plugin = pm.GetPlugin<ReferralStorePlugin>();
            if (plugin != null) {
                plugin.Show ();
            }
        }

        /// <summary>
        /// Opens the language picker behind the shared guard. A non-empty language string in the
        /// result cookie is stored in ClientSettings, in BI and in the saved prefs; once the
        /// settings command calls back, player data is saved and the game reloads. A null cookie
        /// counts as a cancel and releases the guard.
        /// </summary>
        private void LanguageButtonPressed()
        {
            if (SelectedSomething) {
                return;
            }

            SelectedSomething = true;
            Service.Get<AudioManager>().PlaySound("UI/Button", "UI Settings Screen Button Press");
            LanguageSelectScreen screen = new LanguageSelectScreen();
            screen.OnModalResult += (object result, object cookie) => {
                if (cookie != null) {
                    string currLanguage = cookie as string;
                    if (!string.IsNullOrEmpty(currLanguage)) {
                        ClientSettings clientSettings = Service.Get<ClientSettings>();
                        // Updated before the reload so that this screen's state matches the new
                        // language.
                        selectedLanguage = currLanguage;
                        clientSettings.SetLanguage(currLanguage);
                        Service.Get<BI>().SendSettingAdjustmentAction("language", currLanguage);

                        PrincessPrefs princessPrefs = Service.Get<PrincessPrefs>();
                        if (princessPrefs != null) {
                            princessPrefs.SelectedLanguage = currLanguage;
                            princessPrefs.SavePrefs();
                        }
                        // The save and the reload run inside the callback, so they happen only
                        // after SendSetSettingsCommand invokes it.
                        clientSettings.SendSetSettingsCommand(() => {
                            Service.Get<SaveDataManager>().SavePlayerData();
                            Utilities.ReloadGame();
                        });
                    }
                } else {
                    CancelledScreen();
                }
            };
            screen.Load();
        }

        /// <summary>
        /// Each highlight and panel is active only when its own mode is selected; when tabMode is
        /// SOCIAL, all four are hidden.
        /// </summary>
        private void SelectTab()
        {
            settingsTab.SetActive(tabMode == ScreenTabMode.SETTINGS);
            helpTab.SetActive(tabMode == ScreenTabMode.HELP);
            settingsContainer.SetActive(tabMode == ScreenTabMode.SETTINGS);
            helpContainer.SetActive(tabMode == ScreenTabMode.HELP);

            // Showing the settings tab resyncs the toggle animators from ClientSettings, so they
            // show the stored values after switching back from help.
            if (ScreenTabMode.SETTINGS == tabMode) { //  setting up proper ui
                InitializeSoundToggleButtons();
            }
        }

        /// <summary>
        /// Closes the settings screen first and then loads the cheat menu as a new screen.
        /// </summary>
        private void OnCheatButtonClick ()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", "#11 Button Click - OnCheatButtonClick");
            Close();

            CheatMenuScreen cheatPopup = new CheatMenuScreen();
            cheatPopup.Load();
        }

        private void OnValueChangedFx(bool isOn)
        {
        }

        //  callback for the music toggle setting
        private void OnValueChangedMusic(bool isOn)
        {
        }
    }
}
