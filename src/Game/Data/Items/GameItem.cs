/*
 * Base for catalog items loaded from data rows: the constructor copies shared columns such as
 * tags, icon, unlock level, content group and event ids, and the properties combine them with live
 * player state. Title and Description are localized through StringData on every read. Content
 * group and event state come from player scalars and the world event module, and they feed
 * RelativeUnlockLevel, IsHidden and the active or inactive event checks. The market helpers work
 * only when the concrete item also implements IMarketItem and change player scalars directly.
 */
using Princess.Game.BILogging;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.MetaData;
using System.Collections.Generic;
using UnityEngine;

namespace Princess.Game.Data.Items
{
	public abstract class GameItem : BaseItem
	{
		private List<string> tags;
		private string title;
		private string description;

		protected bool disabled = false;

		protected GameItem ()
		{
		}

		/// <summary>
		/// Reads the common columns; the assignment to ContentGroup goes through a virtual property
		/// that a subclass may override with its own getter.
		/// </summary>
		protected GameItem (Row row, Catalog catalog) : base(row, catalog)
		{
			this.tags = row.TryGetArrayOfStrings("tags");
			this.Icon = row.TryGetString("icon");
			this.UnlockLevel = row.TryGetInt("unlockLevel");
			this.ContentGroup = row.TryGetString("contentGroup");
			this.EntityType = row.TryGetString("entityType");
			this.Title = row.TryGetString("title");
			this.Description = row.TryGetString("description");
			this.EventUid = row.TryGetString("event");
			this.EventPhaseUid = row.TryGetString("eventPhase");
		}

		/// <summary>
		/// Stores the string key and returns the localized text, looked up again on each read.
		/// </summary>
		public string Title {
			get { return Service.Get<StringData>().GetString(this.title); }
			private set { this.title = value; }
		}

		public string Description {
			get { return Service.Get<StringData>().GetString(this.description); }
			private set { this.description = value; }
		}

		public string Icon { get; private set; }

		public int UnlockLevel { get; private set; }

		public virtual string ContentGroup { get; private set; }

		public string EntityType { get; private set; }

		public bool IsContentGroupUnlocked { get { return ContentGroupUnlockLevel > 0; } }

		/// <summary>
		/// Returns 1 for an item without a content group; otherwise the player's scalar for the
		/// group, with zero or negative values returned as 0, which means locked.
		/// </summary>
		public int ContentGroupUnlockLevel {
			get {
				if (string.IsNullOrEmpty(ContentGroup))
				{
					return 1;
				}

				int level = Service.Get<PlayerData>().GetScalar(ContentGroup);
				if (level > 0)
				{
					return level;
				}
				return 0;
			}
		}

		/// <summary>
		/// Adds the group's unlock level to the item's own level; for example UnlockLevel 3 with a
		/// group scalar of 2 gives 5, a locked group gives 0, and an item without a group gives 3.
		/// </summary>
		public int RelativeUnlockLevel {
			get {
				// If they can't unlock this item then return 0 so it won't show up in the market
				int result = UnlockLevel;

				// Add upgrade level if it is tied to an upgrade
				if (!string.IsNullOrEmpty(ContentGroup))
				{
					if (IsContentGroupUnlocked)
					{
						result += ContentGroupUnlockLevel;
					}
					else
					{
						return 0;
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Hidden only if the content group resolves to a ContentGroupItem marked hidden; a missing
		/// group, missing GameData or unknown uid gives false.
		/// </summary>
		public bool ContentGroupHidden {
			get {
				if (!string.IsNullOrEmpty(ContentGroup))
				{
					GameData gameData = Service.Get<GameData>();
					ContentGroupItem upgradeItem;
					if (gameData != null && gameData.TryGetItem(ContentGroup, out upgradeItem))
					{
						return upgradeItem.Hidden;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Event uid while the item's event is the active world event, otherwise the content group;
		/// used as the analytics group.
		/// </summary>
		public string GetEventOrContentGroup { get { return IsActiveEventItem ? EventUid : ContentGroup; } }

		/// <summary>
		/// Tint of the content group, or white when there is no group or it cannot be resolved.
		/// </summary>
		public Color ContentGroupColor {
			get {
				if (!string.IsNullOrEmpty(ContentGroup))
				{
					GameData gameData = Service.Get<GameData>();
					ContentGroupItem contentGroupItem;
					if (gameData != null && gameData.TryGetItem(ContentGroup, out contentGroupItem))
					{
						return contentGroupItem.StitchTint;
					}
				}

				return Color.white;
			}
		}

		public virtual string EventUid { get; protected set; }

		public virtual bool IsEventItem { get { return !string.IsNullOrEmpty(EventUid); } }

		public virtual string EventPhaseUid { get; private set; }

		/// <summary>
		/// Treated as unlocked when no phase is set or PlayerData is missing; otherwise the phase
		/// scalar must be above zero.
		/// </summary>
		public virtual bool IsRequiredEventPhaseUnlocked
		{
			get
			{
				if (string.IsNullOrEmpty(EventPhaseUid))
				{
					return true;
				}

				PlayerData playerData = Service.Get<PlayerData>();
				if (playerData == null)
				{
					return true;
				}

				return (playerData.GetScalar(EventPhaseUid) > 0);
			}
		}

		/// <summary>
		/// Compares the active world event's uid with EventUid; false when the player, the module
		/// or the active event is missing.
		/// </summary>
		public bool IsAssociatedEventActive
		{
			get
			{
				GamePlayer player = Service.Get<GamePlayer>();
				if (player == null)
				{
					return false;
				}

				WorldEventModule worldEventModule = player.GetModule<WorldEventModule>();
				if (worldEventModule == null || worldEventModule.ActiveEvent == null)
				{
					 return false;
				}

				return worldEventModule.ActiveEvent.Uid == EventUid;
			}
		}

		/// <summary>
		/// Both this and IsInactiveEventItem are false for an item with no event uid, so a
		/// non-event item is neither active nor inactive.
		/// </summary>
		public bool IsActiveEventItem { get { return IsEventItem && IsAssociatedEventActive; } }

		public bool IsInactiveEventItem { get { return IsEventItem && !IsAssociatedEventActive; } }

		public bool IsDisabled { get { return this.disabled || HasTag("@UNUSED"); } }

		/// <summary>
		/// An active event item stays visible even when its content group is hidden.
		/// </summary>
		public bool IsHidden
		{
			get
			{
				if (ContentGroupHidden && !this.IsActiveEventItem)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Only an EntityItem can be in storage; any other item, or a missing player or storage
		/// module, gives false.
		/// </summary>
		public bool InStorage
		{
			get
			{
				GamePlayer player = Service.Get<GamePlayer>();
				if (player != null)
				{
					StorageModule storageModule = player.GetModule<StorageModule>();
					EntityItem entityItem = this as EntityItem;
					
					if (storageModule != null && entityItem != null)
					{
						return storageModule.IsInStorage(entityItem);
					}
				}
				return false;
			}
		}

		/// <summary>
		/// False when the row had no tags or an empty tag list.
		/// </summary>
		public override bool HasTag (string tag)
		{
			return this.tags != null && this.tags.Count > 0 && this.tags.Contains(tag);
		}

		public int PlayerItemCount
		{
			get {
				return Service.Get<PlayerData>().GetScalar(Uid);
			}
		}

		/// <summary>
		/// For a market item: an empty cost is always buyable, an entity held in storage is buyable
		/// regardless of cost or lock, and otherwise the player needs the full cost and the item
		/// must be unlocked.
		/// </summary>
		protected bool CanBuyFromMarket()
		{
			IMarketItem marketItem = this as IMarketItem;
			if (marketItem == null)
			{
				return false;
			}

			if (marketItem.Cost.Count == 0)
			{
				return true;
			}

			PlayerData player = Service.Get<PlayerData>();
			if (player == null)
			{
				return false;
			}

			GamePlayer gamePlayer = Service.Get<GamePlayer>();
			if (gamePlayer != null)
			{
				StorageModule storageModule = gamePlayer.GetModule<StorageModule>();
				EntityItem item = marketItem as EntityItem;
				if (storageModule != null && item != null && storageModule.IsInStorage(item))
				{
					return true;
				}
			}

			bool hasCost = player.Has(marketItem.Cost);
			bool isUnlocked = !marketItem.IsLocked;

			return (hasCost && isUnlocked);
		}

		/// <summary>
		/// Pays the cost through PayCostIfPossible and adds one to the item's scalar only if
		/// payment succeeded; this method does not check CanBuyFromMarket.
		/// </summary>
		protected void BuyFromMarket()
		{
			IMarketItem marketItem = this as IMarketItem;
			if (marketItem == null)
			{
				return;
			}

			PlayerData player = Service.Get<PlayerData>();

			if (player.PayCostIfPossible(marketItem.Cost))
			{
				player.ModifyScalar(marketItem.Uid, 1, null, false);
			}
		}

		/// <summary>
		/// Sellable only when the item has a sell price and the player holds at least some of it.
		/// </summary>
		protected bool CanSellToMarket()
		{
			IMarketItem marketItem = this as IMarketItem;
			if (marketItem == null)
			{
				return false;
			}

			if (marketItem.SellPrice.Count == 0)
			{
				return false;
			}

			return Service.Get<PlayerData>().Has(marketItem.Uid);
		}

		/// <summary>
		/// Removes one of the item and adds the SellPrice entries with an amount argument of 1,
		/// only while the player still has the item.
		/// </summary>
		protected void SellToMarket()
		{
			IMarketItem marketItem = this as IMarketItem;
			if (marketItem == null)
			{
				return;
			}

			PlayerData player = Service.Get<PlayerData>();

			if (player.Has(marketItem.Uid))
			{
				player.ModifyScalar(marketItem.Uid, -1, null, false);
				player.ModifyScalar(marketItem.SellPrice, 1, null, false);
			}
		}

		/// <summary>
		/// Does nothing in the base class; items that support guiding override it.
		/// </summary>
		public virtual void GuideTo(bool simulateClick = true)
		{
		}
	}
}
