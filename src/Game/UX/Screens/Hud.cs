/*
 * Builds and runs the game's heads-up display. On load it finds named elements in the HUD prefab
 * and fills the currency labels, the XP bar and the quest badge from PlayerData. It then
 * subscribes to scalar updates so these elements follow later changes. Many elements are gated by
 * per-player flag scalars: each is shown only while its flag reads 0 and is revealed by an update
 * listener when the flag changes. Sale and world-event widgets are set up only when the matching
 * GamePlayer module has an active sale or event. Button handlers open other screens, often after a
 * hide animation, and Close removes the currency, XP and quest-badge subscriptions before the base
 * close.
 */
using Princess.Game.Config;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
	/// <summary>
	/// Screen on the HUD depth layer. Its element references are found once in OnScreenLoaded and
	/// then used by the update listeners and handlers below.
	/// </summary>
	public class HUD : ScreenBase
	{
		private const string HUD_PREFAB_PATH = "UI/Prefab/Hud/ui_hud";

		private const string BUTTON_HARD_CURRENCY_PLUS = "hard_currency_plus_button";

		private const string BUTTON_SOFT_CURRENCY_PLUS = "soft_currency_plus_button";

		private const string BACKGROUND_HARD_CURRENCY = "hard_bg";

		private const string BACKGROUND_SOFT_CURRENCY = "soft_bg";

		private const string LABEL_HARD_CURRENCY = "hard_currency_text";

		private const string LABEL_SOFT_CURRENCY = "soft_currency_text";

		private const string ICON_HARD_CURRENCY = "hard_currency_icon";

		private const string ICON_SOFT_CURRENCY = "soft_currency_icon";

		private const string XP_BAR = "xp_slider";

		private const string XP_TEXT = "xp_text";

		private const string XP_ICON = "xp_icon";

		private const string XP_LEVEL_TEXT = "level_xp_text";

		private const string XP_BUTTON = "level_button";

		private const string XP_CONTAINER = "top_middle_container";

		private const string SOFT_CONTAINER = "soft_container";

		private const string HARD_CONTAINER = "hard_container";

		private const string MARKET_CONTAINER = "bottom_left_container";

		private const string QUEST_CONTAINER = "bottom_right_container";

		private const string BUTTON_SOCIAL = "social_button";

		private const string BUTTON_INVENTORY = "inventory_button";

		private const string BUTTON_TRAVEL = "travel_button";

		private const string BUTTON_MARKET = "market_button";

		private const string BUTTON_QUEST = "quest_button";

		private const string QUEST_BADGE_TEXT = "quest_badge_text";

		private const string QUEST_BADGE_BG = "quest_badge_bg";

		private const string QUEST_BADGE_ANIMATION_CONTAINER = "quest_badge_container";

		private const string BUTTON_SETTINGS = "settings_button";

		private const string SALE_BANNER = "sale_banner";

		private const string SALE_TIMER_TEXT = "sale_banner_timer_text";

		private const string SALE_CHARACTER_ICON = "sale_banner_charcater_icon";

		private const string SALE_BUTTON = "sale_banner_button";

		private const string EVENT_BUTTON = "event_button";

		private const string TERTIARY_CURRENCY_CONTAINER = "tertiary";

		private const string TERTIARY_CURRENCY_ICON = "tertiary_currency_icon";

		private const string TERTIARY_CURRENCY_TEXT = "tertiary_currency_text";

		private const string TERTIARY_CURRENCY_BUTTON = "tertiary_currency_button";

		private const string DATE_OFFSET_DEBUG_TEXT = "date_offset_debug_text";

		private Slider xpBar;

		private Text xpLevel;

		private Image xpIcon;

		private Text labelHardCurrency;

		private Text labelSoftCurrency;

		private Text questBadgeText;

		private Image questBadgeBG;

		private Image iconHardCurrency;

		private Image iconSoftCurrency;

		private Image tertiaryCurrencyIcon;

		private Animator softCurrencyAnimator;

		private Animator hardCurrencyAnimator;

		private Animator xpAnimator;

		private Animator xpContainerAnimator;

		private Animator softCurrencyContainerAnimator;

		private Animator hardCurrencyContainerAnimator;

		private Animator marketContainerAnimator;

		private Animator questContainerAnimator;

		private Animator badgeAnimator;

		private Text tertiaryCurrencyText;

		/// <summary>
		/// Read from the active promotion in SetupSales and used by OnSaleButtonClicked to choose
		/// which IAP screen to open.
		/// </summary>
		private InAppPurchaseItem.IAPType promotionIapType;

		/// <summary>
		/// Ids returned by RegisterScalarUpdate for the hard, soft and xp subscriptions; Close
		/// passes them back to UnregisterScalarUpdate.
		/// </summary>
		private int hardCurrencyBindId;

		private int softCurrencyBindId;

		private int xpValueBindId;

		private int tertiaryCurrencyBindId;

		/// <summary>
		/// Number of quests that warrant the badge. SetupQuestBadge sets the starting count, and
		/// each QUEST_BADGE_UPDATE event moves it by one without letting it go below zero.
		/// </summary>
		private int questBadgeCount;

		/// <summary>
		/// Handler id from GameEvents.AddEventHandler, removed again in Close.
		/// </summary>
		private int questBadgeUpdateEventId;

		/// <summary>
		/// Fetched at the very end of OnScreenLoaded, so the handlers test it for null before
		/// playing sounds.
		/// </summary>
		private AudioManager audioManager;
        
		/// <summary>
		/// Set to true by PlayHideAnimation and to false by PlayShowAnimation and the constructor;
		/// ShowHud and HideHud leave it unchanged.
		/// </summary>
		public bool IsHiddenWithAnimation { get; protected set; }

		public Vector3 visualFocusPoint = Vector3.zero;

		protected override DepthLayer Layer => DepthLayer.HUD;

		public override string ScreenTypeName => "HUD";

		public override bool FilterEntityInputWhenOpen => false;

		/// <summary>
		/// The path passed here is the same string as HUD_PREFAB_PATH, so a change to one must be
		/// made in the other as well.
		/// </summary>
		public HUD()
			: base("UI/Prefab/Hud/ui_hud")
		{
			IsHiddenWithAnimation = false;
		}

		protected override void OnScreenLoaded()
		{
			// The XP bar is wired first and fetches PlayerData and LevelUpData from Service on its
			// own.
			SetupXPBar();
			PlayerData playerData = Service.Get<PlayerData>();
			GameData gameData = Service.Get<GameData>();
			GameObject hardContainer = UnityUtils.FindGameObject(root, "hard_container");
			hardCurrencyContainerAnimator = hardContainer.GetComponent<Animator>();
			// The plus button, background, label and icon are each gated by flag scalars;
			// SetupCurrencyButton describes the rules.
			SetupCurrencyButton("hard_currency_plus_button", OnHardCurrencyButton, "hard_bg", "hard_currency_text", "hard_currency_icon", hardCurrencyContainerAnimator, "hud_btn_hard_disabled");
			labelHardCurrency = GetElement<Text>("hard_currency_text");
			// The label is filled from the current scalar now, and the update delegate then writes
			// each new value string into it as is.
			labelHardCurrency.text = playerData.GetScalar("hard").ToString();
			hardCurrencyBindId = playerData.RegisterScalarUpdate("hard", delegate(string newValue, string oldValue, string updateUid, int bindId)
			{
				labelHardCurrency.text = newValue;
			});
			iconHardCurrency = GetElement<Image>("hard_currency_icon");
			PlayerScalarItem hardCurrencyItem = (PlayerScalarItem)gameData.GetItem("hard");
			// The icon load receives true only when hud_btn_hard_disabled reads 0, which is the
			// same test SetupCurrencyButton applies to the rest of the widget.
			int hardDisabledScalar = Service.Get<PlayerData>().GetScalar("hud_btn_hard_disabled");
			bool hardIconActive = hardDisabledScalar == 0;
			LoadIcon(iconHardCurrency, "UI/Textures/Icons/" + hardCurrencyItem.Icon, hardIconActive);
			// This animator sits on the icon and receives the collect trigger in
			// OnDooberFlyComplete, while the container animator plays show when the widget is
			// revealed.
			hardCurrencyAnimator = iconHardCurrency.GetComponent<Animator>();
			GameObject softContainer = UnityUtils.FindGameObject(root, "soft_container");
			softCurrencyContainerAnimator = softContainer.GetComponent<Animator>();
			SetupCurrencyButton("soft_currency_plus_button", OnSoftCurrencyButton, "soft_bg", "soft_currency_text", "soft_currency_icon", softCurrencyContainerAnimator, "hud_btn_soft_disabled");
			labelSoftCurrency = GetElement<Text>("soft_currency_text");
			labelSoftCurrency.text = playerData.GetScalar("soft").ToString();
			softCurrencyBindId = playerData.RegisterScalarUpdate("soft", delegate(string newValue, string oldValue, string updateUid, int bindId)
			{
				labelSoftCurrency.text = newValue;
			});
			iconSoftCurrency = GetElement<Image>("soft_currency_icon");
			PlayerScalarItem softCurrencyItem = (PlayerScalarItem)gameData.GetItem("soft");
			int softDisabledScalar = Service.Get<PlayerData>().GetScalar("hud_btn_soft_disabled");
			bool softIconActive = softDisabledScalar == 0;
			LoadIcon(iconSoftCurrency, "UI/Textures/Icons/" + softCurrencyItem.Icon, softIconActive);
			softCurrencyAnimator = iconSoftCurrency.GetComponent<Animator>();
			GameObject marketContainer = UnityUtils.FindGameObject(root, "bottom_left_container");
			marketContainerAnimator = marketContainer.GetComponent<Animator>();
			GameObject questContainer = UnityUtils.FindGameObject(root, "bottom_right_container");
			questContainerAnimator = questContainer.GetComponent<Animator>();
			// The settings, market and quest buttons stay hidden until their disabled flag reads
			// 0, and the market and quest buttons also play their container's show animation when
			// revealed. The level button has no flag, so its listener is added at once.
			SetupButton("settings_button", OnSettingsButton, "hud_btn_settings_disabled");
			SetupButton("market_button", OnMarketButton, "hud_btn_market_disabled", marketContainerAnimator);
			SetupButton("quest_button", OnQuestButton, "hud_btn_quest_disabled", questContainerAnimator);
			SetupButton("level_button", OnXPButton);
			SetupQuestBadge();
			SetupSales();
			SetupEvents();
			// Only in dev and QA builds, a debug label shows the server date when a date offset is
			// stored in PlayerPrefs; a missing or zero offset hides the label.
			if (GameConfig.IsDevEnvironment || GameConfig.IsQaEnvironment || GameConfig.IsQa2Environment)
			{
				Text dateOffsetText;
				if (TryGetElement("date_offset_debug_text", out dateOffsetText))
				{
					if (PlayerPrefs.GetInt("date_offset") == 0)
					{
						dateOffsetText.gameObject.SetActive(value: false);
					}
					else
					{
						dateOffsetText.gameObject.SetActive(value: true);
						dateOffsetText.text = $"USING CHEAT DATE: {DateUtils.GetServerDateTime(true).ToShortDateString()}";
					}
				}
			}
			// The base screen's load step runs only after every element above has been wired.
			base.OnScreenLoaded();
			audioManager = Service.Get<AudioManager>();
		}

		/// <summary>
		/// Shows the sale banner only when the SaleModule has both an active sale and an active
		/// promotion. If any check fails, it returns before touching any banner element.
		/// </summary>
		private void SetupSales()
		{
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer == null)
			{
				return;
			}
			SaleModule module = gamePlayer.GetModule<SaleModule>();
			if (module == null || module.ActiveSale == null || module.ActivePromotion == null)
			{
				return;
            }

            promotionIapType = module.ActivePromotion.PromotionIapType;

            GameObject saleBanner;
			if (TryGetElement("sale_banner", out saleBanner) && saleBanner != null)
			{
				saleBanner.SetActive(value: true);
			}
			Text saleTimerText;
			if (TryGetElement("sale_banner_timer_text", out saleTimerText) && saleTimerText != null)
			{
				string saleTimeRemainingFormattedText = module.ActiveSale.SaleTimeRemainingFormattedText;
				// An empty remaining-time string hides the timer label, so no blank timer is
				// shown.
				if (string.IsNullOrEmpty(saleTimeRemainingFormattedText))
				{
					saleTimerText.gameObject.SetActive(value: false);
				}
				else
				{
					saleTimerText.text = saleTimeRemainingFormattedText;
				}
			}
			Image saleCharacterIcon;
			if (TryGetElement("sale_banner_charcater_icon", out saleCharacterIcon) && saleCharacterIcon != null)
			{
				LoadIcon(saleCharacterIcon, "UI/Textures/character_icons/" + module.ActiveSale.SaleItem.CharacterIcon, true);
			}
			AddOnClickActionToButton("sale_banner_button", OnSaleButtonClicked, true);
		}

		/// <summary>
		/// Opens an IAP screen for the promotion type stored by SetupSales, passing "sales_hud" as
		/// the second argument.
		/// </summary>
		private void OnSaleButtonClicked()
		{
			IAPScreen iapScreen = new IAPScreen(promotionIapType, "sales_hud");
			iapScreen.Load();
		}

		/// <summary>
		/// Wires the event button and the tertiary currency widget only when a world event is
		/// active, available to the player and has a currency item. Each failed check returns
		/// before any element is changed.
		/// </summary>
		private void SetupEvents()
		{
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer == null)
			{
				return;
			}
			WorldEventModule module = gamePlayer.GetModule<WorldEventModule>();
			if (module == null || module.ActiveEvent == null)
			{
				return;
			}
			PlayerData playerData = Service.Get<PlayerData>();
			if (playerData == null)
			{
				return;
			}
			PlayerScalarItem eventCurrencyItem = module.ActiveEvent.EventItem.EventCurrencyItem;
			if (!module.ActiveEvent.IsAvailableToPlayer || eventCurrencyItem == null)
			{
				return;
			}
			AddOnClickActionToButton("event_button", OnEventButtonClick, true);
			GameObject tertiaryContainer;
			if (TryGetElement("tertiary", out tertiaryContainer) && tertiaryContainer != null)
			{
				tertiaryContainer.SetActive(value: true);
			}
			AddOnClickActionToButton("tertiary_currency_button", OnTertiaryCurrencyButtonClick, true);
			if (TryGetElement("tertiary_currency_text", out tertiaryCurrencyText) && tertiaryCurrencyText != null)
			{
				// The text is filled now and then kept up to date by UpdateTertiaryCurrency on
				// each change of the event currency scalar.
				tertiaryCurrencyText.text = playerData.GetScalar(eventCurrencyItem.Uid).ToString();
				playerData.RegisterScalarUpdate(eventCurrencyItem.Uid, UpdateTertiaryCurrency);
			}
			if (TryGetElement("tertiary_currency_icon", out tertiaryCurrencyIcon) && tertiaryCurrencyIcon != null)
			{
				LoadIcon(tertiaryCurrencyIcon, "UI/Textures/Icons/" + eventCurrencyItem.Icon, true);
			}
		}

		/// <summary>
		/// Writes the new value into the label; the null check covers the case where the tertiary
		/// text element was never found.
		/// </summary>
		private void UpdateTertiaryCurrency(string newValue, string oldValue, string updateUid, int bindId)
		{
			if (tertiaryCurrencyText != null)
			{
				tertiaryCurrencyText.text = newValue;
			}
		}

		/// <summary>
		/// Ignored during a transition. Otherwise it clears ShowAsAlertScreen on the
		/// WorldEventModule before calling ShowInfoScreen.
		/// </summary>
		private void OnEventButtonClick()
		{
			if (Transitioning)
			{
				return;
			}
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer != null)
			{
				WorldEventModule module = gamePlayer.GetModule<WorldEventModule>();
				if (module != null)
				{
					module.ShowAsAlertScreen = false;
					module.ShowInfoScreen();
				}
			}
		}

		/// <summary>
		/// Plays the button sound, then opens the screen that lists sources of the event currency.
		/// </summary>
		private void OnTertiaryCurrencyButtonClick()
		{
			Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
			EventCurrencySourcesScreen.Create();
		}

		/// <summary>
		/// Counts active quests that are not disabled and are Completed or Available. For example,
		/// one Completed, one Available and one disabled Available quest give 2. The background is
		/// hidden at 0; otherwise its active state is left as it is. Afterwards the method
		/// subscribes to QUEST_BADGE_UPDATE for later changes.
		/// </summary>
		private void SetupQuestBadge()
		{
			questBadgeText = GetElement<Text>("quest_badge_text");
			questBadgeBG = GetElement<Image>("quest_badge_bg");
			GameObject badgeContainer = GetElement("quest_badge_container");
			badgeAnimator = badgeContainer.GetComponent<Animator>();
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer != null)
			{
				QuestModule module = gamePlayer.GetModule<QuestModule>();
				if (module != null)
				{
					foreach (QuestItem.Instance questInstance in module.ActiveQuests.Values)
					{
						if (!questInstance.Item.IsDisabled && (questInstance.State == QuestItem.QuestState.Completed || questInstance.State == QuestItem.QuestState.Available))
						{
							questBadgeCount++;
						}
					}
				}
			}
			questBadgeText.text = questBadgeCount.ToString();
			if (questBadgeCount == 0)
			{
				questBadgeBG.gameObject.SetActive(value: false);
			}
			questBadgeUpdateEventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.QUEST_BADGE_UPDATE, OnQuestStateChange);
		}

		/// <summary>
		/// Expects args[0] to be a bool. True adds one and plays badgeNew. False subtracts one with
		/// a floor of 0, so a false at 0 leaves the count at 0. The background is shown for any
		/// count above 0 and hidden at 0.
		/// </summary>
		private void OnQuestStateChange(object[] args)
		{
			bool badgeWorthy = (bool)args[0];
			if (badgeWorthy)
			{
				questBadgeCount++;
				badgeAnimator.Play("badgeNew");
			}
			else
			{
				questBadgeCount--;
				questBadgeCount = Math.Max(0, questBadgeCount);
			}
			questBadgeText.text = questBadgeCount.ToString();
			if (questBadgeCount == 0)
			{
				questBadgeBG.gameObject.SetActive(value: false);
			}
			else
			{
				questBadgeBG.gameObject.SetActive(value: true);
			}
		}

		/// <summary>
		/// Shows the level text for two seconds. At MaxLevel it shows the max-level string;
		/// otherwise it shows the current XP over the cost, so 30 of 120 gives "30/120". A timed
		/// event hides it again, and any NullReferenceException inside is caught and logged as a
		/// warning instead of being thrown.
		/// </summary>
		private void OnXPButton()
		{
			try
			{
				if (!TryGetElement("level_xp_text", out Text xpLevelText) || xpLevelText == null)
				{
					return;
				}
				xpLevelText.gameObject.SetActive(value: true);
				LevelUpData levelUpData = Service.Get<LevelUpData>();
				if (levelUpData == null)
				{
					return;
				}
				levelUpData.CurrentLevelXp(out int level, out int currentLevelXpAmount, out int nextLevelXpCost);
				if (level == levelUpData.MaxLevel)
				{
					StringData stringData = Service.Get<StringData>();
					if (stringData == null)
					{
						return;
					}
					xpLevelText.text = stringData.GetString("str_ui_max_level");
				}
				else
				{
					xpLevelText.text = currentLevelXpAmount + "/" + nextLevelXpCost;
				}
				GameEvents gameEvents = Service.Get<GameEvents>();
				if (gameEvents != null)
				{
					gameEvents.StartTimedEvent(2f, delegate
					{
						xpLevelText.gameObject.SetActive(value: false);
					});
				}
			}
			catch (NullReferenceException ex)
			{
				Log.Warning("HUD.OnXPButton() : Caught null reference exception.\nException message: " + ex.Message + "\nException stack: " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Finds the slider and level text, fills them, and binds them to the xp scalar; the bind
		/// id is kept so Close can unregister it.
		/// </summary>
		private void SetupXPBar()
		{
			PlayerData playerData = Service.Get<PlayerData>();
			xpBar = GetElement<Slider>("xp_slider");
			xpLevel = GetElement<Text>("xp_text");
			UpdateXp();
			xpValueBindId = playerData.RegisterScalarUpdate("xp", delegate
			{
				UpdateXp();
			});
			xpIcon = GetElement<Image>("xp_icon");
			xpAnimator = xpIcon.GetComponent<Animator>();
			GameObject xpContainer = UnityUtils.FindGameObject(root, "top_middle_container");
			if (xpContainer != null)
			{
				xpContainerAnimator = xpContainer.GetComponent<Animator>();
			}
			// The icon, bar and level text are shown only while hud_btn_exp_disabled reads 0.
			string xpDisabledUid = "hud_btn_exp_disabled";
			int scalar = Service.Get<PlayerData>().GetScalar(xpDisabledUid);
			bool active = scalar == 0;
			xpIcon.gameObject.SetActive(active);
			xpIcon.enabled = active;
			xpBar.gameObject.SetActive(active);
			xpBar.enabled = active;
			xpLevel.gameObject.SetActive(active);
			xpLevel.enabled = active;
			if (active)
			{
				UpdateXp();
			}
			else
			{
				// Otherwise a listener waits for the flag's first update and then removes itself.
				// It shows all three parts whatever the new value is, then plays the container's
				// show animation and a pop-up sound.
				Service.Get<PlayerData>().RegisterScalarUpdate(xpDisabledUid, delegate(string newValue, string oldValue, string updateUid, int bindId)
				{
					Service.Get<PlayerData>().UnregisterScalarUpdate(bindId);
					UpdateXp();
					xpIcon.gameObject.SetActive(value: true);
					xpIcon.enabled = true;
					xpBar.gameObject.SetActive(value: true);
					xpBar.enabled = true;
					xpLevel.gameObject.SetActive(value: true);
					xpLevel.enabled = true;
					xpContainerAnimator.Play("show");
					AudioUtils.PlaySound("UI/PopUpEnter", string.Empty);
				});
			}
		}

		/// <summary>
		/// The plus button itself goes through SetupButton with the tutorial_complete scalar as its
		/// flag, so it is shown only while that scalar reads 0. The background, icon and label are
		/// gated separately by disabledUid, and they stay active when no uid is given.
		/// </summary>
		private void SetupCurrencyButton(string uipath, UnityEngine.Events.UnityAction call, string backgroundImage, string currencyLabel, string currencyIcon, Animator anim, string disabledUid = null)
		{
			SetupButton(uipath, call, "tutorial_complete");
			Image buttonBackground = GetElement<Image>(backgroundImage);
			Image currencyIconImage = GetElement<Image>(currencyIcon);
			Text currencyText = GetElement<Text>(currencyLabel);
			Animator animationController = anim;
			bool active = true;
			if (!string.IsNullOrEmpty(disabledUid))
			{
				int scalar = Service.Get<PlayerData>().GetScalar(disabledUid);
				active = scalar == 0;
			}
			buttonBackground.gameObject.SetActive(active);
			currencyIconImage.gameObject.SetActive(active);
			currencyIconImage.enabled = active;
			currencyText.gameObject.SetActive(active);
			if (!active)
			{
				// This listener stays registered. On every update the three parts are shown when
				// the new string is exactly "0" and hidden otherwise, and the animator plays show
				// in both cases.
				Service.Get<PlayerData>().RegisterScalarUpdate(disabledUid, delegate(string newValue, string oldValue, string updateUid, int bindId)
				{
					buttonBackground.gameObject.SetActive(newValue == "0");
					currencyIconImage.gameObject.SetActive(newValue == "0");
					currencyIconImage.enabled = (newValue == "0");
					currencyText.gameObject.SetActive(newValue == "0");
					animationController.Play("show");
				});
			}
		}

		/// <summary>
		/// Adds call to the button's click listeners. Without a flag uid this happens at once. With
		/// a flag, the button is active only while the flag reads 0, and a hidden button receives
		/// its listener only inside the update delegate.
		/// </summary>
		private Button SetupButton(string uipath, UnityEngine.Events.UnityAction call, string disabledUid = null, Animator animController = null)
		{
			PlayerData playerData = Service.Get<PlayerData>();
			Button button = GetElement<Button>(uipath);
			Animator animationController = animController;
			if (string.IsNullOrEmpty(disabledUid))
			{
				button.onClick.AddListener(call);
				return button;
			}
			int scalar = playerData.GetScalar(disabledUid);
			bool active = scalar == 0;
			button.gameObject.SetActive(active);
			if (active)
			{
				button.onClick.AddListener(call);
			}
			else
			{
				// Handles one update and then unregisters itself. It plays show and a sound, sets
				// the button active only if the new value is "0", and adds the listener. A change
				// from 1 to 0 reveals the button; a change to any other value leaves it hidden,
				// and later changes are no longer observed.
				playerData.RegisterScalarUpdate(disabledUid, delegate(string newValue, string oldValue, string updateUid, int bindId)
				{
					if (animationController != null)
					{
						animationController.Play("show");
					}
					AudioUtils.PlaySound("UI/PopUpEnter", string.Empty);
					playerData.UnregisterScalarUpdate(bindId);
					button.gameObject.SetActive(newValue == "0");
					button.onClick.AddListener(call);
				});
			}
			return button;
		}

		/// <summary>
		/// Plays a click sound and opens a hard-currency IAP screen, unless a transition is running
		/// or ScreenManager already holds an IAPScreen.
		/// </summary>
		public void OnHardCurrencyButton()
		{
			if (!Transitioning)
			{
                if (audioManager != null)
                    audioManager.PlaySound("UI/Button", string.Empty);

				IAPScreen screen = Service.Get<ScreenManager>().GetScreen<IAPScreen>();
				if (screen == null)
				{
					screen = new IAPScreen(InAppPurchaseItem.IAPType.Hard, "hard_currency_plus_button");
					screen.Load();
				}
			}
		}

		/// <summary>
		/// Works like OnHardCurrencyButton, but with the soft IAP type and the soft button's name
		/// as the second argument.
		/// </summary>
		public void OnSoftCurrencyButton()
		{
			if (!Transitioning)
			{
                if (audioManager != null)
                    audioManager.PlaySound("UI/Button", string.Empty);

                IAPScreen screen = Service.Get<ScreenManager>().GetScreen<IAPScreen>();
				if (screen == null)
				{
					screen = new IAPScreen(InAppPurchaseItem.IAPType.Soft, "soft_currency_plus_button");
					screen.Load();
				}
            }
		}

		/// <summary>
		/// Returns true when a HUD button should ignore the press. Presses pass once the tutorial
		/// is complete, or during a HudTutorialSegment after StartTutorialSegment has set
		/// updateTutorial; in every other case, including a missing player or module, they are
		/// blocked.
		/// </summary>
		private bool TutorialFilterHudButton()
		{
			if (PlayerData.IsTutorialComplete)
			{
				return false;
			}
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer != null)
			{
				TutorialModule module = gamePlayer.GetModule<TutorialModule>();
				if (module != null && module.ActiveSegment != null && module.ActiveSegment is HudTutorialSegment && updateTutorial)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The sound plays even when the tutorial filter blocks the action. When the press is
		/// allowed, the tutorial segment is marked complete and the HUD plays hide. Only when that
		/// animation ends is Transitioning cleared and the quest book shown.
		/// </summary>
		private void OnQuestButton()
		{
			if (!Transitioning)
			{
				audioManager?.PlaySound("UI/QuestBookOpen", string.Empty);

				if (!TutorialFilterHudButton())
				{
					tutorialSegmentCompleted = true;
					UpdateTutorial();
					PlayBaseAnimatorAnimation("hide");
					SetupAnimationCompleteCallBack("hide", delegate
					{
						Transitioning = false;
						ShowQuests();
					});
				}
			}
		}

		/// <summary>
		/// SettingsScreen is looked up through Service, and a new one is created and loaded only
		/// when none is registered.
		/// </summary>
		private void OnSettingsButton()
		{
			if (!Transitioning)
			{
				audioManager?.PlaySound("UI/Button", string.Empty);

				SettingsScreen settingsScreen = Service.Get<SettingsScreen>();
				if (settingsScreen == null)
				{
					settingsScreen = new SettingsScreen();
					settingsScreen.Load();
				}
			}
		}

		/// <summary>
		/// Works like OnQuestButton, but the sound plays only when the filter allows the press. The
		/// marketplace opens with null and an empty string once the hide animation completes.
		/// </summary>
		private void OnMarketButton()
		{
			if (!TutorialFilterHudButton())
			{
				audioManager?.PlaySound("UI/Button", "#11 Button Click - OnMarketButton");
				tutorialSegmentCompleted = true;
				UpdateTutorial();
				PlayBaseAnimatorAnimation("hide");
				SetupAnimationCompleteCallBack("hide", delegate
				{
					Transitioning = false;
					MarketplaceScreen.CreateOrShowMarketplaceScreen(null, string.Empty);
				});
			}
		}

		/// <summary>
		/// Does nothing when the player or its quest module is missing.
		/// </summary>
		private void ShowQuests()
		{
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer != null)
			{
				QuestModule module = gamePlayer.GetModule<QuestModule>();
				if (module != null)
				{
					module.ShowQuests();
				}
			}
		}

		/// <summary>
		/// ShowHud and HideHud jump straight to the visible or hidden state, while
		/// PlayShowAnimation and PlayHideAnimation animate the change and also update
		/// IsHiddenWithAnimation.
		/// </summary>
		public void ShowHud()
		{
			PlayBaseAnimatorAnimation("visibleState");
		}

		public void HideHud()
		{
			PlayBaseAnimatorAnimation("hiddenState");
		}

		public void PlayShowAnimation()
		{
			IsHiddenWithAnimation = false;
			PlayBaseAnimatorAnimation("show");
		}

		public void PlayHideAnimation()
		{
			IsHiddenWithAnimation = true;
			PlayBaseAnimatorAnimation("hide");
		}

		/// <summary>
		/// Returns the world position of the HUD icon that matches a currency uid: hard, soft, xp,
		/// or the active event's currency when its icon was loaded. Any other uid falls back to the
		/// XP icon's position.
		/// </summary>
		public Vector3 GetButtonPosition(string uid)
		{
			if (uid == "hard")
			{
				return iconHardCurrency.transform.position;
			}
			if (uid == "soft")
			{
				return iconSoftCurrency.transform.position;
			}
			if (uid == "xp")
			{
				return xpIcon.transform.position;
			}
			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			PlayerScalarItem eventCurrencyItem = null;
			WorldEventModule worldEventModule = null;
			if (gamePlayer != null)
			{
				worldEventModule = gamePlayer.GetModule<WorldEventModule>();
			}
			if (worldEventModule != null && worldEventModule.ActiveEvent != null)
			{
				eventCurrencyItem = worldEventModule.ActiveEvent.EventItem.EventCurrencyItem;
			}
			if (eventCurrencyItem != null && tertiaryCurrencyIcon != null && uid == eventCurrencyItem.Uid)
			{
				return tertiaryCurrencyIcon.transform.position;
			}
			return xpIcon.transform.position;
		}

		/// <summary>
		/// Plays the collect trigger and a pickup sound on the icon that matches the uid, with soft
		/// and xp sharing the star sound. Any other uid, including the event currency, is ignored.
		/// </summary>
		public void OnDooberFlyComplete(string uid)
		{
			if (uid == "soft")
			{
				softCurrencyAnimator.SetTrigger("collect");
				audioManager?.PlaySound("UI/Get/Star", string.Empty);
			}
			else if (uid == "hard")
			{
				hardCurrencyAnimator.SetTrigger("collect");
				audioManager?.PlaySound("UI/Get/Diamond", string.Empty);
			}
			else if (uid == "xp")
			{
				xpAnimator.SetTrigger("collect");
				audioManager?.PlaySound("UI/Get/Star", string.Empty);
            }
		}

		/// <summary>
		/// Unregisters the soft, hard and xp scalar bindings and the quest badge handler, then lets
		/// the base class close the screen.
		/// </summary>
		public override void Close(object modalResult)
		{
			PlayerData playerData = Service.Get<PlayerData>();
			playerData.UnregisterScalarUpdate(softCurrencyBindId);
			playerData.UnregisterScalarUpdate(hardCurrencyBindId);
			playerData.UnregisterScalarUpdate(xpValueBindId);
			GameEvents gameEvents = Service.Get<GameEvents>();
			gameEvents.RemoveEventHandler(GameEventType.QUEST_BADGE_UPDATE, questBadgeUpdateEventId);
			base.Close(modalResult);
		}

		/// <summary>
		/// The slider value is the fraction of the current level's XP already earned, so 30 of 120
		/// gives 0.25; the label shows the level number.
		/// </summary>
		private void UpdateXp()
		{
			Service.Get<LevelUpData>().CurrentLevelXp(out int level, out int currentLevelXpAmount, out int nextLevelXpCost);
			xpBar.value = (float)currentLevelXpAmount / (float)nextLevelXpCost;
			xpLevel.text = level.ToString();
		}

		/// <summary>
		/// Setting updateTutorial lets TutorialFilterHudButton pass presses during a
		/// HudTutorialSegment; the arrow then points at the named button.
		/// </summary>
		public void StartTutorialSegment(string button)
		{
			updateTutorial = true;
			ShowTutorialArrow(button);
		}
	}
}
