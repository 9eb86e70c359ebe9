/*
 * Serialises the content request as JSON holding the player id and, only when true, the fullUrls
 * flag.
 */
using Princess.Utils;
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
    public class GetContentRequest : PlayerIdRequest
    {
        #region Public Data Members
        public bool FullUrls { get; set; }
        #endregion
        
        #region AbstractRequest Overrides
        public override JSONObject ToJson()
        {
            JSONObject json = new JSONObject ();
            
            json ["playerId"] = PlayerId;
            // A false flag leaves the key out entirely rather than sending false.
            if(FullUrls)
            {
                json ["fullUrls"] = FullUrls;
            }
            return json;
        }
        #endregion
    }
}
