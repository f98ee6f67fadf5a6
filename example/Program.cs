// Sends each line of standard input to the targets of the config file given as the first argument:
// `dotnet run --project example -- example/config.json`.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using brirelio.DataTransfer.Client;
using brirelio.Next.Log;
using Newtonsoft.Json;

var config = JsonConvert.DeserializeObject<MultipleTargetsTransferClientConfig>(File.ReadAllText(args[0]));
var factory = new MemoryCacheFactory();
var client = new MultipleTargetsTransferClient(config, factory);

client.RuntimeInfoUpdated += (s, e) => Console.WriteLine(e.RuntimeInfo);
client.ErrorOccured += (s, e) => Console.WriteLine($"error: {e.ErrorTitle} {e.ErrorDetail}");
client.MessageRecievingConfirm += (s, e) => Console.WriteLine($"confirmed: id {e.MsgId}, {e.Time:yyyy-MM-dd HH:mm:ss.fff}");
client.NetworkConnectedEvent += (s, e) => Console.WriteLine($"network: {e.Details}");
client.NetworkProblemEvent += (s, e) => Console.WriteLine($"network problem: {e.Details}");

client.Start();
string line;
while ((line = Console.ReadLine()) != null)
    client.Append(line);

// Gives the reliable targets up to 5 s to confirm what they were sent.
for (int i = 0; i < 50 && factory.Caches.Values.Any(c => c.Count() > 0); i++)
    Thread.Sleep(100);
client.Close();

/// <summary>
/// The caller's in-memory cache: records by id until they are confirmed.
/// </summary>
public class MemoryCache : IReliableMessageCache
{
    private readonly ConcurrentDictionary<long, IMessage> _messages = new ConcurrentDictionary<long, IMessage>();

    public bool TryAdd(IMessage message) => _messages.TryAdd(message.Id, message);

    public DateTime? TryRemove(long id) => _messages.TryRemove(id, out var message) ? message.Time : (DateTime?)null;

    public int Count() => _messages.Count;

    public IMessage[] Get(int count) => _messages.Values.OrderBy(m => m.Id).Take(count).ToArray();
}

public class MemoryCacheFactory : IReliableMessageCacheFactory
{
    public Dictionary<string, MemoryCache> Caches { get; } = new Dictionary<string, MemoryCache>();

    public IReliableMessageCache CreateCache(string cacheId, ILogger logger)
    {
        if (!Caches.TryGetValue(cacheId, out var cache))
            Caches[cacheId] = cache = new MemoryCache();
        return cache;
    }
}
