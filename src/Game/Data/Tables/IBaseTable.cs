/*
 * Contract for a table of BaseItem-derived items keyed by string uid. Items are filled from a
 * Catalog with a callback per parsed item, then looked up by uid or tag or listed by subtype,
 * either returned or appended to a caller's list.
 */
using System;
using System.Collections.Generic;

using Princess.Game.Data.Items;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Tables
{
	public interface IBaseTable<T> where T : BaseItem
	{
		string TableName { get; }
		void ParseJson ( Catalog jsonData, Action<BaseItem> itemCallback );
		void Init ();
		BaseItem GetItem ( string uid );
		bool TryGetItem ( string uid, out BaseItem item);
		bool Contains ( string uid );
		IEnumerable<T> GetItemsByTag ( string tag );
		IEnumerable<TItem> GetAllItems<TItem>( ) where TItem : T;
		void GetAllItems<TItem>( IList<TItem> allItems ) where TItem : T;
	}
}
