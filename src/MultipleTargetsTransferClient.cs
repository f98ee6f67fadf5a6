/*
 * Fans one stream of outgoing strings out to several ITransferClient targets and merges their
 * events into its own. The secondary constructors build the client array from configs or address
 * tuples, then hand it to the main constructor, which validates it and subscribes forwarding
 * handlers. Append, Start, Stop, Close and ReappendBatchInterval act on the clients in array
 * order. Forwarded events keep the inner client as sender, so subscribers can tell which target
 * raised them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using brirelio.Next;
using brirelio.Next.Log;
using brirelio.Next.Collection;

namespace brirelio.DataTransfer.Client
{
    /// <summary>
    /// 同时向多个目标发送数据的 Client
    /// </summary>
    public class MultipleTargetsTransferClient : IReliableTransferClient, ITransferClient
    {
        /// <summary>
        /// The order follows the source sequence, and element 0 backs RemotePort.
        /// </summary>
        private readonly ITransferClient[] _clients;
        private readonly ILogger _logger;

        public MultipleTargetsTransferClient(ITransferClient[] clients, ILogger logger = null)
        {
            clients.ShouldBeNotNullArgument(nameof(clients));
            _clients = clients;
            // The array is checked for emptiness and for null entries before any handler is
            // attached.
            _clients.ShouldNotBeEmpty();
            _clients.ShouldEachSatisfy(r => r != null);
            _logger = logger;
            // A snapshot of each client's endpoint, taken once at construction.
            RemoteServers = _clients.Select(c => c.RemoteEndPoint).ToArray();

            foreach (var client in _clients)
            {
                client.ErrorOccured += this.onClientErrorOccured;
                client.RuntimeInfoUpdated += this.onClientRuntimeInfoUpdated;

                // 心跳包相关的
                var reliableClient = client as IReliableTransferClient;
                // Only reliable clients are wired to the network and confirmation events, so
                // simple clients never contribute to them.
                if (reliableClient != null)
                {
                    reliableClient.NetworkConnectedEvent += this.onClientNetworkConnected;
                    reliableClient.NetworkProblemEvent += this.onClientNetworkProblem;
                    reliableClient.MessageRecievingConfirm += this.onClientMessageRecievingConfirm;
                }
            }

            ClientName = "MultipleTargetsTransferClient";
        }

#region Constructors

        public MultipleTargetsTransferClient(MultipleTargetsTransferClientConfig transferClientConfig, IReliableMessageCacheFactory messageCacheFactory, ILogger logger = null)
            : this(getClientsFromConfig(transferClientConfig, messageCacheFactory, logger), logger)
        {
        }

        public MultipleTargetsTransferClient(IEnumerable<(TransferClientConfig config, IReliableMessageCache cache)> transferClientConfigs, ILogger logger = null)
          : this(getClientsFromConfigs(transferClientConfigs, logger), logger)
        {
        }

        public MultipleTargetsTransferClient(IEnumerable<(string host, int port, IReliableMessageCache messageCache, string clientName)> remoteAddress, ILogger logger = null)
           : this(getClientsFromAddresses(remoteAddress, logger), logger)
        {
        }

        private static ITransferClient[] getClientsFromConfig(MultipleTargetsTransferClientConfig transferClientConfig, IReliableMessageCacheFactory messageCacheFactory, ILogger logger)
        {
            if (transferClientConfig == null)
                throw new ArgumentNullException(nameof(transferClientConfig));

            // The first entry is always kept even when disabled, and later entries only when
            // Enabled. For example, [A disabled, B enabled, C disabled] gives clients for A and B.
            // ResendEnabled selects a ReliableTransferClient with a cache created from CacheId;
            // otherwise a SimpleTransferClient is built.
            return transferClientConfig.ClientConfigs.Where((cc, i) => i == 0 || cc.Enabled).Select(r => r.TransferConfig).Select(c =>
            {
                if (!c.ResendEnabled)
                    return (ITransferClient)new SimpleTransferClient(c, logger);

                return new ReliableTransferClient(c, messageCacheFactory.CreateCache(c.CacheId, logger), logger);
            }).ToArray();
        }

        private static ITransferClient[] getClientsFromConfigs(IEnumerable<(TransferClientConfig config, IReliableMessageCache cache)> transferClientConfigs, ILogger logger)
        {
            if (transferClientConfigs == null)
            {
                throw new ArgumentNullException(nameof(transferClientConfigs));
            }

            // Each tuple supplies its own cache, which is ignored when ResendEnabled is false.
            return transferClientConfigs.Select(c =>
            {
                if (!c.config.ResendEnabled)
                    return (ITransferClient)new SimpleTransferClient(c.config, logger);

                return new ReliableTransferClient(c.config, c.cache, logger);
            }).ToArray();
        }

        private static ITransferClient[] getClientsFromAddresses(IEnumerable<(string host, int port, IReliableMessageCache messageCache, string clientName)> remoteAddress, ILogger logger)
        {
            if (remoteAddress == null)
            {
                throw new ArgumentNullException(nameof(remoteAddress));
            }

            return remoteAddress.Select(t =>
            {
                // A non-null cache is what selects the reliable client here; a null cache gives a
                // simple one.
                if (t.messageCache != null)
                    return (ITransferClient)new ReliableTransferClient(t.host, t.port, t.messageCache, logger, t.clientName);
                else
                    return new SimpleTransferClient(t.host, t.port, logger, t.clientName);
            }).ToArray();
        }

#endregion

        public IEnumerable<IPEndPoint> RemoteServers { get; }

        public string ClientName { get; set; }
        /// <summary>
        /// An aggregate of several targets has no single endpoint, so these return null;
        /// RemoteServers lists the targets.
        /// </summary>
        public IPEndPoint RemoteEndPoint => null;
        public IPEndPoint LocalEndPoint => null;
        public IPAddress RemoteAddress => null;
        /// <summary>
        /// Reports the first client's port, or -1 if that entry is null.
        /// </summary>
        public int RemotePort => _clients[0]?.RemotePort??-1;

        public event EventHandler<NetworkStatusChangedEventArgs> NetworkConnectedEvent;
        public event EventHandler<NetworkStatusChangedEventArgs> NetworkProblemEvent;
        public event EventHandler<MessageTransferConfirmedEventArgs> MessageRecievingConfirm;

        public event EventHandler<ErrorOccursEventArgs> ErrorOccured;
        public event EventHandler<RuntimeInfoUpdatedEventArgs> RuntimeInfoUpdated;

        /// <summary>
        /// Delivery is sequential with no per-client catch, so an exception from one client stops
        /// delivery to the clients after it.
        /// </summary>
        public void Append(string tosend)
        {
            _logger?.WriteDebug($@"[多地址发送器] 收到新数据: {tosend}");
            
            foreach (var client in _clients)
            {
                client.Append(tosend);
            }
        }

        /// <summary>
        /// Reliable clients are awaited one after another, while simple clients get the synchronous
        /// Append.
        /// </summary>
        public async Task AppendAsync(string tosend)
        {
            _logger?.WriteDebug($@"[多地址发送器] 收到新数据: {tosend}");
            
            foreach (var client in _clients)
            {
                if (client is IReliableTransferClient rclient)
                {
                    await rclient.AppendAsync(tosend);
                }
                else
                {
                    client.Append(tosend);
                }
            }
        }

        public bool Completed { get; }

        private bool _running;
        private int _retryInterval;

        /// <summary>
        /// Once running, further Start calls return here without touching the clients.
        /// </summary>
        public void Start()
        {
            if (_running )
            {
                return;
            }
            _logger?.WriteDebug("[多地址发送器] 启动...");

            _running = true;
            foreach (var client in _clients)
            {
                client.Start();
            }
        }

        /// <summary>
        /// Returns early unless Start ran, so the clients are stopped at most once per run.
        /// </summary>
        public void Stop()
        {
            if (!_running )
            {
                return;
            }

            _running = false;
            foreach (var client in _clients)
            {
                client.Stop();
            }

            _logger?.WriteDebug("[多地址发送器] 已停止!");
        }

        /// <summary>
        /// Unlike Stop, Close runs regardless of the flag, closes every client, and clears the flag
        /// so that a later Stop is a no-op.
        /// </summary>
        public void Close()
        {
            _running = false;
            foreach (var client in _clients)
            {
                client.Close();
            }

            _logger?.WriteDebug("[多地址发送器] 已关闭!");
        }

        /// <summary>
        /// Re-raises the event with the original sender and arguments; the handlers below do the
        /// same.
        /// </summary>
        private void onClientErrorOccured(object s, ErrorOccursEventArgs e)
        {
            ErrorOccured?.Invoke(s, e);
        }

        private void onClientRuntimeInfoUpdated(object s, RuntimeInfoUpdatedEventArgs e)
        {
            RuntimeInfoUpdated?.Invoke(s, e);
        }

        private void onClientNetworkConnected(object s, NetworkStatusChangedEventArgs e)
        {
            NetworkConnectedEvent?.Invoke(s, e);
        }

        private void onClientNetworkProblem(object s, NetworkStatusChangedEventArgs e)
        {
            NetworkProblemEvent?.Invoke(s, e);
        }

        private void onClientMessageRecievingConfirm(object s, MessageTransferConfirmedEventArgs e)
        {
            MessageRecievingConfirm?.Invoke(s, e);
        }

        /// <summary>
        /// Zero is accepted and negatives throw. The stored value is pushed to every reliable
        /// client, and simple clients are skipped.
        /// </summary>
        public int ReappendBatchInterval
        {
            get => _retryInterval;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("ReappendBatchInterval should be more than 0");
                }
                _retryInterval = value;
                foreach (var client in _clients)
                {
                    if (client is IReliableTransferClient reliableClient)
                    {
                        reliableClient.ReappendBatchInterval = _retryInterval;
                    }
                }
            }
        }

        /// <summary>
        /// Combines each client's description, of the form "address:port" for TransferClientBase
        /// clients, using "," as the separator.
        /// </summary>
        public string GetTransferDescription() => _clients.Select(c => c.GetTransferDescription()).ToAllEnumStrings(",");
    }
}
