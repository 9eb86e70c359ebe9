/*
 * Models a timed sale that carries an ordered list of sales promotions. The constructor reads
 * promotion UIDs and character portrait and icon names from a metadata row. Init must run before
 * Promotions or ActivePromotion are read, because it resolves those UIDs through GameData into
 * SalesPromotionItem objects. ActivePromotion then picks the first promotion the current player
 * qualifies for. The nested Instance wraps a DurationItem instance, passes on the active promotion
 * and formats the time left as localised day text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Boomlagoon.JSON;
using Princess.Game.Player;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Data.Items 
{
    public class SaleItem : Princess.Game.Data.Items.DurationItem, IComparable<SaleItem> 
    {
        /// <summary>
        /// Promotion UIDs read from the row's "promotions" array; Init resolves them into the
        /// promotions list.
        /// </summary>
        private List<string> promotionUids;

        /// <summary>
        /// Created only in Init. It holds just the UIDs that GameData resolved, kept in their
        /// listed order.
        /// </summary>
        private List<SalesPromotionItem> promotions;

        public string CharacterPortrait { get; private set; }
        public string CharacterIcon { get; private set; }

        public ReadOnlyCollection<string> PromotionUids
        {
            get
            {
                return promotionUids.AsReadOnly();
            }
        }

        public List<SalesPromotionItem> Promotions
        {
            get
            {
                return promotions;
            }
        }
        
        /// <summary>
        /// Returns the first promotion, in listed order, whose eligibility check passes for the
        /// current player, or null when none does. The order in the data therefore sets priority
        /// between overlapping promotions.
        /// </summary>
        public SalesPromotionItem ActivePromotion
        {
            get
            {
                // Go through the promotions please
                foreach(SalesPromotionItem item in Promotions)
                {
                    if(item.IsAvailableToPlayer)
                    {
                        return item;
                    }
                }

                return null;
            }
        }

        public SaleItem(Princess.Utils.MetaData.Row row, Princess.Utils.MetaData.Catalog catalog) : base(row, catalog) 
        {
            promotionUids = row.TryGetArrayOfStrings("promotions");
            
            CharacterPortrait = row.TryGetString("characterPortrait");
            CharacterIcon = row.TryGetString("characterIcon");
        }

        public override void Init()
        {
            base.Init();

            // Initialise the sales promotions
            promotions = new List<SalesPromotionItem>();
            // A sale with no promotions is logged and left with an empty list, not an unset one.
            if(promotionUids == null || promotionUids.Count < 1)
            {
                Log.Error("SaleItem {0} has no promotions", Uid);
                return;
            }
            else
            {
                foreach(string promotionUid in promotionUids)
                {
                    SalesPromotionItem promotionItem = Service.Get<GameData>().GetItem<SalesPromotionItem>(promotionUid);
                    if(promotionItem == null)
                    {
                        Log.Error("SalesPromotionItem UID {0} was not found", promotionUid);
                        // An unknown UID is logged and skipped so the remaining promotions still
                        // load.
                        continue;
                    }
                    promotions.Add(promotionItem);
                }
            }
        }
        
        /// <summary>
        /// Uses the base comparison unchanged and adds no sale-specific ordering key.
        /// </summary>
        public virtual int CompareTo(SaleItem target)
        {
            return base.CompareTo(target);
        }

        // MARK: instance

        public class Instance: DurationItem.Instance , IPersistable 
        {
            public Instance(SaleItem item) : base(item) 
            {

            }

            // IPersistable
            void IPersistable.Load(JSONObject json) 
            {

            }

            void IPersistable.Save(JSONObject json) 
            {
            }

            void IPersistable.Init() 
            {

            }

            public SaleItem SaleItem
            {
                get
                {
                    // Null if the wrapped item is not a SaleItem.
                    return Item as SaleItem;
                }
            }

            public SalesPromotionItem ActivePromotion
            {
                get
                {
                    return SaleItem.ActivePromotion;
                }
            }

            public string SaleTimeRemainingFormattedText
			{
				get
				{
                    string saleTimeRemaining = string.Empty;

					StringData stringData = Service.Get<StringData>();
					if(stringData != null)
					{
						// Days counts whole days, so the partial day is rounded up: 1 day 5 hours
						// gives Days 1 and shows 2. Anything under a full day shows the final-day
						// text instead. The result is empty when StringData is not registered.
						if(TimeRemaining.Days > 0)
						{
							saleTimeRemaining = string.Format("{0} {1}", (TimeRemaining.Days + 1).ToString(), stringData.GetString("str_ui_sale_day_string"));
						}
						else
						{
							saleTimeRemaining = stringData.GetString("str_ui_sale_final_day_string");
						}
					}

					return saleTimeRemaining;
				}
			}	
        }
    }
}
