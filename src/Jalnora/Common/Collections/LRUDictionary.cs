/*
 * Exposes the usage-ordered collection as a dictionary keyed by each pair's Key. Reading through
 * TryGetValue or the indexer promotes the entry, and setting the indexer or calling Add inserts or
 * overwrites.
 */
using System.Linq;
using System.Collections.Generic;


namespace Jalnora.Common.Collections
{
	/// <summary>
	/// Dictionary that maintains the least recently used items
	/// </summary>
	/// <typeparam name="TKey"></typeparam>
	/// <typeparam name="TValue"></typeparam>
	public sealed class LRUDictionary<TKey, TValue> : LRUCollection<TKey, KeyValuePair<TKey, TValue>>, IDictionary<TKey, TValue>
	{
		protected override TKey KeyOf(KeyValuePair<TKey, TValue> node)
		{
			return node.Key;
		}

		public LRUDictionary()
		{
		}

		public LRUDictionary(int capacity, IEqualityComparer<TKey> comparer)
			: base(capacity, comparer)
		{
		}

		public TValue this[TKey key]
		{
			get
			{
				TValue value;
				if (!TryGetValue(key, out value))
					throw new KeyNotFoundException();
				return value;
			}
			set { Add(key, value); }
		}
		/// <summary>
		/// Keys come in dictionary order, not usage order.
		/// </summary>
		public new ICollection<TKey> Keys { get { return base.Keys; } }

		/// <summary>
		/// Builds a new read-only list on each call, in most-recent-first order.
		/// </summary>
		public ICollection<TValue> Values { get { return this.Select(pair => pair.Value).ToList().AsReadOnly(); } }

		/// <summary>
		/// Unlike Dictionary.Add, a duplicate key overwrites the value and promotes the entry
		/// instead of throwing.
		/// </summary>
		public void Add(TKey key, TValue value)
		{
			Add(key, new KeyValuePair<TKey, TValue>(key, value));
		}

		public bool ContainsKey(TKey key)
		{
			return base.ContainsKey(key);
		}

		public bool Remove(TKey key)
		{
			return RemoveKey(key);
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			KeyValuePair<TKey, TValue> nodeValue;
			if (TryGetNode(key, out nodeValue))
			{
				value = nodeValue.Value;
				return true;
			}
			value = default(TValue);
			return false;
		}
	}
}
