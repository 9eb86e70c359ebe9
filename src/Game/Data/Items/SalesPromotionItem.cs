/*
 * Describes one sales promotion: who may see it and which purchase packages it shows. The
 * constructor reads level and age limits, payer and non-payer flags, discount and bonus flags with
 * their burst text keys, and the showPackages UIDs. Init resolves those packages through GameData,
 * records the first package's purchase type and caches the main reward of each entity-type
 * package. IsAvailableToPlayer checks the limits against live PlayerData and GamePlayer values on
 * every read, and SaleItem uses it to choose its active promotion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Princess.Game.Player;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Data.Items 
{
    public class SalesPromotionItem : GameItem
    {
        /// <summary>
        /// These hold localisation keys, not text. The DiscountBurst and BonusBurst getters look
        /// them up in StringData on every read and return empty when that service is absent.
        /// </summary>
        string discountBurstString = null;
        string bonusBurstString = null;

        public string DiscountBurst
        {
            get
            {
                // Grab the string as we need it
                StringData stringData = Service.Get<StringData>();
                if(stringData != null)
                {
                    return stringData.GetString(discountBurstString);
                }
                return string.Empty;
            }
            private set { discountBurstString = value; }
        }

        public string BonusBurst
        {
            get
            {
                // Grab the string as we need it
                StringData stringData = Service.Get<StringData>();
                if(stringData != null)
                {
                    return stringData.GetString(bonusBurstString);
                }
                return string.Empty;
            }
            private set { bonusBurstString = value; }
        }

        public int MinimumAge { get; private set; }
        public int MinimumLevel { get; private set; }
        public int MaximumLevel { get; private set; }
        public bool IsForPayers { get; private set; }
        public bool IsForNonPayers { get; private set; }

        public bool Discount { get; private set; }
        public bool Bonus { get; private set; }

        /// <summary>
        /// UIDs from "showPackages"; Init resolves each as an InAppPurchaseItem.
        /// </summary>
        private List<string> showPackagesUids;
        public ReadOnlyCollection<string> ShowPackagesUids 
        {
            get 
            {
                return showPackagesUids.AsReadOnly();
            }
        }

        /// <summary>
        /// Main reward UIDs of the entity-type packages. This stays null until Init finds a
        /// non-empty showPackages list.
        /// </summary>
        private List<string> promotionEntities;

        public bool HasEntityPurchaseItem
        {
            get
            {
                if(promotionEntities == null)
                {
                    return false;
                }
                return promotionEntities.Count > 0;
            }
        }

        public bool IsAvailableToPlayer
        {
            get 
            {
                PlayerData playerData = Service.Get<PlayerData>();
                // Without PlayerData or GamePlayer registered, the promotion is treated as
                // unavailable.
                if(playerData == null)
                {
                    Log.Error("Missing PlayerData");
                    return false;
                }

                
                GamePlayer gamePlayer = Service.Get<GamePlayer>();
                if(gamePlayer  == null)
                {
                    Log.Error("Missing gamePlayer data");
                    return false;
                }

                // is_payer is read as a number, and any non-zero value counts as a payer.
                bool isDevicePlayerAPayer = Convert.ToBoolean(playerData.GetScalar("is_payer"));
                int playerLevel =  playerData.GetScalar("level");
                int playerAge = gamePlayer.Age;

                // Level must lie within MinimumLevel..MaximumLevel inclusive: with limits 5..10,
                // level 10 passes and level 11 fails.
                if(playerLevel < MinimumLevel)
                {
                    return false;
                }

                if(playerLevel > MaximumLevel)
                {
                    return false;
                }

                if(playerAge < MinimumAge)
                {
                    return false;
                }

                // The payer flags work as a pair: a payer needs IsForPayers and a non-payer needs
                // IsForNonPayers. With both set, every player passes this stage; with neither set,
                // no one does.
                if(isDevicePlayerAPayer && !IsForPayers)
                {
                    return false;
                }

                if(!isDevicePlayerAPayer && !IsForNonPayers)
                {
                    return false;
                }

                return true;
            }
        }

        public InAppPurchaseItem.IAPType PromotionIapType{ get; private set; }
        
        public SalesPromotionItem(Princess.Utils.MetaData.Row row, Princess.Utils.MetaData.Catalog catalog) : base(row, catalog) 
        {
            MinimumLevel = row.TryGetInt("minimumLevel");
            MaximumLevel = row.TryGetInt("maximumLevel");
            MinimumAge = row.TryGetInt("minimumAge");
            
            IsForPayers = row.TryGetBool("forPayers");
            IsForNonPayers = row.TryGetBool("forNonPayers");

            showPackagesUids = row.TryGetArrayOfStrings("showPackages");

            Discount = row.TryGetBool("discount");
            DiscountBurst = row.TryGetString("discountBurst");
            Bonus = row.TryGetBool("bonus");
            BonusBurst = row.TryGetString("bonusBurst");

        }


        /// <summary>
        /// Matches UIDs ordinally, ignoring case. It relies on promotionEntities having been built
        /// by Init; HasEntityPurchaseItem tells whether that list exists.
        /// </summary>
        public bool ContainsEntityInPromotion(string entityUid)
        {
            for(int i = 0; i < promotionEntities.Count; i++)
            {
                if(string.Compare(promotionEntities[i], entityUid, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public override void Init()
        {
            base.Init();
            GameData gameData = Service.Get<GameData>();
            // Without GameData nothing is resolved, and promotionEntities stays null.
            if(gameData == null)
            {
                return;
            }

            
            if(showPackagesUids != null && showPackagesUids.Count > 0)
            {

                promotionEntities = new List<string>();


                for(int i = 0; i < showPackagesUids.Count; i++)
                {
                    InAppPurchaseItem iAPItem  = null;
                    if(gameData.TryGetItem(showPackagesUids[i],out iAPItem))
                    {
                        if(iAPItem != null)
                        {
                            // The type comes from the first listed package only, and only if that
                            // package resolves; later packages never set it.
                            if(i == 0)
                            {
                                PromotionIapType = iAPItem.Type;
                            }
                            // Cache all entity reward items
                            if(iAPItem.Type == InAppPurchaseItem.IAPType.Entity)
                            {
                                // Only Entity packages are cached, by their main reward UID, which
                                // ContainsEntityInPromotion then searches.
                                promotionEntities.Add(iAPItem.MainRewardUid);
                            }    
                        }
                    }
                }
            }            
        }
    }
}
