// Stand-in for WebGrease's Microsoft.Ajax.Utilities (not served by the package registry):
// only the DistinctBy extension the controller calls, handing on to morelinq.
using System;
using System.Collections.Generic;

namespace Microsoft.Ajax.Utilities
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return MoreLinq.MoreEnumerable.DistinctBy(source, keySelector);
        }
    }
}
