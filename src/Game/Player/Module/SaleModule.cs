/*
 * Tracks the active sale as a duration item, shows its sale screen and describes a discounted
 * purchase with a short context string. The base class finds and holds the active instance; this
 * class only names the item type to search for and how to wrap it in an instance.
 */
using System;
using Princess.Datastore;
using Princess.Utils;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Gardening;
using Princess.Game.UX.Screens;
using Princess.Plugin.IAP;
using System.Globalization;

namespace Princess.Game.Player.Module
{
	public class SaleModule : DurationItemModule
	{
		public SaleItem.Instance ActiveSale
		{
			get { return activeDurationInstance as SaleItem.Instance; }
		}
		
		public SalesPromotionItem ActivePromotion
		{
			// Null when no sale is active; otherwise it is whatever promotion the sale instance
			// reports.
			get	{ return ActiveSale == null ? null : ActiveSale.ActivePromotion; }
		}
		
		public override string PersistenceName { get { return "sale"; } }

		protected override DurationItem.Instance CreateItemInstance(DurationItem item)
		{
			var saleItem = item as SaleItem;
			return new SaleItem.Instance(saleItem);
		}
		
		protected override DurationItem FindAnyActiveItem()
		{
			return SearchDataForActiveItem<SaleItem>();
		}
		
		public override void ShowInfoScreen()
		{
			if (ActivePromotion == null)
				return;

			SaleScreen screen = new SaleScreen(ActiveSale);
			screen.OnModalResult += delegate(object result,object cookie)
			{
				// The base class's last-shown date is updated only once the screen returns a
				// result.
				SetLastInfoScreenShowDate();
			};
			screen.Load();
		}
		
		/// <summary>
		/// Returns "Store" unless the item replaces another package that game data can find. For a
		/// discount promotion it compares the two store prices; for a bonus promotion it describes
		/// the bonus reward.
		/// </summary>
		public string GetSaleContextFromIapItem(InAppPurchaseItem iapItem)
		{
			GameData gameData = Service.Get<GameData>();
			IAPController iapPlugin = Service.Get<IAPController>(); 
			string context = "Store";
			
			if (iapItem.ReplacesPackage != null)
			{
				if (gameData != null && iapPlugin != null)
				{
					InAppPurchaseItem originalIAPItem = null;
					gameData.TryGetItem<InAppPurchaseItem>(iapItem.ReplacesPackage, out originalIAPItem);
					
					if (originalIAPItem != null)
					{
						if (ActivePromotion.Discount)
						{
							int discountPercent = 0;
							decimal onSalePrice;
							decimal originalPrice;
							if (decimal.TryParse(iapPlugin.GetProductPrice(iapItem.ProductID), 
				                                                NumberStyles.Currency, CultureInfo.CurrentCulture, out onSalePrice)
								&& decimal.TryParse(iapPlugin.GetProductPrice(originalIAPItem.ProductID), 
				                                                NumberStyles.Currency, CultureInfo.CurrentCulture, out originalPrice)
								&& originalPrice > 0)
							{
								decimal percentPaid = onSalePrice / originalPrice;
								// Prices are parsed as currency in the current culture. A sale
								// price of 0.99 against 1.99 pays about 0.4975, so (1 - 0.4975) *
								// 100 = 50.25 floors to 50 and gives "50%off". If either price
								// fails to parse or the original is not above zero, the result is
								// "0%off".
								discountPercent = (int)System.Math.Floor( (1 - percentPaid) * 100 );
							}
							context = string.Format("{0}%off", discountPercent);
						}
						else if (ActivePromotion.Bonus)
						{
							int bonusAmount;
							string scalarName; 
							GameData.ScalarOperation operation;
							GameData.ParseReward(iapItem.Bonus, out bonusAmount, out scalarName, out operation);
							// A parsed bonus of 100 gives "bonus_<scalar>_100"; with no positive
							// amount the context stays "Store".
							if (bonusAmount > 0)
							{
								context = string.Format("bonus_{0}_{1}", scalarName, bonusAmount);
							}
						}
					}
				}
			}
			return context;
		}
	}
}
