// Stand-in for the brirelio.Next utility library: collection checks and helpers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace brirelio.Next.Collection
{
    public static class EnumerableExtensions
    {
        public static void ShouldNotBeEmpty<T>(this IEnumerable<T> items)
        {
            if (!items.Any())
                throw new ArgumentException("The collection should not be empty.", nameof(items));
        }

        public static void ShouldEachSatisfy<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            if (!items.All(predicate))
                throw new ArgumentException("An item of the collection does not satisfy the condition.", nameof(items));
        }

        public static string ToAllEnumStrings<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);

        public static void ForEach<T>(this IEnumerable<T> items, Action<T, int> action)
        {
            int i = 0;
            foreach (var item in items)
                action(item, i++);
        }
    }
}
