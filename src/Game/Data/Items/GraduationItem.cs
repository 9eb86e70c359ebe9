/*
 * Holds one row of the graduation table: cost lists for decor, buildables and landmarks, a
 * construction time, a storage cap and four per-tier character unlock multipliers. Facade
 * instances look a row up by level and multiply their base costs by CharacterUnlockCost.
 */
using Princess.Utils;
using Princess.Utils.MetaData;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Princess.Game.Data.Items
{
    public class GraduationItem : BaseItem
    {
        private List<string> decorCost;
        private List<string> buildableCost;
        private List<string> landmarkCost;
        /// <summary>
        /// Four entries in tier order common, uncommon, rare, epic, matching the order of
        /// FacadeItem base costs so they can be paired by index.
        /// </summary>
        private List<int> characterUnlockCost;

        public GraduationItem (Row json, Catalog jsonCatalog) : base(json, jsonCatalog)
        {
            this.decorCost = json.TryGetArrayOfStrings("decorCost");
            this.buildableCost = json.TryGetArrayOfStrings("buildableCost");
            this.landmarkCost = json.TryGetArrayOfStrings("landmarkCost");
            // Read as an integer column and stored in a float property.
            this.ConstructionTime = json.TryGetInt("constructionTime");
            this.StorageCap = json.TryGetInt("storageCap");

            this.characterUnlockCost = new List<int>();
            this.characterUnlockCost.Add (json.TryGetInt ("characterUnlockCostCommon"));
            this.characterUnlockCost.Add (json.TryGetInt ("characterUnlockCostUncommon"));
            this.characterUnlockCost.Add (json.TryGetInt ("characterUnlockCostRare"));
            this.characterUnlockCost.Add (json.TryGetInt ("characterUnlockCostEpic"));
        }

        public ReadOnlyCollection<string> DecorCost { get { return this.decorCost.AsReadOnly(); } }
        public ReadOnlyCollection<string> BuildableCost { get { return this.buildableCost.AsReadOnly(); } }
        public ReadOnlyCollection<string> LandmarkCost { get { return this.landmarkCost.AsReadOnly(); } }
        /// <summary>
        /// Read-only view over the four tier multipliers filled in the constructor.
        /// </summary>
        public ReadOnlyCollection<int> CharacterUnlockCost { get { return this.characterUnlockCost.AsReadOnly(); } }
        public float ConstructionTime { get; private set; }
        public int StorageCap { get; private set; }
    }
}
