/*
 * Sends text messages over UDP and keeps each one in a cache until the receiver acknowledges it by
 * id, resending cached messages that stay unacknowledged. AppendAsync caches a message and then
 * puts it on _sendingQueue. A sending loop dequeues and transmits it. A listening loop reads
 * acknowledgements, removes the matching message from the cache and raises
 * MessageRecievingConfirm. A resending loop periodically pulls cached messages back onto the
 * queue. All three loops share the queue, the cache and the _networkShouldBeOK flag, and each
 * exits once Closed is true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using brirelio.Next;
using brirelio.Next.Collection;
using brirelio.Next.Log;
using brirelio.Next.Threading.Tasks;

namespace brirelio.DataTransfer.Client
{
    public class ReliableTransferClient : AlivedTransferClientBase, IReliableTransferClient
    {
        /// <summary>
        /// Messages stay here until acknowledged. Each cache call checks whether the object also
        /// implements IReliableMessageCacheAsync and uses the async methods when it does.
        /// </summary>
        private readonly IReliableMessageCache _messageCache;
        /// <summary>
        /// Acknowledgement layout read by receiveMessageAckFromNetwork: 8 bytes of Int64 id, then
        /// the time text starting at offset 8.
        /// </summary>
        private const int _RCV_BUFFER_LENGTH = 128;

        /// <summary>
        /// No local endpoint is passed, so buildSocket does not bind the socket. IPAddress.Parse
        /// throws on a malformed address string.
        /// </summary>
        public ReliableTransferClient(string remoteIp, int remotePort, IReliableMessageCache messageCache, ILogger logger = null, string clientName = "N/A")
            : this(null, new IPEndPoint(IPAddress.Parse(remoteIp), remotePort), messageCache, logger, clientName)
        { }

        public ReliableTransferClient(TransferClientConfig dataClientConfig, IReliableMessageCache messageCache, ILogger logger = null)
            : this(dataClientConfig.CreateLocalEndPoint(), dataClientConfig.CreateRemoteEndPoint(), messageCache, logger, dataClientConfig.ClientName)
        {
            // These config values replace the property defaults; RetryInterval becomes the pause
            // after each resent batch.
            ReappendBatchInterval = dataClientConfig.RetryInterval;
            ReappendCountEachTime = dataClientConfig.ReappendCountEachTime;
            ReappendInterval = dataClientConfig.ReappendInterval;
        }

        internal ReliableTransferClient(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, IReliableMessageCache messageCache, ILogger logger = null, string clientName = "N/A") : base(localEndPoint, remoteEndPoint, clientName, logger)
        {
            remoteEndPoint.ShouldBeNotNullArgument(nameof(remoteEndPoint));
            messageCache.ShouldBeNotNullArgument(nameof(messageCache));
            clientName.ShouldBeNotNullArgument(nameof(clientName));

            _messageCache = messageCache;
        }

        public event EventHandler<MessageTransferConfirmedEventArgs> MessageRecievingConfirm;

        /// <summary>
        /// The returned task is discarded. AppendAsync catches and logs its own exceptions.
        /// </summary>
        public override void Append(string toSend) => AppendAsync(toSend);

        public async Task AppendAsync(string toSend)
        {
            // Messages appended while the client is not running are dropped, not cached.
            if (!Running) return;
            if (toSend.IsNullOrEmpty()) return;
            toSend.ShouldBeNotNullArgument(nameof(toSend));
            toSend.Length.ShouldLessThan(Int32.MaxValue);

            try
            {
                var msg = new ReliableMessage(toSend);
                logAndReport($"[主线程] 接收到新消息: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}", false);
                // Caching comes before queueing, so the message is already in the cache when it
                // can be sent and an acknowledgement can find it there.
                await cacheMessage(msg);
                tryAppendMessage(msg);
            }
            catch (Exception ex)
            {
                logAndReport(ex);
            }
        }

        /// <summary>
        /// Milliseconds to sleep after each resent batch.
        /// </summary>
        public int ReappendBatchInterval { get; set; } = 1000;

        /// <summary>
        /// Upper bound on messages fetched from the cache per resend round.
        /// </summary>
        public int ReappendCountEachTime { get; set; } = 15;
        /// <summary>
        /// Milliseconds to pause after each resent message is queued.
        /// </summary>
        public int ReappendInterval { get; set; } = 50;

        private readonly ConcurrentQueue<IMessage> _sendingQueue = new ConcurrentQueue<IMessage>();
        private readonly ManualResetEventSlim _sendingBeginSignal = new ManualResetEventSlim();
        /// <summary>
        /// An acknowledgement sets this true, and the result of aliveKeeper.CheckAlive in the
        /// resend loop can set it either way. While it is false, new messages are cached but not
        /// queued, and the sending loop mostly idles.
        /// </summary>
        private volatile bool _networkShouldBeOK = true;
        protected override Socket buildSocket()
        {
            // UDP socket, so each message is one self-contained datagram with no connection state.
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            if (LocalEndPoint != null)
            {
                socket.Bind(LocalEndPoint);
                if (socket.LocalEndPoint is IPEndPoint endPoint)
                    _logger?.WriteTrace($"使用本地固定地址 {endPoint.Address}:{endPoint.Port}");
            }
            else
            {
                _logger?.WriteTrace("没使用本地固定地址!");
            }

            return socket;
        }
        protected override void start()
        {
            // Each loop runs as its own task. Listening blocks until the first send, so it can
            // start before sending has produced anything.
            startSending();
            startListeningRespond();
            startResending();
        }
        private void startSending()
        {
            TaskHelper.Run(() =>
            {
                // Counts one-second waits while the network is flagged down. Once it exceeds 60
                // (about 61 s), the loop tries a dequeue anyway.
                int waitedSeconds = 0;

                while (!Closed)
                {
                    if (!Running)
                    {
                        _logger?.WriteTrace($"[发送线程] Running = {Running}，等待1s！");
                        Thread.Sleep(1000);
                        continue;
                    }
                    // Example: with the flag false, waitedSeconds goes 1, 2 … 61. At 61 this
                    // branch runs, resets the counter to 0 and makes one dequeue attempt.
                    if (_networkShouldBeOK || waitedSeconds > 60)
                    {
                        _logger?.WriteTrace($"[发送线程] Running = {Running}，尝试发送！");
                        waitedSeconds = 0;
                        // Blocks while running until an item appears.
                        var msg = dequeue();
                        if (msg != null)
                        {
                            sendMessageByNetwork(msg);
                            // The listening loop blocks on this signal, so nothing reads
                            // acknowledgements until the first datagram has gone out.
                            _sendingBeginSignal.Set();
                        }
                    }
                    else
                    {
                        waitedSeconds++;
                        Thread.Sleep(1000);
                    }
                }
                _logger?.WriteDebug($"[发送线程] 线程停止！");
            });
        }

        private async Task cacheMessage(IMessage msg)
        {
            var messageCacheAsync = _messageCache as IReliableMessageCacheAsync;

            if (messageCacheAsync != null)
            {
                if (await messageCacheAsync.TryAddAsync(msg))
                {
                    logAndReport($"[接收线程] [缓存] 成功入缓存: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}!", true);
                }
                else
                {
                    // A single retry after a blocking 100 ms sleep. If the retry also fails
                    // nothing is logged, and AppendAsync still queues the message even though it
                    // is not cached, so the resend loop cannot pick it up.
                    Thread.Sleep(100);
                    logAndReport($"[接收线程] [缓存] 重新尝试入缓存: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}....", true);
                    if (await messageCacheAsync.TryAddAsync(msg))
                        logAndReport($"[接收线程] [缓存] 成功入缓存: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}!", true);
                }

                return;
            }

            if (_messageCache.TryAdd(msg))
            {
                logAndReport($"[接收线程] [缓存] 成功入缓存: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}.", true);
            }
            else
            {
                Thread.Sleep(100);
                logAndReport($"[接收线程] [缓存] 重新尝试入缓存: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}....", true);
                if (_messageCache.TryAdd(msg))
                    logAndReport($"[接收线程] [缓存] 成功入缓存: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}!", true);
            }
        }

        private void startListeningRespond()
        {
            TaskHelper.Run(async () =>
            {
                // Waits until the sending loop has sent its first datagram.
                _sendingBeginSignal.Wait();

                while (!Closed)
                {
                    try
                    {
                        // Blocks on the socket. Once Closed, it returns INVALID_ID and the loop
                        // breaks on the next line.
                        var id = receiveMessageAckFromNetwork();
                        if (Closed) break;
                        // Any received acknowledgement is taken as proof the network is reachable.
                        raiseNetworkIsOKEvent();
                        // An id that is not in the cache, such as a second acknowledgement for a
                        // resent copy, gives null and raises no event.
                        var time = await deleteMessageFromCacheAsync(id);
                        if (time != null)
                        {
                            raiseMsgReceivedEvent(id, time);
                        }

                        // Clearing the down flag lets the sending loop and tryAppendMessage resume
                        // normal queueing.
                        _networkShouldBeOK = true;
                    }
                    catch (Exception ex)
                    {
                        logAndReport(ex);
                    }
                }
                _logger?.WriteDebug("[监听线程] 线程停止！");
            });
        }

        private void startResending()
        {
            TaskHelper.Run(async () =>
            {
                while (!Closed)
                {
                    if (!Running)
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    try
                    {
                        if (Closed) break;
                        var cacheCount = _messageCache.Count();
                        _logger?.WriteInfo($"[续传线程] [缓存] 缓存中: {cacheCount} 个");
                        if (cacheCount == 0)
                        {
                            _logger?.WriteTrace($"[续传线程] 无需续传, 休息30s...");
                            // Idles up to 30 s in 100 ms steps and leaves early on Close.
                            waitWithBreaking(30000, 100, () => Closed);
                            continue;
                        }

                        if (!_networkShouldBeOK)
                        {
                            // Probes only while flagged down. If still down, it waits up to 20 s
                            // and returns early as soon as an acknowledgement flips the flag.
                            _networkShouldBeOK = aliveKeeper.CheckAlive();
                            if (!_networkShouldBeOK)
                            {
                                _logger?.WriteInfo($"[续传线程] [网络] 网络失败！等待网络恢复 or 20s后重试...");
                                waitWithBreaking(20000, 100, () => _networkShouldBeOK || Closed);
                                continue;
                            }
                        }

                        // Example: last round saw 3 cached and this round sees 5, so the flag is
                        // re-probed. The value -1 marks the first round and skips this check.
                        if (_lastCount != -1 && cacheCount > _lastCount)
                        {
                            _logger?.WriteDebug($"[续传线程] [网络] 网络貌似正常. 但当前缓存: {cacheCount}个, 数量有增长! 再次确认网络状态...");
                            _networkShouldBeOK = aliveKeeper.CheckAlive();
                        }

                        if (_networkShouldBeOK)
                        {
                            _logger?.WriteInfo($"[续传线程] [网络] 网络正常! 尝试续传: {ReappendCountEachTime} 条.");
                            // Returns up to ReappendCountEachTime messages. Which ones is decided
                            // by the cache.
                            var messagesStackList = await getCachedMessagesAsync(ReappendCountEachTime);

                            if (Closed) break;

                            if (messagesStackList != null)
                            {
                                messagesStackList.ForEach((IMessage msg, int i) =>
                                {
                                    // Checked before each item, so after Close the rest of the
                                    // batch is neither queued nor paced.
                                    if (Closed) return;
                                    // Passing the index marks the call as a resend, which enables
                                    // per-message pacing and indexed log lines.
                                    tryAppendMessage(msg, i);
                                });
                                // Example with defaults: 15 messages × 50 ms + 1000 ms gives about
                                // 1.75 s per round, plus fetch time.
                                Thread.Sleep(ReappendBatchInterval);
                            }
                        }

                        // Rounds that take a continue above do not update the value used for the
                        // growth check.
                        _lastCount = cacheCount;
                    }
                    catch (Exception ex)
                    {
                        logAndReport(ex);
                    }
                }
                _logger?.WriteDebug($"[续传线程] 续传线程停止！目前缓存中: {_messageCache.Count()} 个.");
            });
        }

        /// <summary>
        /// -1 means no round has recorded a cache count yet.
        /// </summary>
        private int _lastCount = -1;
        private void tryAppendMessage(IMessage msg, int i = -1)
        {
            // Taken before enqueueing, so the logged count excludes this message.
            int queueCount = _sendingQueue.Count;
            // Duplicates are detected by message Id. A cached message that is resent while still
            // queued is not queued twice.
            if (_sendingQueue.Any(m => m.Id == msg.Id))
            {
                // i == -1 means the call came from AppendAsync; otherwise i is the position in the
                // resend batch.
                if (i == -1)
                    _logger?.WriteTrace($"[主线程] [消息队列] 队列中存在，这不应该发生！新消息不入队: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}. 队列中{queueCount}个消息.");
                else
                    _logger?.WriteTrace($"[续传线程] [消息队列] 队列中存在，消息不入队[{i + 1:D2}]: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}. 队列中{queueCount}个消息.");
            }
            else if (!_networkShouldBeOK)
            {
                // The message is not queued, but if caching succeeded it remains in the cache for
                // a later resend round.
                if (i == -1)
                    _logger?.WriteTrace($"[主线程] [消息队列] 网络不ok，所以新消息不入队！队列中{queueCount}个消息.");
                else
                    _logger?.WriteTrace($"[续传线程] [消息队列] 网络不ok，所以消息不入队[{i + 1:D2}]！队列中{queueCount}个消息.");
            }
            else
            {
                _sendingQueue.Enqueue(msg);
                if (i == -1)
                    _logger?.WriteTrace($"[主线程] [消息队列] 网络OK，所以新消息入队: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}. 队列中{queueCount}个消息.");
                else
                {
                    _logger?.WriteTrace($"[续传线程] [消息队列] 消息重新入队[{i + 1:D2}]: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}. 队列中{queueCount}个消息.");
                    // Pacing applies only to resent messages; new messages are queued without
                    // delay.
                    Thread.Sleep(ReappendInterval);
                }
            }
        }

        /// <summary>
        /// An empty or whitespace ClientName gives the label with no suffix.
        /// </summary>
        protected override string getFriendlyName() => $"[可靠发送器] " + (ClientName.IsNullOrEmptyOrWhiteSpace() ? "" : $"-{ClientName}");

        private void waitWithBreaking(int wait_ms = 30000, int step_ms = 100, Func<bool> breakCondition = null)
        {
            // Integer division: 30000 / 100 gives 300 steps. A remainder is dropped, and wait_ms
            // below step_ms gives no wait at all. The condition is checked only after each sleep.
            int times = wait_ms / step_ms;
            for (int i = 0; i < times; i++)
            {
                Thread.Sleep(step_ms);
                if (breakCondition != null && breakCondition()) return;
            }
        }

        private void raiseMsgReceivedEvent(long msgId, DateTime? time)
        {
            // Raised on the listening loop's task, not on the caller's thread.
            MessageRecievingConfirm?.Invoke(this, new MessageTransferConfirmedEventArgs(msgId, time));
        }

        /// <summary>
        /// Polls roughly every 1 s while running. It returns null only once Running turns false;
        /// the sending loop then waits for a resume or a Close.
        /// </summary>
        private IMessage dequeue()
        {
            while (Running)
            {
                // Each attempt costs 20 ms. An empty queue adds 1 s before the next try.
                Thread.Sleep(20);
                _logger?.WriteTrace("[发送线程] [消息队列] 尝试出队消息");
                if (_sendingQueue.TryDequeue(out var msg))
                {
                    _logger?.WriteTrace($"[发送线程] [消息队列] 出队: {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}.");
                    return msg;
                }
                _logger?.WriteTrace($"[发送线程] [消息队列] 出队失败! 队列中{_sendingQueue.Count}个. 1s后再试！");
                Thread.Sleep(1000);
            }
            _logger?.WriteTrace("[发送线程] [消息队列] 客户端关闭了,不再尝试出队消息");
            return null;
        }

        private void sendMessageByNetwork(IMessage msg)
        {
            try
            {
                // A failed send is only logged. The message stays in the cache and can be resent
                // later.
                SendingSocket.SendTo(msg.Datagram, _remoteEndPoint);

                logAndReport($"[发送线程] [网络] 消息发出: id {msg.Id}, {msg.Time:yyyy-MM-dd HH:mm:ss.fff}", false);
            }
            catch (Exception ex)
            {
                logAndReport(ex);
            }
        }

        private long receiveMessageAckFromNetwork()
        {
            // A fresh buffer on each call, so a datagram shorter than the layout leaves its
            // trailing bytes zero.
            byte[] _recBuffer = new byte[_RCV_BUFFER_LENGTH];
            while (true)
            {
                try
                {
                    SendingSocket.Receive(_recBuffer);

                    // BitConverter uses the machine's byte order, so the sender of the
                    // acknowledgement must encode the id the same way.
                    var id = BitConverter.ToInt64(_recBuffer, 0);

                    var tString = Encoding.UTF8.GetString(_recBuffer, 8, ReliableMessage.TIME_TEMPLATE.Length);
                    // The parsed time is only logged; only the id is returned.
                    var time = ReliableMessage.ToDateTime(tString);

                    logAndReport($"[监听线程] [网络] 确认收到: id {id}, {time:yyyy-MM-dd HH:mm:ss.fff}", false);

                    return id;
                }
                catch when (Closed) { return ReliableMessage.INVALID_ID; }
                catch (SocketException e) when (!Closed && e.ErrorCode == (int)SocketError.ConnectionReset)
                {
                    //远程主机关闭
                    logAndReport($"[监听线程] [网络] 失败: 远程主机关闭.", false);
                    // On Windows this error can surface on a UDP receive after an earlier send
                    // reached no listener. The loop simply reads again.
                    continue;
                }
                catch (Exception e) when (!Closed)
                {
                    brirelio.Next.DebugHelper.WriteLine(e.Message);
                    logAndReport($"[监听线程] [网络] 异常:", false);
                    logAndReport(e);
                    // A short pause keeps a repeating error from spinning the loop.
                    Thread.Sleep(10);
                    continue;
                }

            }
        }

        private async Task<DateTime?> deleteMessageFromCacheAsync(long msgId)
        {
            DateTime? removedTime;
            var messageCacheAsync = _messageCache as IReliableMessageCacheAsync;

            // The same async-or-sync cache choice as in cacheMessage.
            if (messageCacheAsync != null)
                removedTime = await messageCacheAsync.TryRemoveAsync(msgId);
            else
                removedTime = _messageCache.TryRemove(msgId);

            // Null means the id was not in the cache, for example because it was already removed.
            if (removedTime != null)
            {
                logAndReport($"[监听线程] [缓存] 出缓存成功: {msgId}, {removedTime:yyyy-MM-dd HH:mm:ss.fff}.", true);
            }
            else
            {
                logAndReport($"[监听线程] [缓存] 出缓存失败: {msgId}, {removedTime:yyyy-MM-dd HH:mm:ss.fff}.", true);
            }

            return removedTime;
        }

        private async Task<IMessage[]> getCachedMessagesAsync(int count)
        {
            IMessage[] cachedMessage;
            var messageCacheAsync = _messageCache as IReliableMessageCacheAsync;

            if (messageCacheAsync != null)
                cachedMessage = await messageCacheAsync.GetAsync(count);
            else
                cachedMessage = _messageCache.Get(count);

            // Length is read directly, so the cache's Get methods must return an array.
            logAndReport($"[续传线程] [缓存] 查询到消息: {cachedMessage.Length} 个!", true);

            return cachedMessage;
        }
    }
}
