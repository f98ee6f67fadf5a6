/*
 * Base for single-target clients. It holds the remote endpoint, a sending socket built by the
 * subclass, the running and closed flags, and logging that also raises events. Start takes one of
 * two paths: after construction or Close it rebuilds the socket and calls the subclass start(),
 * while after a plain Stop it only sets the running flag again. Close stops, disposes the socket
 * and marks the client closed. logAndReport sends text to the logger, DebugHelper and
 * RuntimeInfoUpdated, and sends exceptions to ErrorOccured.
 */
using System;
using System.Net;
using System.Net.Sockets;
using brirelio.Next;
using brirelio.Next.Log;

namespace brirelio.DataTransfer.Client
{
    /// <summary>
    /// 实现对一般Client的抽象
    /// </summary>
    public abstract class TransferClientBase : ITransferClient
    {
        protected readonly ILogger _logger;
        protected readonly IPEndPoint _remoteEndPoint;
        private Socket _sendingSocket;
        /// <summary>
        /// Cleared by Stop. Subclasses read it only through Running, which also requires the client
        /// not to be closed.
        /// </summary>
        private volatile bool _running;

        private readonly string _friendlyName;

        public abstract void Append(string toSend);

        protected TransferClientBase(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, string clientName, ILogger logger = null)
        {
            remoteEndPoint.ShouldBeNotNullArgument(nameof(remoteEndPoint));
            _logger = logger;
            // This runs before _remoteEndPoint is assigned and before any derived constructor
            // body, so an override must not read RemoteEndPoint, RemoteAddress or RemotePort.
            _sendingSocket = buildSocket();

            _remoteEndPoint = remoteEndPoint;
            ClientName = clientName ?? throw new ArgumentNullException(nameof(clientName));
            LocalEndPoint = localEndPoint;

            // Called last so it can use ClientName and the endpoints. Its result becomes the
            // prefix of every log line.
            _friendlyName = getFriendlyName();
        }

        /// <summary>
        /// 构造Socket
        /// </summary>
        /// <returns>构造出的socket</returns>
        protected abstract Socket buildSocket();

        /// <summary>
        /// 启动具体的Tcp发送连接
        /// </summary>
        protected abstract void start();

        protected abstract string getFriendlyName();

        /// <summary>
        /// Starts out true, so the first Start takes the rebuild path.
        /// </summary>
        private volatile bool _closed = true;

        public string ClientName { get; }
        public IPEndPoint RemoteEndPoint => _remoteEndPoint;
        public IPEndPoint LocalEndPoint { get; }
        public IPAddress RemoteAddress => _remoteEndPoint.Address;
        public int RemotePort => _remoteEndPoint.Port;

        public event EventHandler<ErrorOccursEventArgs> ErrorOccured;
        public event EventHandler<RuntimeInfoUpdatedEventArgs> RuntimeInfoUpdated;

        public string GetTransferDescription() => $@"{RemoteAddress}:{RemotePort}";

        /// <summary>
        /// 启动本数据传输Client
        /// </summary>
        public void Start()
        {
            if (_running)
            {
                return;
            }

            if (_closed)
            {
                // 如果手动关闭了Client, 就一定是要重启一个新的 Sending Socket
                // The constructor's socket is released here too, before it is replaced.
                _sendingSocket.Dispose();
                // The new socket is in place before start() runs, so the subclass sees a fresh
                // SendingSocket.
                _sendingSocket = buildSocket();
                _closed = false;

                // The flag is set before start() so that work begun there already observes Running
                // as true.
                _running = true;
                start();

                logAndReport($@"将发送给 {RemoteAddress}:{RemotePort}.", false);
            }
            else
            {
                // 如果只是被 Stop 的，那就只需要启动 触发 flag
                _running = true;
                // On this path start() is not called again and the existing socket is kept.
                logAndReport("恢复发送", false);
            }
        }

        /// <summary>
        /// 停止数据传输
        /// </summary>
        public virtual void Stop()
        {
            // Running is false once the client is closed, so Stop after Close neither changes
            // state nor logs. Overrides extend this to stop their own work.
            if (Running)
            {
                _running = false;
                logAndReport("停止所有发送(包括续传)", false);
            }
        }

        /// <summary>
        /// 关闭所有发送任务
        /// 一经本方法调用操作将不可撤销
        /// </summary>
        public void Close()
        {
            // A client that was never started counts as closed, so Close returns here without
            // touching its socket.
            if (_closed)
                return;
            try
            {
                // Stop is virtual, so derived stop logic such as the heartbeat also runs.
                Stop();

                _sendingSocket.Close();
                _sendingSocket.Dispose();
                // Set only after disposal succeeds. If closing throws, the flag stays false, the
                // error is logged and the exception is rethrown.
                _closed = true;

                logAndReport($@" to {RemoteAddress}:{RemotePort} socket 已关闭!", false);
            }
            catch (Exception e)
            {
                logAndReport("关闭失败! " + e.Message, false);
                throw;
            }
        }

        protected bool Closed => _closed;
        protected bool Running => !Closed && _running;
        protected Socket SendingSocket => _sendingSocket;

        public event EventHandler<NetworkStatusChangedEventArgs> NetworkConnectedEvent;
        public event EventHandler<NetworkStatusChangedEventArgs> NetworkProblemEvent;

        /// <summary>
        /// The full exception goes to the logger, while ErrorOccured receives only the prefixed
        /// message. Exceptions, including those from handlers, are swallowed.
        /// </summary>
        protected void logAndReport(Exception ex)
        {
            try
            {
                _logger?.WriteError($"{_friendlyName} {ex}");
                ErrorOccured?.Invoke(this, new ErrorOccursEventArgs(_friendlyName + " " + ex.Message));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exceptions from RuntimeInfoUpdated handlers are swallowed along with logger failures, so
        /// reporting never throws into the caller.
        /// </summary>
        protected void logAndReport(string info, bool isDebug = false)
        {
            try
            {
                info = _friendlyName + " " + info;
                if (isDebug)
                {
                    _logger?.WriteDebug(info);
                }
                else
                {
                    _logger?.WriteInfo(info);
                }
                DebugHelper.WriteLine(info);
                RuntimeInfoUpdated?.Invoke(this, new RuntimeInfoUpdatedEventArgs(info));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Used by AlivedTransferClientBase to forward heartbeat results with this client as
        /// sender.
        /// </summary>
        protected void raiseNetworkProblemEvent() => NetworkProblemEvent?.Invoke(this, new NetworkStatusChangedEventArgs($"无法连接到 {RemoteAddress}:{RemotePort}."));
        protected void raiseNetworkIsOKEvent() => NetworkConnectedEvent?.Invoke(this, new NetworkStatusChangedEventArgs("网络连接正常."));
    }
}
