using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace brirelio.DataTransfer.Client.Tests
{
    public class TransferClientTests
    {
        /// <summary>
        /// Returns the live list, which keeps filling as MessageRecievingConfirm is raised; each
        /// caller subscribes before Start so none is missed.
        /// </summary>
        private static List<long> collectConfirmations(IReliableTransferClient client)
        {
            var ids = new List<long>();
            client.MessageRecievingConfirm += (s, e) => { lock (ids) ids.Add(e.MsgId); };
            return ids;
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds or the time runs out, then asserts it once
        /// more, so a timeout fails the test instead of passing quietly.
        /// </summary>
        private static void waitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.Now < until)
                System.Threading.Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void SimpleClientSendsEachTextAsOneDatagramOnlyWhileRunning()
        {
            using var peer = new LoopbackPeer(false);
            var client = new SimpleTransferClient("127.0.0.1", peer.Port);
            client.Start();
            client.Append("一");
            client.Append("two");
            Assert.Equal("一", peer.Next());
            Assert.Equal("two", peer.Next());

            // A record appended after Stop must not reach the peer within one second.
            client.Stop();
            client.Append("after stop");
            Assert.Null(peer.Next(1000));
            client.Close();
        }

        [Fact]
        public void ReliableClientSendsCachesAndConfirmsEachRecord()
        {
            using var peer = new LoopbackPeer(true);
            var cache = new MemoryCache();
            var client = new ReliableTransferClient("127.0.0.1", peer.Port, cache);
            var confirmed = collectConfirmations(client);
            client.Start();
            client.Append("first");
            client.Append("second");

            Assert.Equal("first", peer.Next(reliable: true));
            Assert.Equal("second", peer.Next(reliable: true));
            // Each acknowledgement must raise one confirmation and remove its record, leaving the
            // cache empty.
            waitFor(() => confirmed.Count == 2 && cache.Count() == 0);
            // Ids rise in append order, so the first confirmation listed must carry the smaller
            // id.
            Assert.True(confirmed[0] < confirmed[1]);
            client.Close();
        }

        /// <summary>
        /// Records cached before Start reach the peer only by the resending loop; an async cache
        /// is used through its async members.
        /// </summary>
        [Fact]
        public async Task ReliableClientResendsCachedRecordsThroughAnAsyncCache()
        {
            using var peer = new LoopbackPeer(true);
            var cache = new AsyncCache();
            var waiting = new ReliableMessage("cached before start");
            cache.TryAdd(waiting);
            var client = new ReliableTransferClient("127.0.0.1", peer.Port, cache);
            var confirmed = collectConfirmations(client);
            client.Start();

            Assert.Equal("cached before start", peer.Next(reliable: true));
            await client.AppendAsync("appended");
            // Two confirmations are expected, one for the cached record and one for the appended
            // one.
            waitFor(() => cache.Count() == 0 && confirmed.Contains(waiting.Id) && confirmed.Count == 2);
            // AsyncCalls logs only async members, so this shows each of the three was used at
            // least once, not that the sync ones went unused.
            Assert.Equal(new[] { "GetAsync", "TryAddAsync", "TryRemoveAsync" }, cache.AsyncCalls.Distinct().OrderBy(c => c));
            client.Close();
        }

        [Fact]
        public void MultipleTargetsClientBuildsItsClientsFromConfigAndFansRecordsOut()
        {
            using var simplePeer = new LoopbackPeer(false);
            using var reliablePeer = new LoopbackPeer(true);
            var reliableConfig = new TransferClientConfig("127.0.0.1", reliablePeer.Port, clientName: "R");
            var config = new MultipleTargetsTransferClientConfig(new[]
            {
                new TransferClientConfigWithEnablity(new TransferClientConfig("127.0.0.1", simplePeer.Port, resendEnabled: false), false),
                new TransferClientConfigWithEnablity(new TransferClientConfig("127.0.0.1", 9), false),
                new TransferClientConfigWithEnablity(reliableConfig),
            });
            var factory = new MemoryCacheFactory();
            var client = new MultipleTargetsTransferClient(config, factory);
            var senders = new ConcurrentBag<object>();
            // The sender is kept to show below that the confirmation comes from the inner reliable
            // client.
            client.MessageRecievingConfirm += (s, e) => senders.Add(s);

            // Only the reliable config must get a cache, and the description must list the simple
            // and reliable peers but not the port 9 entry.
            Assert.Equal(new[] { reliableConfig.CacheId }, factory.Caches.Keys);
            Assert.Equal($"127.0.0.1:{simplePeer.Port},127.0.0.1:{reliablePeer.Port}", client.GetTransferDescription());
            client.Start();
            client.Append("to all");
            Assert.Equal("to all", simplePeer.Next());
            Assert.Equal("to all", reliablePeer.Next(reliable: true));
            waitFor(() => senders.Count == 1);

            // Setting the interval on the multiple-targets client must reach that inner
            // ReliableTransferClient, and a negative value must throw.
            client.ReappendBatchInterval = 300;
            Assert.Equal(300, ((ReliableTransferClient)senders.Single()).ReappendBatchInterval);
            Assert.Throws<ArgumentOutOfRangeException>(() => client.ReappendBatchInterval = -1);
            client.Close();
        }

        [Fact]
        public void ReliableClientTakesItsResendSettingsFromTheConfig()
        {
            // retryInterval, reappendCountEachTime and reappendInterval must appear as
            // ReappendBatchInterval, ReappendCountEachTime and ReappendInterval.
            var config = new TransferClientConfig("127.0.0.1", 9, retryInterval: 700, reappendCountEachTime: 3, reappendInterval: 20);
            var client = new ReliableTransferClient(config, new MemoryCache());

            Assert.Equal((700, 3, 20), (client.ReappendBatchInterval, client.ReappendCountEachTime, client.ReappendInterval));
        }

        [Fact]
        public void RuntimeTextsCarryEachClientsNameOnce()
        {
            // A tuple with a cache builds a reliable sender, one with null a simple sender; the
            // runtime texts are matched whole, so each name appears once in its text.
            var client = new MultipleTargetsTransferClient(new (string, int, IReliableMessageCache, string)[] { ("127.0.0.1", 9, new MemoryCache(), "R"), ("127.0.0.1", 7, null, "S") });
            var texts = new ConcurrentQueue<string>();
            client.RuntimeInfoUpdated += (s, e) => texts.Enqueue(e.RuntimeInfo);
            client.Start();
            client.Close();

            Assert.Contains("[可靠发送器] -R 将发送给 127.0.0.1:9.", texts);
            Assert.Contains("[简单发送器] -S 将发送给 127.0.0.1:7.", texts);
        }

        [Fact]
        public void ReliableClientSendsAfterAStopBeforeItsFirstRecord()
        {
            using var peer = new LoopbackPeer(true);
            var client = new ReliableTransferClient("127.0.0.1", peer.Port, new MemoryCache());
            var confirmed = collectConfirmations(client);
            client.Start();
            client.Stop();
            // Longer than one poll of the sending loop, so it sees the stop.
            System.Threading.Thread.Sleep(1500);
            // Start after a Stop must resume sending even though nothing was sent before.
            client.Start();
            client.Append("after resume");

            Assert.Equal("after resume", peer.Next(reliable: true));
            waitFor(() => confirmed.Count == 1);
            client.Close();
        }

        [Fact]
        public void AliveKeeperReportsWhetherTheServerAcceptsConnections()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var keeper = new AliveKeeper(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var events = new List<string>();
            keeper.NetworkConnectedEvent += (s, e) => events.Add("connected");
            keeper.NetworkProblemEvent += (s, e) => events.Add("problem");

            // The probe connects while the listener runs and is refused after Stop; the event list
            // is checked right away, so each event must be raised before CheckAlive returns.
            Assert.True(keeper.CheckAlive());
            listener.Stop();
            Assert.False(keeper.CheckAlive());
            Assert.Equal(new[] { "connected", "problem" }, events);
        }

        /// <summary>
        /// Each async member logs its name, then runs the matching MemoryCache member on the thread
        /// pool.
        /// </summary>
        private class AsyncCache : MemoryCache, IReliableMessageCacheAsync
        {
            public ConcurrentQueue<string> AsyncCalls { get; } = new ConcurrentQueue<string>();

            public Task<bool> TryAddAsync(IMessage message)
            {
                AsyncCalls.Enqueue(nameof(TryAddAsync));
                return Task.Run(() => TryAdd(message));
            }

            public Task<DateTime?> TryRemoveAsync(long id)
            {
                AsyncCalls.Enqueue(nameof(TryRemoveAsync));
                return Task.Run(() => TryRemove(id));
            }

            public Task<IMessage[]> GetAsync(int count)
            {
                AsyncCalls.Enqueue(nameof(GetAsync));
                return Task.Run(() => Get(count));
            }
        }
    }
}
