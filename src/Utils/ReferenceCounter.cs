using System.Collections;
using System.Collections.Generic;

namespace Princess.Utils
{
	/// <summary>
	/// Counts references per item. Enumerates (item, count) pairs; Count is the number of
	/// distinct items held. A null item is ignored.
	/// </summary>
	public class ReferenceCounter<T> : IEnumerable<KeyValuePair<T, int>>
	{
		private readonly Dictionary<T, int> references = new Dictionary<T, int>();

		public int Count
		{
			get { return references.Count; }
		}

		/// <summary>
		/// Adds one reference and returns the item's new count.
		/// </summary>
		public int Add(T item)
		{
			if (item == null)
			{
				return 0;
			}
			int count;
			references.TryGetValue(item, out count);
			count++;
			references[item] = count;
			return count;
		}

		/// <summary>
		/// Drops one reference; the item is forgotten when its count reaches zero. Returns false,
		/// changing nothing, for an item that has no reference.
		/// </summary>
		public bool Remove(T item)
		{
			if (item == null)
			{
				return false;
			}
			int count;
			if (!references.TryGetValue(item, out count) || count <= 0)
			{
				return false;
			}
			count--;
			if (count > 0)
			{
				references[item] = count;
			}
			else
			{
				references.Remove(item);
			}
			return true;
		}

		/// <summary>
		/// The item's count, 0 when it has none.
		/// </summary>
		public int NumReferences(T item)
		{
			if (item == null)
			{
				return 0;
			}
			int count;
			references.TryGetValue(item, out count);
			return count;
		}

		public void Clear()
		{
			references.Clear();
		}

		public IEnumerator<KeyValuePair<T, int>> GetEnumerator()
		{
			return references.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
