/*
 * Keeps items in usage order: a linked list runs from most to least recently used, and a
 * dictionary maps each key, which the derived class supplies through KeyOf, to its list node. Add
 * and TryGetNode move an item to the front, while Contains, Remove and enumeration leave the order
 * alone. ShrinkTo evicts from the tail, so the least recently used items go first.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Jalnora.Common.Collections
{
	/// <summary>
	/// Set that maintains the least recently used items.
	/// To be used be the derived Collections
	/// </summary>
	/// <typeparam name="TKey">The key type</typeparam>
	public abstract class LRUCollection<TKey, TNode> : ICollection<TNode>
	{
		/// <summary>
		/// The front holds the most recently used node, and the tail is evicted first.
		/// </summary>
		private readonly LinkedList<TNode> m_List;
		/// <summary>
		/// Holds one entry per list node, so Count can come from here alone.
		/// </summary>
		private readonly IDictionary<TKey, LinkedListNode<TNode>> m_Values;

		protected abstract TKey KeyOf(TNode node);

		public LRUCollection()
			: this(0, EqualityComparer<TKey>.Default)
		{
		}

		public LRUCollection(int capacity, IEqualityComparer<TKey> comparer)
		{
			m_List = new LinkedList<TNode>();
			// A capacity of zero or less leaves sizing to the dictionary.
			m_Values = capacity > 0 ? new Dictionary<TKey, LinkedListNode<TNode>>(capacity, comparer) : new Dictionary<TKey, LinkedListNode<TNode>>(comparer);
		}

		public void Add(TNode node)
		{
			Add(KeyOf(node), node);
		}

		protected void Add(TKey key, TNode node)
		{
			LinkedListNode<TNode> lruNode;
			// An existing key has its value replaced and is promoted, so Count stays the same.
			if (!m_Values.TryGetValue(key, out lruNode))
			{
				m_Values.Add(key, m_List.AddFirst(node));
			}
			else
			{
				lruNode.Value = node;
				MoveToFirst(lruNode);
			}
		}

		private void MoveToFirst(LinkedListNode<TNode> value)
		{
			if (value != m_List.First)
			{
				m_List.Remove(value);
				m_List.AddFirst(value);
			}
		}

		public void Clear()
		{
			m_Values.Clear();
			m_List.Clear();
		}

		public bool Contains(TNode node)
		{
			// Only checks membership; unlike TryGetNode it does not promote the item.
			return ContainsKey(KeyOf(node));
		}

		protected bool ContainsKey(TKey key)
		{
			return m_Values.ContainsKey(key);
		}

		void ICollection<TNode>.CopyTo(TNode[] array, int arrayIndex)
		{
			if (array == null)
				throw new ArgumentNullException("array");
			// With Count 3 and array length 5, index 3 throws because 3 + 3 > 5.
			if (arrayIndex < 0 || arrayIndex + m_Values.Count > array.Length)
				throw new ArgumentOutOfRangeException("arrayIndex");
			foreach (var node in this)
				array[arrayIndex++] = node;
		}

		public int Count { get { return m_Values.Count; } }

		bool ICollection<TNode>.IsReadOnly { get { return false; } }

		public bool Remove(TNode node)
		{
			return RemoveKey(KeyOf(node));
		}

		protected bool RemoveKey(TKey key)
		{
			LinkedListNode<TNode> lruNode;
			if (!m_Values.TryGetValue(key, out lruNode))
				return false;

			m_List.Remove(lruNode);
			m_Values.Remove(key);
			return true;
		}

		public IEnumerator<TNode> GetEnumerator()
		{
			return m_List.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void ShrinkTo(int newSize, Func<TNode, bool> keepPredicate = null, Action<TNode> removed = null)
		{
			// Count 10 and newSize 7 give three items to discard.
			int toDiscard = Count - newSize;
			if (toDiscard <= 0)
				return;
			var node = m_List.Last;
			// Read before removal, since a removed node no longer links to its neighbours.
			var previous = node?.Previous;
			while (node != null && toDiscard > 0)
			{
				// Kept items are skipped without counting, so fewer than toDiscard may go if the
				// predicate keeps too many.
				if (keepPredicate == null || !keepPredicate(node.Value))
				{
					toDiscard--;
					if (removed != null)
						removed(node.Value);
					m_List.Remove(node);
					m_Values.Remove(KeyOf(node.Value));
				}
				node = previous;
				previous = node?.Previous;
			}
		}

		protected ICollection<TKey> Keys { get { return m_Values.Keys; } }

		protected bool TryGetNode(TKey key, out TNode node)
		{
			LinkedListNode<TNode> lruNode;
			if (m_Values.TryGetValue(key, out lruNode))
			{
				MoveToFirst(lruNode);
				node = lruNode.Value;
				return true;
			}
			node = default(TNode);
			return false;
		}
	}
}
