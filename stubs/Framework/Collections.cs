// Stand-in for the framework's collections (Seagull.Framework.Collections): a small bounded cache
// and a reference-equality comparer.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Seagull.Framework.Collections
{
    /// <summary>
    /// A thread-safe cache that keeps at most its capacity of entries, dropping the oldest.
    /// </summary>
    public class Cache<TKey, TValue>
    {
        private readonly int _capacity;
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        private readonly LinkedList<TKey> _order = new LinkedList<TKey>();

        public Cache(int capacity)
        {
            _capacity = capacity;
        }

        /// <summary>
        /// The cached value, or null when the key is not cached.
        /// </summary>
        public object Get(TKey key)
        {
            lock (_values)
            {
                TValue value;
                return _values.TryGetValue(key, out value) ? (object)value : null;
            }
        }

        public void Set(TKey key, TValue value)
        {
            lock (_values)
            {
                if (!_values.ContainsKey(key))
                {
                    _order.AddLast(key);
                    if (_order.Count > _capacity)
                    {
                        _values.Remove(_order.First.Value);
                        _order.RemoveFirst();
                    }
                }
                _values[key] = value;
            }
        }
    }

    public sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static IEqualityComparer<object> Instance { get; } = new ReferenceEqualityComparer();

        private ReferenceEqualityComparer()
        {
        }

        public new bool Equals(object x, object y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
