using System.Collections.Generic;

namespace Princess.Utils
{
	/// <summary>
	/// Creates Tuple&lt;T1, T2&gt; values with the type arguments inferred.
	/// </summary>
	public static class Tuple
	{
		public static Tuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2)
		{
			return new Tuple<T1, T2>(item1, item2);
		}
	}

	/// <summary>
	/// An immutable pair; two tuples are equal when both items are equal.
	/// </summary>
	public class Tuple<T1, T2>
	{
		public T1 Item1 { get; private set; }
		public T2 Item2 { get; private set; }

		public Tuple(T1 item1, T2 item2)
		{
			Item1 = item1;
			Item2 = item2;
		}

		public override bool Equals(object obj)
		{
			Tuple<T1, T2> other = obj as Tuple<T1, T2>;
			if (other == null)
			{
				return false;
			}
			return EqualityComparer<T1>.Default.Equals(Item1, other.Item1)
				&& EqualityComparer<T2>.Default.Equals(Item2, other.Item2);
		}

		public override int GetHashCode()
		{
			int hash1 = Item1 == null ? 0 : EqualityComparer<T1>.Default.GetHashCode(Item1);
			int hash2 = Item2 == null ? 0 : EqualityComparer<T2>.Default.GetHashCode(Item2);
			return (hash1 * 397) ^ hash2;
		}

		public override string ToString()
		{
			return string.Format("({0}, {1})", Item1, Item2);
		}
	}
}
