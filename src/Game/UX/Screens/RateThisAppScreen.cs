using Princess.Utils.Diagnostics;
using Princess.Utils;
using UnityEngine;
using UnityEngine.UI;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX;


namespace Princess.Game.UX.Screens
{
	/// <summary>
	/// Implements the rate this app popup screen.
	/// </summary>
	public class RateThisAppScreen : ClosableScreen
	{
		private const string PREFAB_PATH = "UI/Prefab/RateApp/ui_rate_app";
		private const string BUTTONSOUND = "UI/Button";
		private const string LOVE_THE_APP_BUTTON = "like_us_yes_button";
		private const string DO_NOT_LIKE_APP_BUTTON = "like_us_no_button";
		private const string RATE_APP_BUTTON = "rate_us_yes_button";
		private const string CUSTOMER_SUPPORT_BUTTON = "improve_yes_button";
		private const string RATE_APP_VIEW = "rate_us_container";
		private const string SEND_FEEDBACK_VIEW = "improve_container";

		//Days after install to show this screen.
		private int daysAfterInstall = 0;
		//Rate app view.
		private GameObject rateAppView = null;

		//Bool to indicate how the player closed the screen. 
		private bool playerClosedScreen = true;

		#region General

		/// <summary>
		/// Constructor.
		/// </summary>
		public RateThisAppScreen()
			: base(PREFAB_PATH, true)
		{
		}

		/// <summary>
		/// Layer this screen is on.
		/// </summary>
		protected override DepthLayer Layer
		{
			get
			{
				return DepthLayer.WINDOW;
			}
		}

		/// <summary>
		/// Indicates whether or not this screen is an alert screen
		/// </summary>
		public override bool IsAlertScreen
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Screen name.
		/// </summary>
		public override string ScreenTypeName
		{
			get
			{
				return "RateThisAppScreen";
			}
		}

		/// <summary>
		/// Get the queue order.
		/// </summary>
		public override Game.UX.ScreenQueueOrder ScreenQueueOrder
		{
			get
			{
				return Game.UX.ScreenQueueOrder.RATE_APP_SCREEN;
			}
		}

		/// <summary>
		/// Called after the screen has loaded. 
		/// </summary>
		protected override void OnScreenLoaded()
		{
			base.OnScreenLoaded();

			GameData gameData = Service.Get<GameData>();
			if(gameData != null)
			{
				ConstantItem constantItem = null;
				// If the constant is missing, daysAfterInstall stays 0 and every event label ends
				// in "_0".
				if(gameData.TryGetItem("RATE_THIS_APP_DAYS_AFTER_INSTALL", out constantItem))
				{
					daysAfterInstall = constantItem.IntValue;
				}
			}

			BILogging.BI biManager = Service.Get<BILogging.BI>(); 
			if(biManager != null)
			{
				biManager.SendPageViewAction("enjoying_game", string.Empty);
			}

			SetupButtons();

			AudioUtils.PlaySound("UI/PopUpEnter", string.Empty);
		}

		/// <summary>
		/// Close the screen.
		/// </summary>
		/// <param name="modalResult">Modal result.</param>
		public override void Close(object modalResult)
		{
			// Only the rate and support buttons clear this flag, so every other way of closing,
			// including the fallback closes when a view is missing, is logged as a "no"
			// navigation.
			if(playerClosedScreen)
			{
				string screenName = "help_us_improve";

				// The rate view counts only once the love button has activated it; a close before
				// any choice, or after the dislike choice, is logged as "help_us_improve".
				if(rateAppView != null && rateAppView.activeSelf)
				{
					screenName = "rate_me";
				}

				BILogging.BI biManager = Service.Get<BILogging.BI>(); 
				if(biManager != null)
				{
					// The event label joins the view name and the configured day count, for
					// example "rate_me_7" when the constant is 7, or "help_us_improve_0" when the
					// constant is absent.
					biManager.SendNavigationAction("no", string.Format("{0}_{1}", screenName, daysAfterInstall.ToString()), string.Empty);
				}
			}

			base.Close(modalResult);
		}

		#endregion

		#region Buttons

		/// <summary>
		/// Setup the button visuals and functionality.
		/// </summary>
		private void SetupButtons()
		{
			//Setup the love the app button.
			Button screenButton = null;
			if(TryGetElement<Button>(LOVE_THE_APP_BUTTON, out screenButton))
			{
				screenButton.onClick.AddListener(OnLoveTheAppButton);
			}

			//Setup the do not like the app button.
			if(TryGetElement<Button>(DO_NOT_LIKE_APP_BUTTON, out screenButton))
			{
				screenButton.onClick.AddListener(OnDoNotLikeAppButton);
			}

			//Setup the rate the app button.
			if(TryGetElement(RATE_APP_BUTTON, out screenButton))
			{
				screenButton.onClick.AddListener(OnRateAppButton);
			}

			//Setup the support the app button.
			if(TryGetElement(CUSTOMER_SUPPORT_BUTTON, out screenButton))
			{
				screenButton.onClick.AddListener(OnCustomerSupportButton);
			}
		}

		/// <summary>
		/// Handler for the love the app button.
		/// </summary>
		private void OnLoveTheAppButton()
		{
			AudioUtils.PlaySound(BUTTONSOUND, string.Empty);

			BILogging.BI biManager = Service.Get<BILogging.BI>(); 
			if(biManager != null)
			{
				biManager.SendNavigationAction("yes", string.Format("{0}_{1}", "enjoying_game", daysAfterInstall.ToString()), "rate_me");
			}

			// The found view is kept in rateAppView so that Close can tell which view the player
			// was on when dismissing.
			if(TryGetElement(RATE_APP_VIEW, out rateAppView) && rateAppView != null)
			{
				rateAppView.SetActive(true);

				if(biManager != null)
				{
					biManager.SendPageViewAction("rate_me", string.Empty);
				}
			}
			else
			{
				Log.Warning("Could not find the rate app view for RateThisAPpScreen");
				// Without the follow-up view the player would be left with no next step, so the
				// screen closes, and that close is logged as a "no".
				Close(null);
			}
		}

		/// <summary>
		/// Handler for the do not like the app button.
		/// </summary>
		private void OnDoNotLikeAppButton()
		{
			AudioUtils.PlaySound(BUTTONSOUND, string.Empty);

			BILogging.BI biManager = Service.Get<BILogging.BI>(); 
			if(biManager != null)
			{
				biManager.SendNavigationAction("no", string.Format("{0}_{1}", "enjoying_game", daysAfterInstall.ToString()), "help_us_improve");
			}

			GameObject pageView = null;
			if(TryGetElement(SEND_FEEDBACK_VIEW, out pageView) && pageView != null)
			{
				pageView.SetActive(true);

				if(biManager != null)
				{
					biManager.SendPageViewAction("help_us_improve", string.Empty);
				}
			}
			else
			{
				Log.Warning("Could not find the send feedback view for RateThisAPpScreen");
				Close(null);
			}
		}

		/// <summary>
		/// Handler for the rate app feedback button.
		/// </summary>
		private void OnRateAppButton()
		{
			AudioUtils.PlaySound(BUTTONSOUND, string.Empty);

			//Indicate that the player clicked the rate the app button.
			playerClosedScreen = false;

			//Default URL.
			string url = string.Empty;
			string marketplaceString = string.Empty;

			url = "https://play.google.com/store/apps/details?id=com.example.app";
			marketplaceString = "GOOGLE_PLAY_STORE_URL";


			//Try and get the url from external settings if possible.
			GameData gameData = Service.Get<GameData>();
			ConstantItem constantItem = null;
			// A store URL from game data overrides the hardcoded default; the default is used when
			// game data or the constant is absent.
			if(gameData != null && !string.IsNullOrEmpty(marketplaceString) && gameData.TryGetItem(marketplaceString, out constantItem))
			{
				url = constantItem.Value;
			}
			
			BILogging.BI biManager = Service.Get<BILogging.BI>();
			if(biManager != null)
			{
				biManager.SendNavigationAction("yes", string.Format("{0}_{1}", "rate_me", daysAfterInstall.ToString()), string.Empty);
			}

			//Open the URL.
			Application.OpenURL(url);
			// Close runs after OpenURL, with playerClosedScreen already false, so only the "yes"
			// event is sent.
			Close(null);
		}

		/// <summary>
		/// Handler for the customer support button.
		/// </summary>
		private void OnCustomerSupportButton()
		{
			AudioUtils.PlaySound(BUTTONSOUND, string.Empty);

			//Indicate that the player clicked the customer support button.
			playerClosedScreen = false;
			
			ClientSettings settings = Service.Get<ClientSettings>();
			if(settings == null)
			{
				Log.Error("No client settings, unable to setup the customer support button in RateThisAppScreen.");
				//Close the screen.
				Close(null);
				return;
			}
			
			LocalizationItem file = settings.SelectedLanguageItem;
			if(file == null)
			{
				Log.Error("Unable to get localization item for selected language. Unable to setup the customer support button in RateThisAppScreen.");
				//Close the screen.
				Close(null);
				return;
			}

			BILogging.BI biManager = Service.Get<BILogging.BI>(); 
			if(biManager != null)
			{
				biManager.SendNavigationAction("yes", string.Format("{0}_{1}", "help_us_improve", daysAfterInstall.ToString()), string.Empty);
			}

			//Open support page.
			Application.OpenURL(file.CustomerSupportUrl);
			
			Close(null);
		}
		#endregion
	}
}
