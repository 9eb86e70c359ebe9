using System;
using System.Collections.Generic;
using System.Linq;
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Tables
{
    /// <summary>
    /// Table of per-level graduation rows whose keys carry a "_char_" token before the level
    /// number, so a key like "_char_12" becomes level 12.
    /// </summary>
    public class CharacterLevelGraduationTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "CharacterLevelGraduation"; }
        }

        /// <summary>
        /// Minimum possible level constant in Character Level Graduation Table. We need this constant, because server can level more children then data exist. 
        /// </summary>
        public int MinLevelData { get; private set; }
        /// <summary>
        /// Maximum possible hardcoded level constant in Character Level Graduation Table. We need this constant, because server can level more children then data exist.
        /// </summary>
        public int MaxLevelData { get; private set; }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new CharacterLevelGraduationItem(row, catalog);
        }

        private string prependToken = "_char_";

        public override void Init()
        {
            // Test if any data has been loaded (otherwise we'll crash on null check)
            if (data.Count > 0)
            {
                // Convert string key to int and put to new list
                List<int> list = data.Keys.Select(key => Convert.ToInt32(key.Replace(prependToken, string.Empty))).ToList();
                // Sorting is what lets the first and last entries be taken as the lowest and
                // highest level, so the key order of the data never matters.
                list.Sort();
                MinLevelData = list[0];
                MaxLevelData = list[list.Count - 1];
            }
            else
            {
                // With no rows both bounds read 0, so callers see an empty range rather than an
                // exception from list[0].
                MinLevelData = 0;
                MaxLevelData = 0;
            }
        }
    }
}
