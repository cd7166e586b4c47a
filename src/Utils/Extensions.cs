using System;
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Utils
{
    public static class Extensions
    {
        /// <summary>
        /// Runs the action for every item with its zero-based position.
        /// </summary>
        public static void Each<T>(this IEnumerable<T> source, Action<T, int> action)
        {
            var index = 0;
            foreach (var item in source)
            {
                action(item, index++);
            }
        }

        /// <summary>
        /// Splits the items into runs of size; the last run holds the remainder.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size) => source.ChunkBy(size);

        /// <summary>
        /// At most the first maxChars characters; null stays null.
        /// </summary>
        public static string First(this string value, int maxChars)
        {
            if (value == null || value.Length <= maxChars) return value;
            return value.Substring(0, Math.Max(0, maxChars));
        }

        /// <summary>
        /// At most the last maxChars characters; null stays null.
        /// </summary>
        public static string Last(this string value, int maxChars)
        {
            if (value == null || value.Length <= maxChars) return value;
            return value.Substring(value.Length - Math.Max(0, maxChars));
        }
    }
}
