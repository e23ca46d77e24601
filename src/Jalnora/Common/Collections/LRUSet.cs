using System.Collections.Generic;

namespace Jalnora.Common.Collections
{
	/// <summary>
	/// Set that maintains the least recently used items
	/// </summary>
	/// <typeparam name="T">The element type</typeparam>
	public sealed class LRUSet<T> : LRUCollection<T, T>
	{
		public LRUSet() { }
		public LRUSet(int capacity, IEqualityComparer<T> comparer)
			: base(capacity, comparer) { }

		/// <summary>
		/// Each element is its own key, so adding an equal element replaces the stored one and
		/// moves it to the front.
		/// </summary>
		protected override T KeyOf(T node)
		{
			return node;
		}
	}
}
