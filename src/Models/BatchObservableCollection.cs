/*
 * An ObservableCollection that adds, removes or replaces many items while holding back the
 * per-item change events, then raises one event for the whole batch. Each batch method sets
 * isInAddRange, which makes the OnCollectionChanged override drop intermediate notifications, and
 * clears it before raising the summary event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace QuabeRia.Apps.Common.Models
{
    public class BatchObservableCollection<T> : ObservableCollection<T>
    {
        private bool isInAddRange = false;

        /// <summary>
        /// Only collection-changed events are held back; Count and indexer property notifications
        /// still fire for each item.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!isInAddRange)
                base.OnCollectionChanged(e);
        }

        public void Replace(IEnumerable<T> items)
        {
            // The old contents are copied before Clear so the Replace event can report them.
            var oldList = this.ToList();
            isInAddRange = true;
            this.Clear();
            foreach (var item in items)
                base.Add(item);
            isInAddRange = false;
            // items is enumerated a second time here, so it must yield the same sequence on both
            // passes.
            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, items.ToList(), oldList);
            base.OnCollectionChanged(e);
        }

        public void AddRange(IEnumerable<T> items)
        {
            isInAddRange = true;
            foreach (var item in items)
                base.Add(item);
            isInAddRange = false;
            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items.ToList());
            base.OnCollectionChanged(e);
        }

        public void RemoveRange(IEnumerable<T> items)
        {
            isInAddRange = true;
            foreach (var item in items)
                base.Remove(item);
            isInAddRange = false;
            // The event lists every item passed in, whether or not it was present and removed.
            var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, items.ToList());
            base.OnCollectionChanged(e);
        }
    }
}
