/*
 * Serialises the cart as playerId plus itemUidQuantityMap, a JSON object keying each item uid to
 * its quantity. ItemUid and Quantity are paired by index, and ToJson reads Quantity[i] for every i
 * in ItemUid. PlayerItemPurchaseCommand's constructor checks that both lists have the same length.
 */
using System.Collections.Generic;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils;
using Boomlagoon.JSON;

namespace Princess.Game.Server.Commands.Player
{
    public class PlayerItemPurchaseRequest : PlayerIdRequest
    {
        #region Public Data Members
        public List<string> ItemUid;
        public List<int> Quantity;
        #endregion
        
        #region AbstractRequest Overrides
        public override JSONObject ToJson()
        {
            JSONObject json = new JSONObject ();
            
            json ["playerId"] = PlayerId;

            JSONObject jsonMap = new JSONObject ();
            for (int i=0; i<ItemUid.Count; i++)
            {
                jsonMap.Add (ItemUid[i], Quantity[i]);
            }
            json ["itemUidQuantityMap"] = jsonMap;
            
            return json;
        }
        #endregion
    }
}
