using System.Collections;
using System.Collections.Generic;

namespace Hi.Common.Collections
{
    /// <summary>
    /// A list whose every call holds one lock. Enumeration walks a copy taken under the lock, so the
    /// list may change while a caller iterates.
    /// </summary>
    public class SynList<T> : IEnumerable<T>
    {
        private readonly List<T> items;

        public SynList(int cap)
        {
            items = new List<T>(cap);
        }

        public SynList(IEnumerable<T> src)
        {
            items = new List<T>(src);
        }

        public int Count
        {
            get { lock (items) return items.Count; }
        }

        public void Add(T item)
        {
            lock (items) items.Add(item);
        }

        public bool Remove(T item)
        {
            lock (items) return items.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] copy;
            lock (items) copy = items.ToArray();
            return ((IEnumerable<T>)copy).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
