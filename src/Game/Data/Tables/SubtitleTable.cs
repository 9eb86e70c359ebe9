/*
 * Table bound to the "Subtitle" sheet name whose only behaviour of its own is turning each row
 * into a SubtitleItem.
 */
using Boomlagoon.JSON;
using Princess.Utils;
using Princess.Utils.Json;
using Princess.Utils.MetaData;
using Princess.Utils.Diagnostics;
using Princess.Game.Data.Items;
using Princess.Game;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Game.Player;
using Princess.Game.Player.Quests;
using Princess.Game.Room;
using Princess.Game.Tags;
using Princess.Game.UI;

namespace Princess.Game.Data.Tables
{
    public class SubtitleTable : BaseTable<BaseItem>
    {
        #region Properties
        public override string TableName
        {
            get {return "Subtitle"; }
        }
        #endregion

        #region Constructors
        public SubtitleTable()
            :base()
        {
        }
        #endregion

        #region Operations
        /// <summary>
        /// Every row yields a SubtitleItem, returned as BaseItem to match
        /// BaseTable&lt;BaseItem&gt;; the row and catalog are passed on unchanged.
        /// </summary>
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new SubtitleItem(row, catalog);
        }
        #endregion
    }
}
