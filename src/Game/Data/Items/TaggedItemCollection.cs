using System.Collections;
using System.Collections.Generic;

using Princess.Utils;

namespace Princess.Game.Data.Items
{
	/// <summary>
	/// The game data items carrying Tag (e.g. "@MARKET") that are of type T, read from the
	/// GameData service each time it is enumerated (items tagged "@UNUSED" are left out by
	/// GameData). Without GameData or a Tag it is empty. Subclasses override Tag.
	/// </summary>
	public class TaggedItemCollection<T> : IEnumerable<T>
	{
		public virtual string Tag
		{
			get { return null; }
		}

		public IEnumerator<T> GetEnumerator()
		{
			string tag = Tag;
			GameData gameData = Service.Get<GameData>();
			if (gameData == null || string.IsNullOrEmpty(tag))
			{
				yield break;
			}
			foreach (BaseItem item in gameData.GetItemsByTag(tag))
			{
				if (item is T)
				{
					yield return (T)(object)item;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
