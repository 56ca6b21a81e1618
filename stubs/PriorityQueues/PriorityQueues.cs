// Stand-in for the PriorityQueues package (IPriorityQueue, BinaryHeap), which NuGet does not serve.
// Only the members that WhatsAppOutbox calls; .NET's own PriorityQueue does the ordering.
using System.Collections;

namespace PriorityQueues
{
    public interface IPriorityQueue<T, TPriority> : IEnumerable<T>
    {
        int Count { get; }
        T Peek { get; }
        void Enqueue(T item, TPriority priority);
        T Dequeue();
    }

    /// <summary>
    /// Smallest priority first; equal priorities in insertion order. Not thread-safe: its caller
    /// locks. Enumerates in dequeue order.
    /// </summary>
    public class BinaryHeap<T, TPriority> : IPriorityQueue<T, TPriority>
    {
        private readonly PriorityQueue<T, (TPriority, long)> _queue = new();
        private long _order;

        public int Count => _queue.Count;

        public T Peek => _queue.TryPeek(out var item, out _) ? item : default;

        public void Enqueue(T item, TPriority priority)
        {
            _queue.Enqueue(item, (priority, _order++));
        }

        public T Dequeue()
        {
            return _queue.Dequeue();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _queue.UnorderedItems.OrderBy(x => x.Priority).Select(x => x.Element).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
