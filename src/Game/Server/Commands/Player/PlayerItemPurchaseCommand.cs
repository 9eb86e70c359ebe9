/*
 * Buys several items in one request. The constructor rejects empty or mismatched uid and quantity
 * lists, since they are paired by index. SimulateResponse predicts the result locally. Every item
 * must be a ResourceItem priced in the same resource, and the summed cost must not exceed the
 * player's last known server balance. Only then does the delta add each item's quantity and
 * subtract the total cost once.
 */
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Utils;
using System;
using System.Collections.Generic;

namespace Princess.Game.Server.Commands.Player
{
    public class PlayerItemPurchaseCommand : GameCommand<PlayerItemPurchaseRequest, PlayerItemPurchaseResponse>
    {
        public const string ACTION = "player.item.multi.purchase";
        /// <summary>
        /// Same value as GameCommand's private OK_STATUS, redeclared because that one is not
        /// visible here.
        /// </summary>
        private const uint OK_STATUS = 0;
        private const uint PRODUCT_ID_INCORRECT_STATUS = 1001;
        private const uint PURCHASE_FAIL_STATUS = 1008;

        public PlayerItemPurchaseCommand(string playerId, List<string> itemUids, List<int> quantities, OnCompleteCallback callback) : base(ACTION, new PlayerItemPurchaseRequest(), new PlayerItemPurchaseResponse())
        {
            // Throws InvalidOperationException before any request field is set, so a rejected cart
            // never reaches the request.
            if (itemUids.Count==0 || quantities.Count==0 || itemUids.Count != quantities.Count)
            {
                throw new InvalidOperationException();
            }

            Request.ItemUid = itemUids;
            Request.PlayerId = playerId;
            Request.Quantity = quantities;
			AddCompleteCallback(callback);
        }

        #region GameCommand Overrides
        public override CommandResponse SimulateResponse()
        {
            Response.Status = OK_STATUS;
            string uid = string.Empty;
            int amount = 0;
            // These lists hold the validated items so the delta is changed only after the whole
            // cart has passed every check.
            List<string> itemUidList = new List<string>(); //facilitates adding all of the items outside of this method
            List<int> itemUidQuantity = new List<int>(); //facilitates adding all of the items outside of this method
            
            for (int i = 0; i < Request.ItemUid.Count; i++)
            {
                // A uid that is unknown and one that names a non-resource item both give null here
                // and end in status 1001.
                ResourceItem item = Service.Get<GameData>().GetItem(Request.ItemUid[i])as ResourceItem;
                if (item != null)
                {
                    int subAmount;
                    string subUid;
                    GameData.ScalarOperation operation;
                    GameData.ParseReward(item.Cost, out subAmount, out subUid, out operation);
                    
                    // For example, item A costs 5 of resource r and item B costs 3 of r, with
                    // quantities 2 and 1, so amount = 2*5 + 1*3 = 13 of r. If B cost a different
                    // resource, status 1008 would be returned instead.
                    if (!string.IsNullOrEmpty(uid) && uid != subUid) //make sure that all parts of the cart were purchased with the same resource
                    {
                        Response.Status = PURCHASE_FAIL_STATUS;
                        return Response;
                    }
                    
                    uid = subUid;
                    amount += Request.Quantity[i]*subAmount;
                    
                    itemUidList.Add( item.Uid );
                    
                    itemUidQuantity.Add( Request.Quantity[i] );
                }
                else
                {
                    Response.Status = PRODUCT_ID_INCORRECT_STATUS;
                    return Response;
                }
            }
            
            // A balance equal to the amount is enough; only a smaller balance fails with 1008.
            if (Service.Get<PlayerData>().GetLastKnownServerScalar(uid) < amount)
            {
                Response.Status = PURCHASE_FAIL_STATUS;
                return Response;
            }
            
            // Each item's own scalar is raised by its requested quantity.
            for (int i = 0; i < itemUidList.Count; i++)
            {
                Response.Messages.Delta.ModifyScalar(itemUidList[i], itemUidQuantity[i]);
            }
            
            // The total cost is deducted in one change to the shared resource.
            Response.Messages.Delta.ModifyScalar(uid, -amount);
            
            return Response;
        }
        #endregion
    }
}
