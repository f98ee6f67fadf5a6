// Stand-in for the brirelio.Next utility library: argument checks, DebugHelper and BlockQueue.
using System;
using System.Collections.Concurrent;

namespace brirelio.Next
{
    public static class ArgumentExtensions
    {
        public static void ShouldBeNotNullArgument<T>(this T value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }

        public static void ShouldLessThan(this int value, int limit, string message = null)
        {
            if (value >= limit)
                throw new ArgumentOutOfRangeException(nameof(value), value, message);
        }

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNullOrEmptyOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);
    }

    public static class DebugHelper
    {
        public static void WriteLine(string message) => System.Diagnostics.Debug.WriteLine(message);
    }

    /// <summary>
    /// A queue whose Dequeue blocks until an item is there.
    /// </summary>
    public class BlockQueue<T>
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();

        public void Enqueue(T item) => _items.Add(item);

        public T Dequeue() => _items.Take();
    }
}
