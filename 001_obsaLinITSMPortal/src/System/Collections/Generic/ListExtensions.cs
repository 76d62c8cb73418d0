/*
 * Two collection helpers. AddIfNew appends only when Contains finds no equal item, which scans the
 * list on each call. AddOrUpdate inserts a missing key or overwrites the existing value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Collections.Generic
{
    public static class ListExtensions
    {
		public static void AddIfNew<T>(this List<T> list, T objectToAdd)
		{
			if (!list.Contains(objectToAdd))
			{
				list.Add(objectToAdd);
			}
		}

        public static void AddOrUpdate<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, TValue objectToAdd)
        {
            if(!dict.ContainsKey(key))
            {
                dict.Add(key, objectToAdd);
            }
            else
            {
                dict[key] = objectToAdd;
            }
        }
    }
}
