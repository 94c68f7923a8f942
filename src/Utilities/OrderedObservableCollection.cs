using System;
using System.Collections.ObjectModel;

namespace TormeRa.Utilities
{
    /// <summary>
    /// An ObservableCollection kept sorted by the comparison it is given: an added item goes after
    /// every item that does not sort after it, whatever index it was inserted at.
    /// </summary>
    public class OrderedObservableCollection<T> : ObservableCollection<T>
    {
        private readonly Func<T, T, int> m_comparer;

        public OrderedObservableCollection(Func<T, T, int> comparer)
        {
            m_comparer = comparer;
        }

        protected override void InsertItem(int index, T item)
        {
            int position = 0;
            while (position < Count && m_comparer(this[position], item) <= 0)
            {
                position++;
            }
            base.InsertItem(position, item);
        }
    }
}
