/*
 * Holds one table per item type, keyed by the item's Type, plus a map from each uid to the Type of
 * the table that parsed it, so items can be found by uid alone. The calls run in order: Load one
 * or more times feeds JSON into a shared Catalog and sets up or merges the StringData service;
 * ProcessCatalog makes each table parse that catalog, fills the uid map and drops the catalog;
 * Init then initializes every table. After that, the lookup methods query the tables. The reward
 * methods parse reward strings and apply them to PlayerData scalars, and the construction patch
 * loader counts down content groups before it fires one callback.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Boomlagoon.JSON;
using Princess.Game;
using Princess.Game.Data.Items;
using Princess.Game.Data.Tables;
using Princess.Game.Player;
using Princess.Game.Player.Scalar;
using Princess.Game.Player.Module;
using Princess.Utils;
using Princess.Utils.MetaData;
using Princess.Utils.Diagnostics;
using Princess.Utils.Network;

namespace Princess.Game.Data
{
	public class GameData
	{
		// A Dictionary of tables by item type.
		private Dictionary<Type, BaseTable<BaseItem>> allTables;
		/// <summary>
		/// Filled only inside ProcessCatalog, so the uid-only lookups (TryGetItem(string, out
		/// BaseItem) and GetItem(string)) find nothing before it runs.
		/// </summary>
		private Dictionary<string, Type> itemTypeMap;
		
		/// <summary>
		/// Created on demand by Load and set to null by ProcessCatalog, so the next Load after
		/// processing starts a fresh catalog.
		/// </summary>
		private Catalog catalog;

		/// <summary>
		/// ADD and SET share the values of Add and Assign, so a comparison against either name
		/// matches both.
		/// </summary>
		public enum ScalarOperation
		{
			Add,	// "2*soft" or "soft"
			Assign,	// "1=health"
			ADD = Add,
			SET = Assign
		}

		public GameData ()
		{
			InitializeTables ();
		}

		/// <summary>
		/// The key is typeof(TItem), which is what every typed accessor below looks up; registering
		/// the same item type twice makes Dictionary.Add throw.
		/// </summary>
		private void AddTable<TItem, TTable> ()
			where TItem : BaseItem 
			where TTable : BaseTable<BaseItem>, new()
		{
			allTables.Add (typeof(TItem), new TTable ());
		}
		
		/// <summary>
		/// Any item type not registered here makes indexer-based accessors (GetItem&lt;T&gt;,
		/// TryGetItem&lt;T&gt;, TableContains&lt;T&gt;) throw KeyNotFoundException, while
		/// TryGetValue-based ones return nothing.
		/// </summary>
		private void InitializeTables ()
		{
			itemTypeMap = new Dictionary<string, Type> ();
			allTables = new Dictionary<Type, BaseTable<BaseItem>> ();
			this.AddTable<CharacterAnimationOverrideItem, CharacterAnimationOverrideTable>();
			this.AddTable<CharacterItem, CharacterTable>();
			this.AddTable<CharacterLevelGraduationItem, CharacterLevelGraduationTable>();
			this.AddTable<CharacterTaskAnimationItem, CharacterTaskAnimationTable>();
			this.AddTable<CharacterUnlockItem, CharacterUnlockTable>();
			this.AddTable<ChunkItem, ChunkTable>();
			this.AddTable<ConstantItem, ConstantTable>();
			this.AddTable<ContentGroupItem, ContentGroupTable>();
			this.AddTable<ConversationItem, ConversationTable>();
			this.AddTable<ConversationCharacterItem, ConversationCharacterTable>();
			this.AddTable<DailyObjectiveItem, DailyObjectiveTable>();
			this.AddTable<EntityItem, EntityTable>();
			this.AddTable<EventGraduationItem, EventGraduationTable>();
			this.AddTable<FacadeItem, FacadeTable>();
			this.AddTable<InAppPurchaseItem, InAppPurchaseTable>();
			this.AddTable<LevelGraduationItem, LevelGraduationTable>();
			this.AddTable<LocationItem, LocationTable>();
			this.AddTable<LocalizationItem, LocalizationTable>();
			this.AddTable<LocalNotificationItem, LocalNotificationTable>();
			this.AddTable<MovieItem, MovieTable>();
			this.AddTable<OutfitItem, OutfitTable>();
			this.AddTable<PathTypeItem, PathTypeTable>();
			this.AddTable<PlayerScalarItem, PlayerScalarTable>();
			this.AddTable<PopupItem, PopupTable>();
			this.AddTable<QuestItem, QuestTable>();
			this.AddTable<QuestChainItem, QuestChainTable>();
			this.AddTable<ResourceItem, ResourceTable>();
			this.AddTable<SaleItem, SalesTable>();
			this.AddTable<SalesPromotionItem, SalesPromotionsTable>();
			this.AddTable<SpawnerItem, SpawnerTable>();
			this.AddTable<SpawnableItem, SpawnableTable>();
			this.AddTable<SpeedUpCostItem, SpeedUpCostTable>();
			this.AddTable<SubtitleItem, SubtitleTable>();
			this.AddTable<TaskItem, TaskTable>();
			this.AddTable<TaskAnimationItem, TaskAnimationTable>();
			this.AddTable<WeightedRewardItem, WeightedRewardsTable>();
			this.AddTable<WorldEventItem, WorldEventTable>();
			this.AddTable<WorldEventPhaseItem, WorldEventPhaseTable>();
		}
		
		/// <summary>
		/// Always returns true.
		/// </summary>
		public bool Load (string json)
		{
			if (catalog == null)
				catalog = new Catalog ();
			
			catalog.AssetSuccess(json);

			// Only create the StringData service once - after that, just 
			// merge catalogs.
			if (!Service.IsSet<StringData>()) 
			{
				Service.Set<StringData>(new StringData(new StringsTable(catalog)));
			}
			else
			{
				Service.Get<StringData>().MergeData(catalog);
			}
			
			return true;
		}

		/// <summary>
		/// Must follow Load, because it nulls the catalog at the end and a second call without
		/// another Load hands the tables a null catalog. For each item a table parses, the callback
		/// records uid to table key with Dictionary.Add, which throws if the same uid comes up
		/// twice, even in two different tables.
		/// </summary>
		public void ProcessCatalog()
		{
			// Parse and load each table
			foreach (var tablePair in allTables)
			{
				tablePair.Value.ParseJson(catalog, 
					item => itemTypeMap.Add(item.Uid, tablePair.Key));
			}

			catalog = null;
		}
		
		/// <summary>
		/// Runs after ProcessCatalog and calls Init on each table in the dictionary's enumeration
		/// order.
		/// </summary>
		public void Init ()
		{
			foreach (var table in allTables)
				table.Value.Init ();
		}

		/// <summary>
		/// Event items come from the world event module by eventLevelOffset and stay null if
		/// GamePlayer or the module is missing. Other items come from the level graduation table,
		/// with relativeLevel clamped there. No result flag is returned, so callers must check
		/// graduationItem for null.
		/// </summary>
		public void TryGetGraduationItem(int relativeLevel, int eventLevelOffset, bool isActiveEventItem, out GraduationItem graduationItem)
		{
			graduationItem = null;
			if (isActiveEventItem)
			{
				var gamePlayer = Service.Get<GamePlayer>();
				if (gamePlayer!=null)
				{
					var worldEventModule = gamePlayer.GetModule<WorldEventModule>();
					if (worldEventModule!=null)
						graduationItem = worldEventModule.GetEventGraduationItem(eventLevelOffset);
				}
			}
			else
			{
				LevelGraduationItem levelItem;
				TryGetLevelGraduationData(relativeLevel, out levelItem);
				graduationItem = levelItem;
			}
		}

		/// <summary>
		/// Clamps the level into the table's range before it builds the uid "_" + level, so
		/// out-of-range levels resolve to the edge entry. For a range of 1 to 50, a level of 72
		/// looks up "_50" and a level of 0 looks up "_1".
		/// </summary>
		public bool TryGetLevelGraduationData (int level, out LevelGraduationItem levelItem)
		{
			var table = (LevelGraduationTable)allTables[typeof (LevelGraduationItem)];

			level = UnityEngine.Mathf.Clamp (level, table.MinLevelData, table.MaxLevelData);
			string uid = string.Format ("_{0}", level.ToString ());
			return TryGetItem<LevelGraduationItem> (uid, out levelItem);
		}
		
		/// <summary>
		/// Product-id and per-character lookups live on the specialized tables, so these cast the
		/// stored base table to its concrete type.
		/// </summary>
		public bool TryGetInAppPurchaseItemWithProductId (string productId, out InAppPurchaseItem iapItem)
		{
			var table = (InAppPurchaseTable)allTables[typeof(InAppPurchaseItem)];
			return table.TryGetItemWithProductId(productId, out iapItem);
		}

		public CharacterUnlockItem GetCharacterUnlockItem(string characterUid)
		{
			var table = (CharacterUnlockTable)allTables[typeof(CharacterUnlockItem)];
			return table.GetItemForCharacter(characterUid);
		}

		/// <summary>
		/// T must be the exact registered item type, not a base class, because the table is found
		/// by typeof(T). A null uid throws InvalidUidException.
		/// </summary>
		public virtual T GetItem<T> (string uid) where T : BaseItem
		{
			if (uid == null)
				throw new InvalidUidException (uid);

			var table = allTables[typeof (T)];

			return (T)table.GetItem (uid);
		}

        /// <summary>
        /// Finds the table through itemTypeMap, so the caller need not know the type. It returns
        /// false for a null uid or for a uid that ProcessCatalog never recorded.
        /// </summary>
        public virtual bool TryGetItem(string uid, out BaseItem item)
        {
            item = null;
            if(uid == null)
                return false;
            Type entryType;
            if(!itemTypeMap.TryGetValue (uid, out entryType))
                return false;

            var table = allTables[entryType];
            return table.TryGetItem(uid, out item);
        }

        /// <summary>
        /// Searches only T's table and returns false for a null uid, a failed lookup or a null
        /// item.
        /// </summary>
        public virtual bool TryGetItem<T>(string uid, out T item) where T : BaseItem
        {
            if (uid == null)
            {
                item = null;
				return false;
            }

            var table = allTables[typeof(T)];
			BaseItem gameItem;
            bool retval = table.TryGetItem(uid, out gameItem);
			item = gameItem as T;
			return retval && gameItem != null;
        }

		/// <summary>
		/// A null or empty uid returns false without touching the table.
		/// </summary>
		public bool TableContains<T>(string uid)
			where T : BaseItem
		{
			if (string.IsNullOrEmpty(uid))
			{
				return false;
			}
			var table = allTables[typeof(T)];
			return table.Contains(uid);
		}
        
		/// <summary>
		/// Throws InvalidUidException both for a null uid and for a uid missing from itemTypeMap.
		/// </summary>
		public virtual BaseItem GetItem (string uid)
		{
            if (uid == null)
                throw new InvalidUidException (uid);

            Type entryType;
            if(!itemTypeMap.TryGetValue (uid, out entryType))
                throw new InvalidUidException (uid);
            
			var table = allTables[entryType];
			
			return table.GetItem (uid);
		}

		/// <summary>
		/// Yields null instead of throwing when the item exists but is not a TItemType; unknown
		/// uids still throw through GetItem.
		/// </summary>
		public TItemType GetItemAs<TItemType>(string uid) where TItemType : BaseItem
		{
			return GetItem (uid) as TItemType;
		}
        
		public virtual IEnumerable<BaseItem> GetItemsByTag (string tag)
		{
			return allTables.SelectMany (tablePair => tablePair.Value.GetItemsByTag(tag)).Where (item => !item.HasTag("@UNUSED"));
		}

		public virtual IEnumerable<BaseItem> GetItemsByEvent (string eventUid)
		{
			return allTables.SelectMany (tablePair => tablePair.Value.GetItemsByEvent(eventUid));
		}

        /// <summary>
        /// Returns an empty sequence when T has no table of its own.
        /// </summary>
        public virtual IEnumerable<T> GetItemsOfTypeByEvent<T>(string eventUid) where T : GameItem
        {
            BaseTable<BaseItem> table;
            if (!allTables.TryGetValue(typeof(T), out table))
                return Enumerable.Empty<T>();
            
            return table.GetItemsOfTypeByEvent<T>(eventUid);
        }

		/// <summary>
		/// Scans every table for TItemType items, unlike GetItemsByType, which reads only T's own
		/// table.
		/// </summary>
		public virtual IEnumerable<TItemType> GetItemsAs<TItemType> ()
			where TItemType : BaseItem
		{
			return allTables.SelectMany(tablePair => tablePair.Value.GetAllItems<TItemType>());
		}

		public virtual IEnumerable<T> GetItemsByType<T> () where T : BaseItem
		{
			BaseTable<BaseItem> table;
			if (allTables.TryGetValue (typeof(T), out table))
				return table.GetAllItems<T>();

			return Enumerable.Empty<T>();
		}

		/// <summary>
		/// Appends into the caller's list and leaves it untouched when TItem has no table.
		/// </summary>
		public virtual void GetItemsByType<TItem> (IList<TItem> allItems) where TItem : BaseItem
		{
			BaseTable<BaseItem> table;
			if (allTables.TryGetValue (typeof(TItem), out table))
				table.GetAllItems(allItems);
		}

		/// <summary>
		/// A reward with "=" is an assignment, and one without it is split on "*". "1=health" gives
		/// 1, health, Assign; "2*soft" gives 2, soft, Add; "soft" gives 1, soft, Add. Other shapes
		/// such as "a=b=c" or "1*2*x" throw InvalidOperationException, a non-numeric count throws
		/// from Convert.ToInt32, and a null reward fails at Contains. The method never returns
		/// false.
		/// </summary>
		public static bool ParseReward (string reward, out int amount, out string uid, out ScalarOperation op)
		{
			amount = 0;
			uid = reward;
			op = ScalarOperation.Add;
			
			if (reward.Contains ("="))
			{
				string[] assignValues = reward.Split ('=');
				if (assignValues.Length == 2)
				{
					amount = Convert.ToInt32 (assignValues[0]);
					uid = assignValues[1];
					op = ScalarOperation.Assign;
					return true;
				}
			}
            else
            {
				string[] values = reward.Split ('*');
				if (values.Length == 1)
				{
					amount = 1;
					uid = values[0];
					op = ScalarOperation.Add;
					return true;
				}
				if (values.Length == 2)
				{
					amount = Convert.ToInt32 (values[0]);
					uid = values[1];
					op = ScalarOperation.Add;
					return true;
				}
            }
			
			throw new InvalidOperationException(string.Format("Bad format for reward: {0}", reward));
		}
		
		/// <summary>
		/// Add rewards change the scalar by the amount and Assign rewards set it. Parse errors
		/// propagate as exceptions, and the method otherwise always returns true.
		/// </summary>
		public virtual bool GiveReward (string reward, bool withServerAuthority = false)
		{
			int amount;
			string uid;
			ScalarOperation op;
			
			ParseReward (reward, out amount, out uid, out op);
			if (op == ScalarOperation.Add)
			{
				Service.Get<Player.PlayerData> ().ModifyScalar (uid, amount, withServerAuthority:withServerAuthority);
			}
			else if (op == ScalarOperation.Assign)
			{
				Service.Get<Player.PlayerData> ().SetScalar (uid, amount, withServerAuthority: withServerAuthority);
			}
			
			return true;
		}
		
		/// <summary>
		/// The item uid and amount pass straight to ModifyScalar without reward-string parsing.
		/// </summary>
		public virtual bool GiveItem (string item, int amount)
		{
			Service.Get<Player.PlayerData>().ModifyScalar(item, amount);
			
			return true;
		}
		
		/// <summary>
		/// Rewards apply in sequence order; an exception from one stops the rest, and the earlier
		/// ones stay applied.
		/// </summary>
		public virtual bool GiveRewards (IEnumerable<string> rewards, bool withServerAuthority = false)
		{
			foreach (var r in rewards)
				GiveReward(r, withServerAuthority);
		
			return true;
		}

		/// <summary>
		/// Returns false only when no PlayerData service is set. Add rewards subtract their amount,
		/// so "2*soft" becomes ModifyScalar("soft", -2). Assign rewards zero the scalar whatever
		/// their amount, so "5=health" becomes SetScalar("health", 0).
		/// </summary>
		public virtual bool TakeReward (string reward, bool withServerAuthority = false)
		{
			var data = Service.Get<Player.PlayerData> ();
			if (data == null)
				return false;
			
			int amount;
			string uid;
			ScalarOperation op;
			
			ParseReward (reward, out amount, out uid, out op);
			
			int delta = -amount;
			if (op == ScalarOperation.Add)
			{
				data.ModifyScalar (uid, delta, withServerAuthority: withServerAuthority);
			}
			else if (op == ScalarOperation.Assign)
			{
				data.SetScalar (uid, 0, withServerAuthority: withServerAuthority);
			}
			
			return true;
		}
		
		/// <summary>
		/// Subtracts the amount directly with no reward parsing; returns false only when PlayerData
		/// is missing.
		/// </summary>
		public virtual bool TakeItem (string item, int amount)
		{
			var data = Service.Get<PlayerData> ();
			if (data == null)
				return false;
			
			int delta = -amount;
			data.ModifyScalar (item, delta);
			
			return true;
		}
		
		/// <summary>
		/// Ignores each TakeReward result and always returns true.
		/// </summary>
		public virtual bool TakeRewards (IEnumerable<string> rewards, bool withServerAuthority = false)
		{
			foreach (var r in rewards)
				TakeReward (r, withServerAuthority);
			
			return true;
		}

		/// <summary>
		/// These three generator lookups each cast the stored table to its concrete type and
		/// delegate to it.
		/// </summary>
		public IEnumerable<BaseItem> GetTaskResourceGenerators (string resourceUid)
		{
			var table = (TaskTable)allTables[typeof(TaskItem)];
			return table.GetResourceGenerators (resourceUid);
		}

		public IEnumerable<BaseItem> GetEntityResourceGenerators (string resourceUid)
		{
			var table = (EntityTable)allTables[typeof(EntityItem)];
			return table.GetResourceGenerators (resourceUid);
		}

		public IEnumerable<BaseItem> GetFacadeResourceGenerators (string resourceUid)
		{
			var table = (FacadeTable)allTables[typeof(FacadeItem)];
			return table.GetResourceGenerators (resourceUid);
		}

		public EntityItem GetCharacterGenerator (string characterUid)
		{
			var table = (EntityTable)allTables[typeof(EntityItem)];
			return table.GetCharacterGenerator (characterUid);
		}

		/// <summary>
		/// True for any uid other than "xp", "hard" and "soft", including null.
		/// </summary>
		public bool IsGeneratorResource (string resourceUid)
		{
			return (resourceUid != "xp") && (resourceUid != "hard") && (resourceUid != "soft");
		}

		/// <summary>
		/// These three constant getters fall back to 0f, 0 or an empty string when the constant is
		/// missing or constId is null.
		/// </summary>
		public float GetConstantItemFloat (string constId)
		{
			ConstantItem constItem;
			if (TryGetItem<ConstantItem>(constId, out constItem))
			{
				return constItem.FloatValue;
			}
			return 0f;
		}
		
		public int GetConstantItemInt (string constId)
		{
			ConstantItem constItem;
			if (TryGetItem<ConstantItem>(constId, out constItem))
			{
				return constItem.IntValue;
			}
			return 0;
		}
		
		public string GetConstantItemString (string constId)
		{
			ConstantItem constItem;
			if (TryGetItem<ConstantItem>(constId, out constItem))
			{
				return constItem.Value;
			}
			return string.Empty;
		}

		/// <summary>
		/// Shared by LoadAllConstructionPatchAssets and its completion handler, so only one batch
		/// load can be tracked at a time: a second call overwrites both values.
		/// </summary>
		private System.Action OnAllAssetsLoaded;
		private int contentGroupsToLoad;

		/// <summary>
		/// The counter is set before any load starts, so a group that completes at once still
		/// decrements from the full total. With 3 groups the counter starts at 3, and the third
		/// completion brings it to 0 and fires the callback. With no groups, it logs an error and
		/// calls the callback at once.
		/// </summary>
		public void LoadAllConstructionPatchAssets(System.Action OnAllAssetsLoaded = null)
		{
			this.OnAllAssetsLoaded = OnAllAssetsLoaded;

			var contentGroupItems = GetItemsByType<ContentGroupItem> ();
			contentGroupsToLoad = contentGroupItems.Count();
			if (contentGroupsToLoad == 0)
			{
				Log.Error("No content groups");
				if (OnAllAssetsLoaded != null)
					OnAllAssetsLoaded();
			}
			else
			{
				foreach (ContentGroupItem item in contentGroupItems)
				{
					item.LoadConstructionPatchAssets(OnContentGroupAssetsLoaded);
				}
			}
		}

		/// <summary>
		/// Fires the callback only when the count lands exactly on zero; completions after that
		/// drive it negative without firing again.
		/// </summary>
		void OnContentGroupAssetsLoaded()
		{
			contentGroupsToLoad--;

			if (contentGroupsToLoad == 0)
			{
				if ( OnAllAssetsLoaded != null )
					OnAllAssetsLoaded();
			}
		}
	}
}
