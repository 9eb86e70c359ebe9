using UnityEngine;
using UnityEngine.UI;
using Princess.Game.BILogging;
using Princess.Game.Data.Items;
using Princess.Utils;

namespace Princess.Game.UX.Screens
{
	/// <summary>
	/// Sales promotion Popup.
	/// </summary>
	public class SaleScreen : ClosableScreen
	{
		private const string PREFAB_PATH = "UI/Prefab/Sale/ui_sale";
		
		#region Screen Text
		private const string TITLE_TEXT = "sale_title_text";
		private const string DESC_TEXT = "sale_desc_text";
		private const string END_TIMER_TEXT = "sale_end_timer_text";
		private const string PROMO_DESC_TEXT = "sale_container_title_text";
		private const string PROMO_DISCOUNT_BURST_TEXT = "sale_discount_tag_text";
		private const string PROMO_DISCOUNT_BURST_BG = "sale_discount_tag_bg";
		private const string PROMO_BONUS_BURST_TEXT = "sale_discount_badge_text";
		private const string PROMO_BONUS_BURST_BG = "sale_discount_badge_bg";
		#endregion
		
		#region Screen Buttons
		private const string SALE_GO_BUTTON = "sale_container_go_button";
		#endregion
		
		#region Screen Icons
		private const string SALE_PROMO_PACKAGE_ICON = "sale_discount_purchase_icon";
		private const string CHARACTER_PORTRAIT = "sale_character_image";
		#endregion
		
		//Sale instance for the specific sale item we are going to present to the player.
		private SaleItem.Instance saleInstance;
		
		#region BI Variables
		//BI service reference to track purchases and sale screens.
		private BI biService;
		
		#endregion
		
		#region General
		
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="saleInstance">Sale instance to present.</param>
		public SaleScreen(SaleItem.Instance saleInstance)
			: base(PREFAB_PATH, true)
		{
			this.saleInstance = saleInstance;
			
			biService = Service.Get<BI>();
		}
		
		/// <summary>
		/// Gets the type of the screen.
		/// </summary>
		/// <value>The type of the screen.</value>
		public override string ScreenTypeName
		{
			get
			{
				return "SaleScreen";
			}
		}

		/// <summary>
		/// Gets the screen queue order.
		/// </summary>
		/// <value>The screen queue order.</value>
		public override Game.UX.ScreenQueueOrder ScreenQueueOrder
		{
			get
			{
				return Game.UX.ScreenQueueOrder.SALES_SCREEN;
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
		/// Determines the rendering order/layer of this screen.
		/// </summary>
		/// <value>The layer.</value>
		protected override DepthLayer Layer 
		{
			get 
			{	
				return DepthLayer.WINDOW;
			}
		}
		
		/// <summary>
		/// Determines whether or not to try and block this close button during the tutorial
		/// </summary>
		/// <value> The tutorial restriction. </value>
		protected override bool BlockCloseDuringTutorial 
		{
			get 
			{
				return false;       
			}
		}
		#endregion
		
		#region Screen Functionality
		
		/// <summary>
		/// Called when [screen loaded].
		/// </summary>
		protected override void OnScreenLoaded()
		{
			// Buttons, text and icons are set up before base.OnScreenLoaded, so the base runs with
			// the content already in place.
			SetupButtons();
			
			SetupUIText();
			
			SetupIcons();
			
			// With this set, the base close button plays a click. Close also plays a button sound
			// of its own.
			WillPlayCloseButtonClick = true;
			
			base.OnScreenLoaded();
			
			if(biService != null && saleInstance != null && saleInstance.ActivePromotion != null)
			{
				// Bonus takes priority over discount. When neither flag is set, no page view is
				// sent.
				if(saleInstance.ActivePromotion.Bonus)
				{
					biService.SendPageViewAction("sales_splash_percent_bonus", string.Empty);
				}
				else if(saleInstance.ActivePromotion.Discount)
				{
					biService.SendPageViewAction("sales_splash_percent_off", string.Empty);
				}
			}
		}

		#endregion
		
		#region UI Helpers
		
		/// <summary>
		/// Sets up the ui text.
		/// </summary>
		private void SetupUIText()
		{
			Text text = null;
			
			//Title and description.
			if(TryGetElement<Text>(TITLE_TEXT, out text) && text != null)
			{
				// SetupUIText dereferences saleInstance without a null check, so the screen must
				// be built with a non-null instance.
				text.text = saleInstance.SaleItem.Title;
			}
			
			if(TryGetElement<Text>(DESC_TEXT, out text) && text != null)
			{
				text.text = saleInstance.SaleItem.Description;
			}
			
			if(TryGetElement<Text>(END_TIMER_TEXT, out text) && text != null)
			{
				//We need to make sure that we have a valid time remaining string before showing this text element.
				string time = saleInstance.SaleTimeRemainingFormattedText;
				if(string.IsNullOrEmpty(time))
				{
					// The timer label is hidden instead of being shown empty when no time remains
					// or none is formatted.
					text.gameObject.SetActive(false);
				}
				else
				{
					text.text = time;
				}
			}
			
			if(saleInstance.ActivePromotion != null)
			{
				SetupBurstData(PROMO_BONUS_BURST_TEXT, PROMO_BONUS_BURST_BG, saleInstance.ActivePromotion.Bonus, saleInstance.ActivePromotion.BonusBurst);
				
				SetupBurstData(PROMO_DISCOUNT_BURST_TEXT, PROMO_DISCOUNT_BURST_BG, saleInstance.ActivePromotion.Discount, saleInstance.ActivePromotion.DiscountBurst);
				
				//UI text for displaying detailed information about the promotion.
				if(TryGetElement<Text>(PROMO_DESC_TEXT, out text) && text != null)
				{
					text.text = saleInstance.ActivePromotion.Description;
				}
			}
		}
		
		/// <summary>
		/// Shows or hides a promotion burst, meaning its label and background together, according
		/// to isActive. The text is written only when the burst is shown. Either element may be
		/// missing from the prefab; only the ones found are touched.
		/// </summary>
		private void SetupBurstData(string textName, string bgName, bool isActive, string activeText)
		{
			Image image = null;
			Text text = null;
			
			TryGetElement<Text>(textName, out text);
			TryGetElement<Image>(bgName, out image);
			
			if(text != null)
			{
				text.gameObject.SetActive(isActive);
				
				if(isActive)
				{
					text.text = activeText;
				}
			}
			
			if(image != null)
			{
				image.gameObject.SetActive(isActive);
			}
		}
		
		#endregion
		
		#region Buttons
		
		/// <summary>
		/// Setups the buttons.
		/// </summary>
		private void SetupButtons()
		{
			AddOnClickActionToButton(SALE_GO_BUTTON, OnGoButtonClicked, true);
		}
		
		/// <summary>
		/// Start sales promotion action.
		/// </summary>
		private void OnGoButtonClicked()
		{
			// Without an active promotion there is no IAP type to open, so the button does nothing
			// and the screen stays open.
			if(saleInstance == null || saleInstance.ActivePromotion == null)
			{
				return;
			}
			
			// The store screen is loaded before this one closes, so it is not left without a
			// screen to show.
			IAPScreen screen = new IAPScreen(saleInstance.ActivePromotion.PromotionIapType, "sales_screen");
			screen.Load();
			if(biService != null && saleInstance != null && saleInstance.ActivePromotion != null)
			{
				//Determine the promotion splash text. Priority is given to bonus over discount.
				string splashText = string.Empty;
				if(saleInstance.ActivePromotion.Bonus)
				{
					splashText = "sales_splash_percent_bonus";
				}
				else if(saleInstance.ActivePromotion.Discount)
				{
					splashText = "sales_splash_percent_off";
				}
				
				// If neither bonus nor discount is set, the splash label is sent as an empty
				// string.
				biService.SendNavigationAction("go", splashText, "store");
			}
			
			// The non-null result marks a close through Go, so Close does not also log a "cancel".
			Close(true);
		}
		#endregion
		
		#region Icon Setup
		
		/// <summary>
		/// Setups sale screen icons.
		/// </summary>
		private void SetupIcons()
		{
			// Without an active promotion, both icons are left untouched, including the character
			// portrait.
			if(saleInstance.ActivePromotion == null)
			{
				return;
			}
			//Image reference.
			Image image = null;
			
			//Sale promotion icon.
			if(TryGetElement<Image>(SALE_PROMO_PACKAGE_ICON, out image) && image != null)
			{
				LoadIcon(image, "UI/Textures/Icons/" + saleInstance.ActivePromotion.Icon, true);
			}
			
			//Character portrait icon.
			if(TryGetElement<Image>(CHARACTER_PORTRAIT, out image) && image != null)
			{
				LoadIcon(image, "UI/Textures/dialogue_character/" + saleInstance.SaleItem.CharacterPortrait, true);
			}
		}
		#endregion
		
		#region Close Override
		
		/// <summary>
		/// Close the screen.
		/// </summary>
		/// <param name="modalResult">Modal result.</param>
		public override void Close (object modalResult)
		{
			AudioUtils.PlaySound("UI/Button", string.Empty);
			
			// Only a null result counts as a cancel. Go passes true, so it is excluded; any other
			// dismissal that passes null is logged as "cancel".
			if(modalResult == null && biService != null && saleInstance != null && saleInstance.ActivePromotion != null)
			{
				//Determine the promotion splash text. Priority is given to bonus over discount.
				string splashText = string.Empty;
				if(saleInstance.ActivePromotion.Bonus)
				{
					splashText = "sales_splash_percent_bonus";
				}
				else if(saleInstance.ActivePromotion.Discount)
				{
					splashText = "sales_splash_percent_off";
				}
				
				biService.SendNavigationAction("cancel", splashText, string.Empty);
			}
			
			base.Close(modalResult);
		}
		#endregion
	}
}
