using System;
using System.Collections.Generic;
using System.Linq;
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    /// <summary>
    /// Level graduation table whose keys are level numbers with leading underscores, so "_7"
    /// becomes 7.
    /// </summary>
    public class LevelGraduationTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "LevelGraduation"; }
        }

        /// <summary>
        /// Minimum possible level constant in Level Graduation Table. We need this constant, because server can level more children then data exist. 
        /// </summary>
        public int MinLevelData { get; private set; }
        /// <summary>
        /// Maximum possible hardcoded level constant in Level Graduation Table. We need this constant, because server can level more children then data exist.
        /// </summary>
        public int MaxLevelData { get; private set; }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new LevelGraduationItem(row, catalog);
        }

        public override void Init()
        {
            // Test if any data has been loaded (otherwise we'll crash on null check)
            if (data.Count > 0)
            {
                // Convert string key to int and put to new list
                List<int> list = data.Keys.Select(key => Convert.ToInt32(key.TrimStart('_'))).ToList();
                list.Sort();
                MinLevelData = list[0];
                MaxLevelData = list[list.Count - 1];
            }
            else
            {
                // An empty table gives 0 for both bounds.
                MinLevelData = 0;
                MaxLevelData = 0;
            }
        }
    }
}
