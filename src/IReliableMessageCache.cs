using System;
using System.Threading.Tasks;
using brirelio.Next.Log;

namespace brirelio.DataTransfer.Client
{
    /// <summary>
    /// Holds the records of a reliable client until they are acknowledged. The library's caller
    /// hands it in.
    /// </summary>
    public interface IReliableMessageCache
    {
        bool TryAdd(IMessage message);

        /// <summary>
        /// Returns the removed record's Time, or null when the id is not cached.
        /// </summary>
        DateTime? TryRemove(long id);

        int Count();

        /// <summary>
        /// Returns up to count cached records, oldest first, and never null.
        /// </summary>
        IMessage[] Get(int count);
    }

    /// <summary>
    /// A cache whose async members the reliable client prefers.
    /// </summary>
    public interface IReliableMessageCacheAsync : IReliableMessageCache
    {
        Task<bool> TryAddAsync(IMessage message);
        Task<DateTime?> TryRemoveAsync(long id);
        Task<IMessage[]> GetAsync(int count);
    }

    public interface IReliableMessageCacheFactory
    {
        IReliableMessageCache CreateCache(string cacheId, ILogger logger);
    }
}
