/*
 * ObservableCollection that reorders itself in place by a key, ascending, descending or with a
 * custom comparer, raising Move notifications instead of replacing its contents.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace ChatFlow
{
    public class SortableObservableCollection<T> : ObservableCollection<T>
    {
        public SortableObservableCollection()
            : base()
        { }

        public SortableObservableCollection(List<T> list)
            : base(list)
        {}

        public SortableObservableCollection(IEnumerable<T> collection)
            : base(collection)
        {}

        public void Sort<TKey>(Func<T, TKey> keySelector, ListSortDirection direction)
        {
            switch (direction)
            {
                case ListSortDirection.Ascending:
                    {
                        ApplySort<TKey>(Items.OrderBy(keySelector));
                        break;
                    }
                case ListSortDirection.Descending:
                    {
                        ApplySort<TKey>(Items.OrderByDescending(keySelector));
                        break;
                    }
            }
        }

        public void Sort<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer)
        {
            ApplySort<TKey>(Items.OrderBy(keySelector, comparer));
        }

        /// <summary>
        /// Materialises the sorted order first, because it is read from Items, which the moves
        /// change. It then moves each item from its current index to its target. Example: [C,A,B]
        /// becomes [A,C,B] as A moves 1→0, then [A,B,C] as B moves 2→1.
        /// </summary>
        private void ApplySort<TKey>(IEnumerable<T> sortedItems)
        {
            var sortedItemsList = sortedItems.ToList();

            foreach (var item in sortedItemsList)
            {
                Move(IndexOf(item), sortedItemsList.IndexOf(item));
            }
        }
    }
}
