// Stand-in for the ListDiff package: merges a new list into an existing one in place.
using System;
using System.Collections.Generic;

namespace ListDiff
{
    public enum ListDiffActionType
    {
        Update,
        Add,
        Remove
    }

    public class ListDiffAction<S, D>
    {
        public ListDiffAction(ListDiffActionType actionType, S sourceItem, D destinationItem)
        {
            ActionType = actionType;
            SourceItem = sourceItem;
            DestinationItem = destinationItem;
        }

        public ListDiffActionType ActionType { get; }
        public S SourceItem { get; }
        public D DestinationItem { get; }
    }

    /// <summary>The actions taken by a merge, in order.</summary>
    public class ListDiff<S, D>
    {
        public ListDiff(List<ListDiffAction<S, D>> actions)
        {
            Actions = actions;
        }

        public List<ListDiffAction<S, D>> Actions { get; }
    }

    public static class ListDiffExtensions
    {
        /// <summary>
        /// Edits source with Insert and RemoveAt only, so that afterwards it holds the
        /// destination's items in the destination's order. An item that matches one already in
        /// source keeps the old instance (moved into place); items the destination lacks are removed.
        /// </summary>
        public static ListDiff<T, T> MergeInto<T>(this IList<T> source, IEnumerable<T> destination, Func<T, T, bool> match)
        {
            var actions = new List<ListDiffAction<T, T>>();
            var index = 0;
            foreach (var item in destination)
            {
                var found = -1;
                for (var i = index; i < source.Count; i++)
                {
                    if (match(source[i], item))
                    {
                        found = i;
                        break;
                    }
                }
                if (found < 0)
                {
                    source.Insert(index, item);
                    actions.Add(new ListDiffAction<T, T>(ListDiffActionType.Add, default, item));
                }
                else
                {
                    var old = source[found];
                    if (found > index)
                    {
                        source.RemoveAt(found);
                        source.Insert(index, old);
                    }
                    actions.Add(new ListDiffAction<T, T>(ListDiffActionType.Update, old, item));
                }
                index++;
            }
            while (source.Count > index)
            {
                actions.Add(new ListDiffAction<T, T>(ListDiffActionType.Remove, source[index], default));
                source.RemoveAt(index);
            }
            return new ListDiff<T, T>(actions);
        }
    }
}
