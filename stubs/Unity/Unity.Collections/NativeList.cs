// Stand-in for Unity.Collections: NativeList, a growable list that must be disposed.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// A list held by value whose copies share one storage, as Unity's native list does; a default or
    /// disposed list reads as not created.
    /// </summary>
    public struct NativeList<T> : IDisposable
    {
        private List<T> items;

        public NativeList(int initialCapacity, Allocator allocator)
        {
            items = new List<T>(initialCapacity);
        }

        public bool IsCreated => items != null;

        public int Length => items.Count;

        public T this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }

        public void Add(T value)
        {
            items.Add(value);
        }

        /// <summary>
        /// Moves the last item into the removed slot, so the order of the rest is not kept.
        /// </summary>
        public void RemoveAtSwapBack(int index)
        {
            int lastIndex = items.Count - 1;
            items[index] = items[lastIndex];
            items.RemoveAt(lastIndex);
        }

        public List<T>.Enumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
            items = null;
        }
    }
}
