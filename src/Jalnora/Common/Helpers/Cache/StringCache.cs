/*
 * Returns a shared instance for equal strings: interned strings come from the runtime pool, and
 * others come from an ordinal LRU dictionary capped at DEFAULT_MAX_COMMON_STRINGS entries, so
 * repeated text reuses one object.
 */
using Jalnora.Common.Collections;
using System;

namespace Jalnora.Common.Helpers.Cache
{
	/// <summary>
	/// Helper class to reuse strings and avoid allocating the same string every time.
	/// </summary>
	public static class StringCache
	{
		private static readonly LRUDictionary<string, string> m_StringHistory;
		private static readonly int m_MaxCommonStrings;

		private const int DEFAULT_MAX_COMMON_STRINGS = 100000; 

		static StringCache()
		{
            m_MaxCommonStrings = DEFAULT_MAX_COMMON_STRINGS;
			if (m_MaxCommonStrings > 0)
				m_StringHistory = new LRUDictionary<string, string>(m_MaxCommonStrings, StringComparer.Ordinal);
		}

		private static string CacheRecentlyUsedString(string strValue)
		{
			if (m_MaxCommonStrings > 0)
			{
				string commonString;
				// The cache is static and shared by all callers, so every access runs under this
				// lock.
				lock (m_StringHistory)
				{
					if (!m_StringHistory.TryGetValue(strValue, out commonString))
					{
						commonString = strValue;
						m_StringHistory.Add(strValue, strValue);
						// One new string can push the count one past the cap, and shrinking then
						// evicts the least recently used entry.
						m_StringHistory.ShrinkTo(m_MaxCommonStrings);
					}
				}
				return commonString;
			}
			return strValue;
		}

		public static string Get(string value)
		{
			return string.IsInterned(value) ?? CacheRecentlyUsedString(value);
		}
    }
}
