/*
 * Gives each distinct object a dense integer handle in first-seen order and maps handles back to
 * objects. Handle fills the list and the dictionary together, so an object's handle is always its
 * index in the list. Handles and the indexer both depend on that.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CSharpImpl
{
    /// <summary>
    /// The driver's handles of one kind: each an index into this list, the same object
    /// (by reference) always at the same index, and -1 for none.
    /// </summary>
    class HandleList<T> where T : class
    {
        public const int INVALID_HANDLE = -1;

        private readonly List<T> items = new List<T>();
        /// <summary>
        /// An identity comparer, so two distinct objects that compare Equal still get separate
        /// handles.
        /// </summary>
        private readonly Dictionary<T, int> handles = new Dictionary<T, int>(new SameObject());

        public int Handle(T item)
        {
            if (item == null)
                return INVALID_HANDLE;

            int handle;
            if (!this.handles.TryGetValue(item, out handle))
            {
                // The next free index: after two objects, a third new one gets 2, and asking again
                // for any stored object returns its existing handle.
                handle = this.items.Count;
                this.items.Add(item);
                this.handles.Add(item, handle);
            }
            return handle;
        }

        public int[] Handles(IEnumerable<T> items)
        {
            List<int> result = new List<int>();
            foreach (T item in items)
                result.Add(this.Handle(item));
            return result.ToArray();
        }

        /// <summary>
        /// The indexer does no range check of its own, so test a handle here first.
        /// </summary>
        public bool IsHandle(int handle)
        {
            return handle >= 0 && handle < this.items.Count;
        }

        public T this[int handle]
        {
            get { return this.items[handle]; }
        }

        private class SameObject : IEqualityComparer<T>
        {
            public bool Equals(T x, T y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T item)
            {
                return RuntimeHelpers.GetHashCode(item);
            }
        }
    }
}
