/*
 * Modal error dialog on the ERROR layer with title, message, a player/error-code line and a debug
 * line. The debug line is filled in dev environments, or after a five-second hold in any build. If
 * the current UTC time is at or past Constants.Application.finalDateTimeUtc, the constructor
 * stores nothing and loading only shows the sunset message. With a retry action, close buttons are
 * hidden. The caller is then expected to answer each retry with RetryFailed or RetrySucceeded, and
 * after the final failure a restart button appears instead. Closing reloads the whole game when
 * reloadOnClose is set; otherwise the screen closes normally.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Princess.Game.BILogging;
using Princess.Game.Config;
using Princess.Game.Data;
using Princess.Game.Events;
using static Princess.Game.Server.Utils.ANDIHelper;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.UX.Screens
{
	public class ErrorScreen : ScreenBase
	{
		private Button buttonClose;
		private Button buttonClose2;
		private Button buttonClose3;
		private Button buttonRetry;
		private Button buttonRestart;
		private GameObject retryBlock;

		private const string RETRY_BUTTON = "retry_button";
		private const string RESTART_BUTTON = "restart_button";
		private const string PREFAB_PATH = "UI/Prefab/ErrorWindow/ui_error_window";
		private const string LABEL_TITLE = "title_text";
		private const string LABEL_MSG = "message_text";
		private const string LABEL_DEBUG = "tech_text";
		private const string PLAYER_TEXT = "player_text";
		private const string UPDATE_BUTTON = "update_button";
		private const string HELP_BUTTON = "help_button";
		private const string ERROR_SCREEN = "error_screen";
		private const string CUSTOMER_SUPPORT_URL = "CUSTOMER_SUPPORT_URL";
		private const string RETRY_BLOCK = "retry_block";
		private const string SUNSET_OBJECT = "sunsetEnd";
		private const string SUNSET_STRING_UID = "su_closing_desc_text";

		private const float HOLD_TIME_TO_SHOW_DEBUG = 5f;
		
		private string title;
		private string msg;
		private string debug;
		private uint errorCode;
		private bool reloadOnClose;
		/// <summary>
		/// Holds reloadOnClose while the help confirmation is open, so that cancelling can restore
		/// it.
		/// </summary>
		private bool reloadOnCloseBeforeHelp;
		private float holdStartTime;
		private Action retryAction;
		private bool hideOnRetry;
		private string biRetryType;
		/// <summary>
		/// Ensures the critical log for exhausted retries is written at most once per screen.
		/// </summary>
		private bool hasReportedRetryFailure;

		/// <summary>
		/// Counts non-sunset loads of this screen across all instances.
		/// </summary>
		public static int errorScreensShown { get; private set; }
		/// <summary>
		/// Counts retry presses, including any made with no retry action.
		/// </summary>
		public static int retriesAttempted { get; private set; }

		private bool pastSunset = false;

		public bool IsRetryBlockShowing
		{
			get { return retryBlock == null ? false : retryBlock.activeInHierarchy; }
		}

		public bool IsRetryButtonInteractable
		{
			get { return buttonRetry == null ? false : buttonRetry.gameObject.activeInHierarchy && buttonRetry.IsInteractable(); }
		}

		protected override DepthLayer Layer
		{
			get { return DepthLayer.ERROR; }
		}
		
		public override string ScreenTypeName { get { return "ErrorScreen"; } }
		
		protected override bool LoadAsResource { get { return true;} }
		
		public ErrorScreen(
						string popupTitleUid,
						string popupMsgUid,
						bool reloadGameOnClose,
						uint errorCode,
						string debugText = "",
						Action retryAction = null,
						bool hideOnRetry = false,
						string biRetryType = "") : base(PREFAB_PATH, true)
		{
			// In the sunset case title, message, retry action and reloadOnClose keep their
			// defaults, so closing does not reload.
			DateTime now = DateTime.UtcNow;
			if(now >= Constants.Application.finalDateTimeUtc)
			{
				pastSunset = true;
			}
			else
			{
				this.title = Service.Get<StringData>().GetString(popupTitleUid);
				this.msg = Service.Get<StringData>().GetString(popupMsgUid);
				this.debug = debugText;
				this.errorCode = errorCode;
				this.reloadOnClose = reloadGameOnClose;
				
				this.retryAction = retryAction;
				this.hideOnRetry = hideOnRetry;
				this.biRetryType = biRetryType;
		
				Log.Warning("ErrorScreen: " + title + " - " + msg + " - " + debugText);
				ActivityIndicator.HideIndicator();
			}
		}

		private void InitSunset()
		{
			GameObject sunsetObject = null;
			if(TryGetElement(SUNSET_OBJECT, out sunsetObject))
			{
				sunsetObject.SetActive(false);
			}
			Text message = null;
			if(TryGetElement(LABEL_MSG, out message))
			{
				StringData sd = Service.Get<StringData>();
				if(sd != null)
				{
					message.text = sd.GetString(SUNSET_STRING_UID);
				}
			}
		}
		protected override void OnScreenLoaded()
		{
			base.OnScreenLoaded();
			
			if(pastSunset)
			{
				InitSunset();
				return;
			}

			// Counted only past the sunset check, so sunset screens are not included.
			++errorScreensShown;

			var titleLabel = GetElement<Text>(LABEL_TITLE);
			var msgLabel = GetElement<Text>(LABEL_MSG);
			var playerText = GetElement<Text>(PLAYER_TEXT);

			SetText(titleLabel, title);
			SetText(msgLabel, msg);

			Button buttonHelp;
			if (TryGetElement(HELP_BUTTON, out buttonHelp))
			{
			// Hides this dialog and clears reloadOnClose while the exit confirmation is open;
			// cancelling makes it visible again and restores reloadOnClose.
			buttonHelp.onClick.AddListener(() => {
				var audio = Service.Get<AudioManager>();
				if (audio != null)
				{
					audio.PlaySound("UI/Button");
				}
				
				var screenManager = Service.Get<ScreenManager>();
				screenManager.ShowConfirmation<ExitAppScreen>(OpenCustomerSupportCallback, ExitAppScreenWasCancelledCallback);
				
				reloadOnCloseBeforeHelp = reloadOnClose;
				reloadOnClose = false;
				Visible = false;
			});
			}

			Text buttonDebug;
			if (TryGetElement(LABEL_DEBUG, out buttonDebug))
			{
				var gameConfig = Service.Get<GameConfig>();
				if (gameConfig == null || !GameConfig.IsDevEnvironment)
				{
					SetText(buttonDebug, string.Empty);
				}
				else
				{
					SetText(buttonDebug, debug);
				}
			}


			// With player app data the line reads "PlayerId:errorCode", otherwise only the code;
			// for example, with no app data and error code 42 it reads "42".
			string playerString = string.Empty;
			ANDIAppData andiAppData = new ANDIAppData();
			bool PlayerDataSet = Server.Utils.ANDIHelper.GetAppData(andiAppData);
			if (!PlayerDataSet)
			{
				playerString = string.Empty;
			}
			else
			{
				playerString = andiAppData.PlayerId;
				playerString += ":";
			}

			playerString += errorCode;
			SetText(playerText, playerString);
			
			var gameEvents = Service.Get<GameEvents>();
			if(gameEvents != null)
			{
				// Drives the press-and-hold check in OnUpdate each frame.
				gameEvents.FrameUpdate += OnUpdate;
			}

			if (retryAction != null)
			{
				SetupRetryButton();
			}

			SetupCloseButton();
		}

		/// <summary>
		/// Static so it can be handed to the confirmation screen as a callback. It logs the help
		/// action, then opens the selected language's support URL, falling back to a fixed URL when
		/// settings or the language item are missing.
		/// </summary>
		public static void OpenCustomerSupportCallback()
		{
			Service.Get<BI>().SendHelpButtonAction("Error Screen");
			
			ClientSettings cs = Service.Get<ClientSettings>();
			if(cs != null)
			{
				var currentLangItem = cs.SelectedLanguageItem;
				if(currentLangItem != null)
				{
					Application.OpenURL(currentLangItem.CustomerSupportUrl);
					return;
				}
			}
			//backfill just in case
			Application.OpenURL("http://help.example/Games/Enchanted-Tales");
		}
		
		private void ExitAppScreenWasCancelledCallback()
		{
			reloadOnClose = reloadOnCloseBeforeHelp;
			this.Visible = true;
		}

		private void SetupCloseButton()
		{
			if (TryGetElement("close_button", out buttonClose))
			{
				buttonClose.onClick.AddListener(() => { this.Close(null); });
				// Close buttons appear only when there is no retry action; in retry mode the
				// screen ends through RetrySucceeded or the restart button.
				buttonClose.gameObject.SetActive(retryAction == null);
			}
			if (TryGetElement("close_button2", out buttonClose2))
			{
				buttonClose2.onClick.AddListener(() => { this.Close(null); });
				buttonClose2.gameObject.SetActive(retryAction == null);
			}
			if (TryGetElement("close_button3", out buttonClose3))
			{
				buttonClose3.onClick.AddListener(() => { this.Close(null); });
				buttonClose3.gameObject.SetActive(retryAction == null);
			}
		}

		/// <summary>
		/// Records the time on the press frame and checks only on later held frames. For example, a
		/// press at 10.0 s shows the debug text once a held frame sees 15.0 s or later. Releasing
		/// and pressing again restarts the timer.
		/// </summary>
		void OnUpdate(float deltaTime)
		{
			var ges = Service.Get<GameEvents>();
			if (ges == null)
			{
				return;
			}

			if (Input.GetMouseButtonDown(0))
			{
				holdStartTime = ges.RealTimeSinceStartup;
			}

			else if(Input.GetMouseButton(0))
			{
				Text txtDebug;
				if (TryGetElement(LABEL_DEBUG, out txtDebug))
				{
					var elapsed = ges.RealTimeSinceStartup - holdStartTime;
					if (elapsed >= HOLD_TIME_TO_SHOW_DEBUG)
					{
						SetText(txtDebug, debug);
					}
				}
			}
		}

		private void SetupRetryButton()
		{
			if (TryGetElement(RETRY_BUTTON, out buttonRetry))
			{
				buttonRetry.onClick.AddListener(OnRetryButton);
				buttonRetry.gameObject.SetActive(true);
			}
			if (TryGetElement(RETRY_BLOCK, out retryBlock))
			{
				retryBlock.SetActive(false);
			}

			var gameEvents = Service.Get<GameEvents>();
			if (gameEvents == null)
			{
				return;
			}
		}

		/// <summary>
		/// Disables retry until RetryFailed re-enables it, and either hides the whole screen or
		/// shows the retry block while the action runs.
		/// </summary>
		private void OnRetryButton()
		{
			retriesAttempted++;

			if (retryAction == null)
			{
				return;
			}
			
			buttonRetry.interactable = false;
			if (hideOnRetry)
			{
				Visible = false;
			}
			else
			{
				retryBlock.SetActive(true);
			}
			
			// Log analytic for attempt to retry the connection
			var bi = Service.Get<BI>();
			bi.SendRetryConnectionAction(biRetryType, "attempt");
			
			// Invoked last, so the UI is already in its waiting state if the action reports back
			// synchronously.
			retryAction();
		}

		/// <summary>
		/// Returns early, logging an error, if the screen is not loaded or either retry element is
		/// missing. Otherwise it undoes the waiting state from OnRetryButton. It then either
		/// re-enables retry or, when all attempts are used, swaps retry for restart.
		/// </summary>
		public void RetryFailed(bool hasUsedAllRetryAttempts)
		{
			if (!IsLoaded)
			{
				Log.Error("RetryFailed called but error screen has not finished loading.");
				return;
			}
			if (retryBlock == null)
			{
				Log.Error("Retry block not found.");
				return;
			}
			if (buttonRetry == null)
			{
				Log.Error("Button retry not found.");
				return;
			}

			if (hideOnRetry)
			{
				Visible = true;
			}
			else
			{
				retryBlock.SetActive(false);
			}

			if (hasUsedAllRetryAttempts)
			{
				buttonRetry.gameObject.SetActive(false);
				if (TryGetElement(RESTART_BUTTON, out buttonRestart))
				{
					buttonRestart.onClick.AddListener(OnRestartButtonClicked);
					buttonRestart.gameObject.SetActive(true);
				}

				if (!hasReportedRetryFailure)
				{
					Log.Critical("Error persists after max Error Screen retry attempts: {0}", debug);
					hasReportedRetryFailure = true;
				}
				
				return;
			}

			buttonRetry.interactable = true;
		}

		private void OnRestartButtonClicked()
		{
			BI bi = Service.Get<BI>();
			if(bi != null)
			{
				bi.SendRestartGameAction(biRetryType);
			}

			// Forces Close to reload the game rather than just dismiss the dialog.
			reloadOnClose = true;
			Close(null);
		}

		public void RetrySucceeded()
		{
			// Clears any reload request so the dialog simply closes after a successful retry.
			reloadOnClose = false;
			Close(null);
		}

		private void SetText(Text label, string str)
		{
			if (label != null)
			{
				label.text = str;
			}
		}

		public override void Close(object modalResult)
		{
			if (reloadOnClose)
			{
				//the game client and server have becomeout of sync,
				//so we need to fully reload the game. A fresh game start
				//solves this problem.
				Utilities.ReloadGame();
			}
			else
			{
				base.Close(modalResult);
			}
		}

	}
}
