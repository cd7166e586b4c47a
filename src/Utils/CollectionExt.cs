/*
 * LINQ-style helpers: an eager map into a new List, and a split of a sequence into consecutive
 * fixed-size slices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuabeRia.Apps.Common.Utils
{
    public static class CollectionExt
    {
        public static List<D> Convert<D, S>(this IEnumerable<S> source, Func<S, D> mapper)
        {
            var destination = new List<D>();
            foreach (var item in source)
            {
                destination.Add(mapper(item));
            }
            return destination;
        }

        /// <summary>
        /// Runs only when enumerated, reading the source once into a list. Seven items in chunks of
        /// 3 give 3, 3, 1. chunkSize must be positive.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> ChunkBy<T>(this IEnumerable<T> source, int chunkSize)
        {
            var sourceList = source.ToList();
            for (int i = 0; i < sourceList.Count; i += chunkSize)
            {
                yield return sourceList.GetRange(i, Math.Min(chunkSize, sourceList.Count - i));
            }
        }
    }
}
