/*
 * Lets a batch of items be added, or the whole content swapped, with one notification instead of
 * one per item. Both methods write to the protected Items list, which raises no events, and then
 * announce Count, the indexer and a single Reset.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DataRecoveryPro.App
{
    public sealed class BulkObservableCollection<T> : ObservableCollection<T>
    {
        public BulkObservableCollection()
        {
        }

        /// <summary>A collection holding <paramref name="items"/> from the start.</summary>
        public BulkObservableCollection(IEnumerable<T> items) : base(items)
        {
        }

        /// <summary>
        /// Empty input returns before the reentrancy check and raises nothing. Otherwise listeners
        /// get one Reset, not one Add per item, and must reread the whole list.
        /// </summary>
        public void AddRange(IReadOnlyCollection<T> items)
        {
            if (items.Count == 0)
            {
                return;
            }
            CheckReentrancy();
            foreach (var item in items)
            {
                Items.Add(item);
            }
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Unlike AddRange, this raises the Reset even when items is empty, so clearing the list
        /// still updates bindings.
        /// </summary>
        public void ReplaceAll(IEnumerable<T> items)
        {
            CheckReentrancy();
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }
}
