/*
 * Shows the start screen on the loading layer, loaded as a resource and without rendering the
 * world. On load it swaps the logo to match the client language and wires the start, credits and
 * referral store buttons. It also sends a referral store impression each time it loads. Start
 * closes the screen, credits opens a CreditsScreen on top, and the store button shows the referral
 * store plugin if one is registered.
 */
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Plugin;
using Princess.Plugin.ReferralStore;
using Princess.Utils;

using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
	public class TitleScreen : ScreenBase
	{
		private const string PREFAB_PATH = "UI/Prefab/loadingscreen/ui_app_start_screen";

		private const string START_BUTTON 			= "start_button";
		private const string CREDITS_BUTTON 		= "info_button";
		private const string REFERRAL_STORE_BUTTON	= "more_cytera_button";

		public TitleScreen()
			: base(PREFAB_PATH, false)
		{

		}

		protected override DepthLayer Layer
		{
			get { return DepthLayer.LOADING; }
		}

		public override string ScreenTypeName
		{
			get { return "TitleScreen"; }
		}

		protected override bool RenderWorld { get { return false; } }

		protected override bool LoadAsResource
		{
			get { return true; }
		}

		protected override void OnScreenLoaded()
		{
			const string ENGLISH_LANGUAGE_CODE = "en_us";

			base.OnScreenLoaded();

			//Set up Language Specific Logo
			ClientSettings clientSettings = Service.Get<ClientSettings>();
			if (clientSettings != null)
			{
				// A null language is treated as English.
				var language = clientSettings.GetLanguage() == null ? ENGLISH_LANGUAGE_CODE : clientSettings.GetLanguage();

				Image originalTitle;
				Image newTitle;

				// Logo images are looked up by language code as element names. They are swapped
				// only for a non-English language when both the English logo and that language's
				// logo exist; otherwise the English logo stays visible.
				if (language != ENGLISH_LANGUAGE_CODE && 
					TryGetElement(ENGLISH_LANGUAGE_CODE, out originalTitle) &&
					TryGetElement(language, out newTitle))
				{
					originalTitle.gameObject.SetActive(false);
					newTitle.gameObject.SetActive(true);
				}
			}

			//Set up Event Handlers
			Button start = GetElement<Button>(START_BUTTON);
			start.onClick.AddListener(OnClickStart);

			Button creditsButton = GetElement<Button>(CREDITS_BUTTON);
			creditsButton.onClick.AddListener(OnCreditsButtonClick);

			Button referralStoreButton = GetElement<Button>(REFERRAL_STORE_BUTTON);
			referralStoreButton.onClick.AddListener(OnReferralStoreButtonClick);

			Service.Get<BI>().SendReferralStoreImpression();
		}

		private void OnClickStart()
		{
			Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
			Close(null);
		}

		private void OnCreditsButtonClick()
		{
			Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
			CreditsScreen creditScreen = new CreditsScreen();
			// The title screen stays open beneath the credits.
			creditScreen.Load();
		}

		private void OnReferralStoreButtonClick()
		{
			PluginManager pluginManager = Service.Get<PluginManager>();
			ReferralStorePlugin referralStorePlugin = pluginManager.GetPlugin<ReferralStorePlugin>();

			// If the plugin is not registered, the button does nothing.
			if (referralStorePlugin != null)
			{
				referralStorePlugin.Show();
			}
		}
	}

}
