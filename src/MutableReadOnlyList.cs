/*
 * Exposes a list as a read-only collection to outside callers, while code in the same assembly
 * changes it through internal methods that write to the wrapped Items list.
 */
namespace torneTec.Common.MessageHandler
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    [Serializable]
    // Marked as internal to prevent abuse of private generalization.
    internal class MutableReadOnlyList<T> : ReadOnlyCollection<T>
    {
        public MutableReadOnlyList()
            : this(new List<T>())
        { }

        public MutableReadOnlyList(IList<T> list)
            : base(list)
        { }

        /// <summary>
        /// Changes go into the wrapped list, so a list passed to the constructor changes too.
        /// </summary>
        internal void Add(T item)
        {
            this.Items.Add(item);
        }

        internal void Insert(int index, T item)
        {
            this.Items.Insert(index, item);
        }

        internal bool Remove(T item)
        {
            return this.Items.Remove(item);
        }

        internal void RemoveAt(int index)
        {
            this.Items.RemoveAt(index);
        }

        internal void Clear()
        {
            this.Items.Clear();
        }
    }
}
