/*
 * Describes a resource with cost, difficulty, stack size and entry rate read from a catalog row.
 * It reports whether the resource is currently dropping and assigns it a rarity by comparing its
 * entry rate against constant thresholds.
 */
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Utils;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
	public class ResourceItem : GameItem
	{
		public string Cost { get; private set; }

		public float Difficulty { get; private set; }

		public int MaxStackSize { get; private set; }

		public int BaseRateOfEntry { get; private set; }

		public ResourceItem(Row row, Catalog catalog)
			: base(row, catalog)
		{
			// When the row has no cost, it defaults to "1*hard".
			Cost = row.TryGetString("cost", "1*hard");
			Difficulty = row.TryGetFloat("difficulty");
			MaxStackSize = row.TryGetInt("maxStackSize");
			BaseRateOfEntry = row.TryGetInt("rateOfEntry");
		}

		/// <summary>
		/// The resource is active only when it is not tied to an event or its event is active, and
		/// PlayerData also lists it as an active drop.
		/// </summary>
		public bool IsActiveDrop()
		{
			return (string.IsNullOrEmpty(EventUid) || IsAssociatedEventActive) && Service.Get<PlayerData>().IsActiveResourceDrop(Uid);
		}

		/// <summary>
		/// Checks thresholds in the order epic, rare, uncommon, common using strict greater-than,
		/// and the first one exceeded wins. A rate equal to the rare threshold is therefore not
		/// rare and moves on to the uncommon check. A rate above none of them is "guaranteed".
		/// </summary>
		public string GetRarity()
		{
			GameData gameData = Service.Get<GameData>();
			int intValue = gameData.GetItem<ConstantItem>("NORMALIZED_DROP_EPIC_THRESHOLD").IntValue;
			if (BaseRateOfEntry > intValue)
			{
				return "epic";
			}
			intValue = gameData.GetItem<ConstantItem>("NORMALIZED_DROP_RARE_THRESHOLD").IntValue;
			if (BaseRateOfEntry > intValue)
			{
				return "rare";
			}
			intValue = gameData.GetItem<ConstantItem>("NORMALIZED_DROP_UNCOMMON_THRESHOLD").IntValue;
			if (BaseRateOfEntry > intValue)
			{
				return "uncommon";
			}
			intValue = gameData.GetItem<ConstantItem>("NORMALIZED_DROP_COMMON_THRESHOLD").IntValue;
			if (BaseRateOfEntry > intValue)
			{
				return "common";
			}
			return "guaranteed";
		}
	}
}
