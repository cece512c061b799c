/*
 * Bounded cache state: a capacity and a dictionary mapping each key to its linked-list node.
 */
using System.Collections.Generic;

namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        private sealed partial class LruCache<TKey, TValue> where TKey : notnull
        {
            private readonly int _capacity;
            private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _map;
        }
    }
}
