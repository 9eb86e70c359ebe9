namespace Princess.Game.Data.Items
{
    using Princess.Game.Player;
    using Princess.Utils;
    using Princess.Utils.MetaData;

    /// <summary>
    /// Defines scalars that can be bound to the player's data, so that the player has updated values upon being reloaded.
    /// </summary>
    public class PlayerScalarItem : GameItem
    {
        public PlayerScalarItem(Row json, Catalog jsonCatalog)
            : base(json, jsonCatalog)
        {
            this.defaultAmount = json.TryGetInt("defaultAmount");
        }

        public int defaultAmount { get; private set; }

        /// <summary>
        /// A default of zero is treated as having no default value.
        /// </summary>
        public bool HasDefaultValue()
        {
            if (this.defaultAmount == 0)
            {
                return false;
            }

            return true;
        }
    }
}
