/*
 * Splits a sequence into consecutive read-only chunks of a fixed size, streamed lazily.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuabeRia.Apps.Common
{
    public static class TypeExtentions
    {
        public static IEnumerable<ReadOnlyCollection<T>> Partition<T>(
                        this IEnumerable<T> source, int size)
        {
            // As an iterator, this check runs at the first MoveNext, not when Partition is called.
            if (size <= 0)
                throw new ArgumentOutOfRangeException("size");
            var section = new List<T>(size);
            foreach (var item in source)
            {
                section.Add(item);
                if (section.Count == size)
                {
                    yield return new ReadOnlyCollection<T>(section);
                    // A new list is needed because the yielded wrapper views the old one. Seven
                    // items in threes give chunks of 3, 3 and 1.
                    section = new List<T>(size);
                }
            }
            if (section.Count > 0)
                yield return new ReadOnlyCollection<T>(section);
        }
    }
}
