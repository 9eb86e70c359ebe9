/*
 * Describes a store package: its product id, localized price, reward list and store visibility,
 * with a static cache of every package. Init classifies a package as hard currency, soft currency
 * or entity by parsing its first reward, and clears the cache so it is rebuilt on the next read.
 * IapItems builds that cache from GameData and applies the active sales promotion by switching
 * HideInStore flags on the cached items. Entity packages resolve their reward item lazily to
 * report SoldOut against the placement cap.
 */
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Utils;
using Diagnostics = Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Princess.Game.Data.Items
{
    public class InAppPurchaseItem : GameItem
    {
        public enum IAPType
        {
            Hard,
            Soft,
            Entity
        }
        /// <summary>
        /// Shared by all packages; null means it must be rebuilt, which Init forces and the null
        /// returns of IapItems leave in place.
        /// </summary>
        static List<InAppPurchaseItem> iapItemsCache;

        List<string> rewards;
        string price;

        /// <summary>
        /// Set by Init from the first reward, so it holds its default value until Init runs.
        /// </summary>
        public IAPType Type;

        /// <summary>
        /// The uid parsed out of the first reward; for entity packages it is the entity looked up
        /// by EntityReward.
        /// </summary>
        public string MainRewardUid;

        public InAppPurchaseItem(Row row, Catalog catalog) : base(row, catalog)
        {
            ProductID = row.TryGetString("productID");
            StoreName = row.TryGetString("storeName");
            rewards = row.TryGetArrayOfStrings("rewards");
            Price = row.TryGetString("price");
            HideInStore = row.TryGetBool("hideInStore");
            ReplacesPackage = row.TryGetString("replacesPackage");
            Bonus = row.TryGetString("bonus");
            BonusIcon = row.TryGetString("bonusIcon");
        }

        /// <summary>
        /// Stores the string key and returns the localized price on every read.
        /// </summary>
        public string Price
        {
            get { return Service.Get<StringData>().GetString(price); }
            private set { price = value; }
        }

        /// <summary>
        /// An entity package is sold out once the player owns at least the entity's placement cap;
        /// currency packages never sell out.
        /// </summary>
        public bool SoldOut
        {
            get
            {
                if (this.Type == IAPType.Entity && EntityReward != null)
                {
                    return this.EntityReward.TotalAmountOwned >= this.entityReward.PlacementCap;
                }
                return false;
            }
        }

        EntityItem entityReward;

        /// <summary>
        /// Looks the entity up on first use and keeps it; a failed lookup leaves the field null, so
        /// the next read tries again.
        /// </summary>
        public EntityItem EntityReward
        {
            get
            {
                if (Type != IAPType.Entity)
                {
                    return null;
                }
                if (this.entityReward == null)
                {
                    GameData gameData = Service.Get<GameData>();
                    if (gameData != null)
                    {
                        gameData.TryGetItem<EntityItem>(MainRewardUid, out entityReward);
                    }
                }
                return entityReward;
            }
        }

        public string ProductID { get; private set; }
        public string StoreName { get; private set; }
        public string ReplacesPackage { get; private set; }
        public string Bonus { get; private set; }
        public string BonusIcon { get; private set; }

        public ReadOnlyCollection<string> Rewards { get { return rewards.AsReadOnly(); } }
        public bool HideInStore { get; private set; }

        /// <summary>
        /// Rewards[0] is read without a length check, so every package needs at least one reward
        /// string.
        /// </summary>
        public override void Init()
        {
            base.Init();
            GameData.ScalarOperation operation;
            int value;
            string rewardType;
            GameData.ParseReward(Rewards[0], out value, out rewardType, out operation);
            // Any reward type other than "hard" or "soft" is treated as an entity uid.
            if(rewardType == "hard")
            {
                Type = IAPType.Hard;
            }
            else if(rewardType == "soft")
            {
                Type = IAPType.Soft;
            }
            else
            {
                Type = IAPType.Entity;
            }
            MainRewardUid = rewardType;

            // Clearing the cache makes IapItems rebuild it from the current data on its next read.
            iapItemsCache = null;
        }

        /// <summary>
        /// Builds the cache once and returns the same list until Init clears it, so promotion
        /// changes are applied only when it is built; returns null without caching when GameData or
        /// its item list is missing.
        /// </summary>
        public static IEnumerable<InAppPurchaseItem> IapItems
        {
            get
            {
                if (iapItemsCache == null)
                {
                    GameData gameData = Service.Get<GameData>();
                    if (gameData == null)
                    {
                        Diagnostics.Log.Error("Missing game data");
                        return null;
                    }

                    IEnumerable<InAppPurchaseItem> items = gameData.GetItemsAs<InAppPurchaseItem>();
                    if (items == null)
                    {
                        Diagnostics.Log.Error("Null iap item enumerable");
                        return null;
                    }

                    iapItemsCache = items.ToList();

                    // A missing player or sale module still caches the list, just without
                    // promotion adjustments.
                    GamePlayer player = Service.Get<GamePlayer>();
                    if (player == null)
                    {
                        Diagnostics.Log.Error("Missing game player");
                        return iapItemsCache;
                    }

                    SaleModule salesModule = player.GetModule<SaleModule>();
                    if (salesModule == null)
                    {
                        Diagnostics.Log.Error("Missing sale module");
                        return iapItemsCache;
                    }   

                    SalesPromotionItem promotion = salesModule.ActivePromotion;
                    if (promotion == null)
                    {
                        return iapItemsCache;
                    }

                    // Now update the faux package appropriately
                    foreach (string packageUid in promotion.ShowPackagesUids)
                    {                        
                        InAppPurchaseItem salesShowItem = iapItemsCache.Find(item => item.Uid == packageUid);
                        if (salesShowItem == null)
                        {
                            Diagnostics.Log.Error(String.Format("Unable to find sales package IAP item to show '{0}' listed in promotion '{1}'", packageUid, promotion));
                            continue;
                        }

                        // Hide the replacement if want to, the showing will tell us to show ourselves below.
                        if (!String.IsNullOrEmpty(salesShowItem.ReplacesPackage))
                        {
                            InAppPurchaseItem salesReplacedItem = iapItemsCache.Find(item => item.Uid == salesShowItem.ReplacesPackage);
                            if (salesReplacedItem == null)
                            {
                                Diagnostics.Log.Error(String.Format("Unable to find replacement IAP item '{0}' for sales IAP Item '{1}' listed in promotion '{2}'",
                                                      salesShowItem.ReplacesPackage, salesShowItem.Uid, promotion));
                                // When the replaced package cannot be found, the sale package is
                                // skipped and keeps the HideInStore value from its data row.
                                continue;
                            }
                            salesReplacedItem.HideInStore = true;
                        }

                        // Yes we want to show this one
                        salesShowItem.HideInStore = false;
                    }
                }
                return iapItemsCache;
            }
        }

        /// <summary>
        /// Uses the raw price key, not the localized Price.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1} {2}", Uid, ProductID, price);
        }
    }
}
