/*
 * Filters a sequence down to the first element for each key, keeping source order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelin.Common.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            // HashSet.Add returns false for a key already seen, so keys a, b, a keep the first two
            // items.
            return source.Where(item => seen.Add(keySelector(item)));
        }
    }
}
