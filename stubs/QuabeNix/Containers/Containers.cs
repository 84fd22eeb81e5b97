// Replacement of the maker's QuabeNix framework: containers and collection helpers.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace QuabeNix.Containers
{
    public delegate bool TryDequeueMethod<T>(out T result);

    /// <summary>
    /// Takes items in turn from every registered source, so no source starves the others.
    /// </summary>
    public sealed class RoundRobinQueue<T>
    {
        private readonly List<TryDequeueMethod<T>> _methods = new List<TryDequeueMethod<T>>();
        private int _next;

        public void AddTryDequeueMethod(TryDequeueMethod<T> method)
        {
            lock (_methods)
            {
                _methods.Add(method);
            }
        }

        public bool TryDequeue(out T result)
        {
            lock (_methods)
            {
                for (var tried = 0; tried < _methods.Count; tried++)
                {
                    var method = _methods[_next++ % _methods.Count];
                    if (method(out result))
                    {
                        return true;
                    }
                }
            }
            result = default(T);
            return false;
        }
    }

    public static class CollectionExtensions
    {
        public static void RemoveKeys<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TKey> keys)
        {
            foreach (var key in new List<TKey>(keys))
            {
                dictionary.Remove(key);
            }
        }

        private static readonly ThreadLocal<System.Random> Random = new ThreadLocal<System.Random>(() => new System.Random());

        public static void Shuffle<T>(this IList<T> list)
        {
            for (var index = list.Count - 1; index > 0; index--)
            {
                var other = Random.Value.Next(index + 1);
                var item = list[index];
                list[index] = list[other];
                list[other] = item;
            }
        }
    }
}

namespace QuabeNix.Extensions
{
    public static class QueueExtensions
    {
        public static IEnumerable<T> DequeueAll<T>(this ConcurrentQueue<T> queue)
        {
            var items = new List<T>();
            while (queue.TryDequeue(out var item))
            {
                items.Add(item);
            }
            return items;
        }

        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) =>
            dictionary.TryGetValue(key, out var value) ? value : default(TValue);
    }
}
