/*
 * A credits panel that shows a version string and two link buttons. It sits on the LOADING depth
 * layer. On load, the buttons and text are set up and the close-click sound is enabled before the
 * base load runs. Each link button first opens an ExitAppScreen confirmation. The URL, taken from
 * the selected language's localization item, is opened only when that confirmation is accepted. If
 * the client settings or the language item are missing, an error is logged and the buttons get no
 * listeners, but the version text is still filled in.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Data;
using Princess.Game.Data.Items;
namespace Princess.Game.UX.Screens
{
    public class CreditsScreen : ClosableScreen
    {

        /// <summary>
        /// Constants
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/Settings/ui_credits";

        private const string VERSION_TEXT = "version_number_text";

        private const string CYTERA_BUTTON = "cytera_website_button";

        private const string CUSTOMER_SUPPORT_BUTTON = "player_button";

        private Text versionText;

        protected override DepthLayer Layer
        {
            get
            {
                return DepthLayer.LOADING;
            }
        }

        /// <summary>
        /// Returns false for the base's tutorial close-block flag.
        /// </summary>
        protected override bool BlockCloseDuringTutorial
        {
            get
            {
                return false;
            }
        }

        public override string ScreenTypeName
        {
            get
            {
                return "CreditsScreen";
            }
        }

        protected override bool LoadAsResource
        {
            get
            {
                return true;
            }
        }

        public CreditsScreen() : base("UI/Prefab/Settings/ui_credits", false)
        {
        }

        /// <summary>
        /// Setup runs before base.OnScreenLoaded here, so GetElement is called before the base load
        /// step.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            this.SetupButtons();
            this.SetupUIText();
            this.WillPlayCloseButtonClick = true;
            base.OnScreenLoaded();
        }

        private void SetupUIText()
        {
            this.versionText = base.GetElement<Text>("version_number_text");
            // A missing version element is skipped rather than dereferenced.
            if (this.versionText != null)
            {
                this.versionText.text = "1.9.3.231979";
            }
        }

        private void SetupButtons()
        {
            // Either missing dependency stops URL setup early. Both buttons then stay visible but
            // do nothing when clicked.
            ClientSettings clientSettings = Service.Get<ClientSettings>();
            if (clientSettings == null)
            {
                Log.Error("No client settings, unable to setup URL buttons in CreditsScreen", new object[0]);
                return;
            }
            // This captured item is the one selected at load time. Its URL properties are read
            // only when a confirmation is accepted.
            LocalizationItem selectedLanguageItem = clientSettings.SelectedLanguageItem;
            if (selectedLanguageItem == null)
            {
                Log.Error("Unable to get localization item for selected language. Unable to setup the URL buttons in CreditsScreen", new object[0]);
                return;
            }
            Button websiteButton = base.GetElement<Button>("cytera_website_button");
            websiteButton.onClick.AddListener(delegate
            {
                // The first callback runs on confirm, and no callback is given for cancel.
                Service.Get<ScreenManager>().ShowConfirmation<ExitAppScreen>(delegate
                {
                    Application.OpenURL(selectedLanguageItem.VisitCyteraUrl);
                }, null);
            });
            Button supportButton = base.GetElement<Button>("player_button");
            supportButton.onClick.AddListener(delegate
            {
                // Same confirm-then-open flow as the website button, using the support URL
                // instead.
                Service.Get<ScreenManager>().ShowConfirmation<ExitAppScreen>(delegate
                {
                    Application.OpenURL(selectedLanguageItem.CustomerSupportUrl);
                }, null);
            });
        }
    }
}
