/*
 * Shows a prompt when an action costs more of a currency than the player holds, and offers a way
 * to get more. The constructor only stores the cost list and the attempted action. OnScreenLoaded
 * reads the first cost entry, parses it into an amount and a currency name, and picks hard, soft
 * or the active event currency. InitScreenForCurrency then wires the yes button to the matching
 * handler, shows the shortfall and loads the icon. The yes handlers open an IAPScreen or the event
 * currency sources screen and then close this one; the no button closes with false.
 */
using System;
using System.Collections.Generic;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// Shows when player has not enough gold.
    /// </summary>
    public class NotEnoughScreen : ClosableScreen
    {   
        private const string PREFAB_PATH = "UI/Prefab/inAppPurchase/ui_not_enough";

        private const string NO_BUTTON = "no_button";
        private const string YES_BUTTON = "yes_button";
        private const string TITLE_TEXT = "title_text";
        private const string BODY1_TEXT = "body_text_1";
        private const string RESOURCE_ICON = "resource_icon";

        private const int BUY_CURRENCY_AMOUNT = 100;

        /// <summary>
        /// Entries use the reward string format read by GameData.ParseReward; only the first entry
        /// is ever used.
        /// </summary>
        private IEnumerable<string> cost;
        private UnityEngine.UI.Text titleText;
        private UnityEngine.UI.Text body1Text;
        private UnityEngine.UI.Image resourceIcon;
        private UnityEngine.UI.Button yesButton;
        /// <summary>
        /// Not read here; it is passed to the IAPScreen constructor when the player chooses to buy
        /// hard or soft currency.
        /// </summary>
        private string actionAttempted;
        /// <summary>
        /// Set on each load from WorldEventModule and may be null; the checks below then accept
        /// only hard and soft currency.
        /// </summary>
        private PlayerScalarItem activeEventCurrency;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotEnoughScreen"/> class.
        /// </summary>
        public NotEnoughScreen(IEnumerable<string> cost, string actionAttempted, bool closeOthers = true)
            : base(PREFAB_PATH, closeOthers)
        {
            this.cost = cost;
            this.actionAttempted = actionAttempted;
        }

        public override string ScreenTypeName
        {
            get { return "NotEnoughScreen"; }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            get { return ScreenQueueOrder.NOT_ENOUGH_SCREEN; }
        }

        protected override DepthLayer Layer
        {
            get { return DepthLayer.WINDOW; }
        }

        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            // Must run before InitScreenForCurrency, which writes into the button, text and image
            // fields fetched here.
            LoadUIElements();

            // Read before the dispatch because both this method and InitScreenForCurrency compare
            // the parsed currency name against its Uid.
            activeEventCurrency = WorldEventModule.GlobalActiveEventCurrency;

            string currencyCost = string.Empty;
            // Takes only the first entry of the sequence and ignores any further costs; an empty
            // sequence leaves currencyCost empty.
            foreach (var currency in cost)
            {
                currencyCost = currency;
                break;
            }
            
            // can get here without any errors, which is bad.
            if (string.IsNullOrEmpty(currencyCost))
            {
                Log.Error("NotEnoughScreen has empty cost array");
                Close(null);
                return;
            }

            int amount;
            string currency1Name;
            string title = string.Empty;
            GameData.ScalarOperation type;
            // ParseReward splits the entry into the needed amount and the currency uid; the
            // operation is not used here.
            GameData.ParseReward(currencyCost, out amount, out currency1Name, out type);

            if (currency1Name == "hard")
            {
                InitScreenForCurrency("hard", amount, "not_enough_hard_currency_title", "ui_not_enough_hard_currency", "hard_currency");
            }
            else if (currency1Name == "soft")
            {
                InitScreenForCurrency("soft", amount, "not_enough_soft_currency_title", "ui_not_enough_soft_currency", "soft_currency");
            }
            else if (activeEventCurrency != null && currency1Name == activeEventCurrency.Uid)
            {
                InitScreenForCurrency(activeEventCurrency.Uid, amount,
                    "not_enough_event_currency_title", "ui_not_enough_event_currency", activeEventCurrency.Icon);
            }
            else
            {
                // An unknown currency closes the screen with false, the same result the no button
                // gives, whereas an empty cost closes with null.
                Log.Error("NotEnoughScreen trying to buy invalid currency: {0}", currency1Name);
                Close(false);
            }
        }

        /// <summary>
        /// Sets up the prompt for one currency. title and msg are string keys, icon is a file name
        /// under UI/Textures/Icons, and amount is the full cost before subtracting what the player
        /// holds.
        /// </summary>
        private void InitScreenForCurrency(string uid, int amount, string title, string msg, string icon)
        {
            // Repeats the caller's three-way check; a uid that matches none of the branches leaves
            // the yes button with no listener.
            if (uid == "hard")
            {
                yesButton.onClick.AddListener(BuyHardCurrency);
            }
            else if (uid == "soft")
            {
                yesButton.onClick.AddListener(BuySoftCurrency);
            }
            else if (activeEventCurrency != null && uid == activeEventCurrency.Uid)
            {
                yesButton.onClick.AddListener(ShowEventCurrencySourcesScreen);
            }

            var PlayerData = Service.Get<PlayerData>();
            if (PlayerData != null)
            {
                // Turns the cost into the shortfall: a cost of 150 with 40 held gives 110, and
                // holding 200 gives -50, which is clamped to 0. Without PlayerData the full cost
                // is shown.
                amount -= PlayerData.GetScalar(uid);
                amount = System.Math.Max(amount, 0);
            }

            var strings = Service.Get<StringData>();
            if (strings != null)
            {
                titleText.text = strings.GetString(title);
                string body = strings.GetString(msg);

                if(!string.IsNullOrEmpty(body))
                {
                    // The localized body marks the number's place with '$': "You need $ more"
                    // splits into "You need " and " more", giving "You need 110 more". Only the
                    // first two pieces are used, and a body with no '$' shows blank text.
                    var bodyArray = body.Split('$');
                    if(bodyArray.Length > 1)
                    {
                        body1Text.text = bodyArray[0] + amount.ToString() + bodyArray[1];
                    }
                    else
                    {
                        body1Text.text = string.Empty;
                    }
                }
            }
            
            // Only an empty icon name hides the image; hard and soft always pass a fixed name,
            // while the event currency passes its own Icon.
            if (icon != string.Empty)
            {
                LoadIcon(resourceIcon, "UI/Textures/Icons/" + icon, true);
            }
            else
            {
                resourceIcon.gameObject.SetActive(false);
            }
        }

        private void LoadUIElements()
        {
            UnityEngine.UI.Button noBtn = GetElement<UnityEngine.UI.Button>(NO_BUTTON);
            // The no button closes with false, which differs from the null result that the yes
            // handlers close with.
            noBtn.onClick.AddListener(() => { Close(false); });

            yesButton = GetElement<UnityEngine.UI.Button>(YES_BUTTON);
            titleText = GetElement<UnityEngine.UI.Text>(TITLE_TEXT);
            body1Text = GetElement<UnityEngine.UI.Text>(BODY1_TEXT);
            resourceIcon = GetElement<UnityEngine.UI.Image>(RESOURCE_ICON);
        }

        public void BuyHardCurrency()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button");

            // If the screen manager already has an IAPScreen, no new one is created; in either
            // case this prompt closes.
            var iapScreen = Service.Get<ScreenManager>().GetScreen<IAPScreen>();
            if (iapScreen == null)
            {
                iapScreen = new IAPScreen(InAppPurchaseItem.IAPType.Hard, actionAttempted);
                iapScreen.Load();
            }

            Close(null);
        }

        public void BuySoftCurrency()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button");

            var iapScreen = Service.Get<ScreenManager>().GetScreen<IAPScreen>();
            if (iapScreen == null)
            {
                iapScreen = new IAPScreen(InAppPurchaseItem.IAPType.Soft, actionAttempted);
                iapScreen.Load();
            }

            Close(null);
        }

        /// <summary>
        /// For event currency, the yes button opens EventCurrencySourcesScreen instead of an
        /// IAPScreen, then closes this prompt.
        /// </summary>
        public void ShowEventCurrencySourcesScreen()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button");

            EventCurrencySourcesScreen.Create();
            Close(null);
        }
    }
}
