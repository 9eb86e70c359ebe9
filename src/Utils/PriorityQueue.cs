using System;
using System.Collections;
using System.Collections.Generic;

namespace Princess.Utils
{
	/// <summary>
	/// Min-priority queue of key/value pairs: Peek and Dequeue give the pair with the smallest key
	/// (by Comparer&lt;TKey&gt;.Default); pairs with equal keys come out in the order they went
	/// in. Enumerating walks a snapshot in that same order, so the queue may be changed meanwhile.
	/// </summary>
	public class PriorityQueue<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
	{
		private struct Node
		{
			public KeyValuePair<TKey, TValue> Pair;
			public long Sequence;
		}

		private readonly IComparer<TKey> comparer;
		private Node[] heap;
		private int count;
		private long nextSequence;

		public PriorityQueue() : this(16)
		{
		}

		public PriorityQueue(int capacity)
		{
			comparer = Comparer<TKey>.Default;
			heap = new Node[Math.Max(1, capacity)];
		}

		/// <summary>
		/// A copy holding the same pairs, in the same order, as other.
		/// </summary>
		public PriorityQueue(PriorityQueue<TKey, TValue> other)
		{
			if (other == null) { throw new ArgumentNullException("other"); }
			comparer = other.comparer;
			heap = new Node[Math.Max(1, other.heap.Length)];
			Array.Copy(other.heap, heap, other.count);
			count = other.count;
			nextSequence = other.nextSequence;
		}

		public int Count
		{
			get { return count; }
		}

		public bool IsEmpty
		{
			get { return count == 0; }
		}

		public void Enqueue(KeyValuePair<TKey, TValue> pair)
		{
			if (count == heap.Length)
			{
				Array.Resize(ref heap, heap.Length * 2);
			}
			heap[count] = new Node { Pair = pair, Sequence = nextSequence++ };
			count++;
			SiftUp(count - 1);
		}

		public void Enqueue(TKey key, TValue value)
		{
			Enqueue(new KeyValuePair<TKey, TValue>(key, value));
		}

		/// <summary>
		/// Same as Enqueue.
		/// </summary>
		public void Add(KeyValuePair<TKey, TValue> pair)
		{
			Enqueue(pair);
		}

		/// <summary>
		/// The pair with the smallest key, left in the queue; throws InvalidOperationException
		/// when the queue is empty.
		/// </summary>
		public KeyValuePair<TKey, TValue> Peek()
		{
			if (count == 0) { throw new InvalidOperationException("The priority queue is empty."); }
			return heap[0].Pair;
		}

		/// <summary>
		/// Removes and returns the pair with the smallest key; throws InvalidOperationException
		/// when the queue is empty.
		/// </summary>
		public KeyValuePair<TKey, TValue> Dequeue()
		{
			if (count == 0) { throw new InvalidOperationException("The priority queue is empty."); }
			KeyValuePair<TKey, TValue> top = heap[0].Pair;
			RemoveAt(0);
			return top;
		}

		/// <summary>
		/// Dequeue, giving only the value.
		/// </summary>
		public TValue DequeueValue()
		{
			return Dequeue().Value;
		}

		/// <summary>
		/// Removes the first pair (in queue order) whose key and value equal pair's; false when
		/// there is none.
		/// </summary>
		public bool Remove(KeyValuePair<TKey, TValue> pair)
		{
			EqualityComparer<TValue> valueComparer = EqualityComparer<TValue>.Default;
			int found = -1;
			for (int i = 0; i < count; i++)
			{
				if (comparer.Compare(heap[i].Pair.Key, pair.Key) == 0 && valueComparer.Equals(heap[i].Pair.Value, pair.Value))
				{
					if (found < 0 || heap[i].Sequence < heap[found].Sequence)
					{
						found = i;
					}
				}
			}
			if (found < 0)
			{
				return false;
			}
			RemoveAt(found);
			return true;
		}

		public void Clear()
		{
			Array.Clear(heap, 0, count);
			count = 0;
		}

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			Node[] snapshot = new Node[count];
			Array.Copy(heap, snapshot, count);
			Array.Sort(snapshot, Compare);
			for (int i = 0; i < snapshot.Length; i++)
			{
				yield return snapshot[i].Pair;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private int Compare(Node a, Node b)
		{
			int result = comparer.Compare(a.Pair.Key, b.Pair.Key);
			if (result != 0)
			{
				return result;
			}
			return a.Sequence.CompareTo(b.Sequence);
		}

		private void RemoveAt(int index)
		{
			count--;
			if (index != count)
			{
				heap[index] = heap[count];
				heap[count] = default(Node);
				if (index > 0 && Compare(heap[index], heap[(index - 1) / 2]) < 0)
				{
					SiftUp(index);
				}
				else
				{
					SiftDown(index);
				}
			}
			else
			{
				heap[count] = default(Node);
			}
		}

		private void SiftUp(int index)
		{
			Node node = heap[index];
			while (index > 0)
			{
				int parent = (index - 1) / 2;
				if (Compare(node, heap[parent]) >= 0)
				{
					break;
				}
				heap[index] = heap[parent];
				index = parent;
			}
			heap[index] = node;
		}

		private void SiftDown(int index)
		{
			Node node = heap[index];
			while (true)
			{
				int child = index * 2 + 1;
				if (child >= count)
				{
					break;
				}
				if (child + 1 < count && Compare(heap[child + 1], heap[child]) < 0)
				{
					child++;
				}
				if (Compare(heap[child], node) >= 0)
				{
					break;
				}
				heap[index] = heap[child];
				index = child;
			}
			heap[index] = node;
		}
	}
}
