/*
 * Probes a remote TCP endpoint on a background loop and reports whether it is reachable through
 * two events. Start launches a loop with TaskHelper.Run that sleeps for a fixed interval and then
 * calls CheckAlive. CheckAlive opens and closes a TcpClient connection and raises
 * NetworkConnectedEvent or NetworkProblemEvent. Stop only clears the running flag, so the loop
 * ends after its current sleep. Log output goes through logAndReport, which swallows its own
 * failures.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using brirelio.Next;
using brirelio.Next.Log;
using brirelio.Next.Net;
using brirelio.Next.Threading.Tasks;

namespace brirelio.DataTransfer.Client
{
    public class AliveKeeper
    {
        private readonly ILogger _logger;
        private readonly TimeSpan _interval;

        private readonly string _friendlyName = "[心跳监测器]";

        private volatile bool _running = false;
        /// <summary>
        /// Counts the Starts, so a loop left from before a Stop ends after its sleep instead of
        /// probing beside the new one.
        /// </summary>
        private volatile int _generation = 0;

        public AliveKeeper(IPAddress remoteAddress, int remotePort, ILogger logger = null)
        {
            remotePort.ShouldBeValidPortNumber();
            RemoteAddress = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
            RemotePort = remotePort;

            _logger = logger;

            // The interval is fixed at 10 seconds, and the loop sleeps before probing, so the
            // first result comes about 10 seconds after Start.
            _interval = TimeSpan.FromSeconds(10);
        }

        public IPAddress RemoteAddress { get; private set; }
        public int RemotePort { get; private set; }

        public event EventHandler<NetworkStatusChangedEventArgs> NetworkConnectedEvent;
        public event EventHandler<NetworkStatusChangedEventArgs> NetworkProblemEvent;

        public void Start()
        {
            // Repeated Start calls while running return here, so only one probing loop is launched
            // per start.
            if (_running)
            {
                return;
            }

            _running = true;
            // The loop keeps this captured copy and compares it with the live counter after each
            // sleep.
            int generation = ++_generation;
            TaskHelper.Run(() =>
            {
                while (_running)
                {
                    // Because the sleep comes first, Stop takes effect up to one interval later.
                    Thread.Sleep(_interval);
                    if (generation != _generation) break;
                    try
                    {
                        CheckAlive();
                    }
                    catch (Exception ex)
                    {
                        // CheckAlive catches connection failures itself. What reaches this point,
                        // such as an exception thrown by a NetworkProblemEvent handler, is logged
                        // so the loop keeps running.
                        logAndReport(ex);
                    }
                }
            });

            logAndReport($@"心跳监测启动: {RemoteAddress}:{RemotePort}.", false);
        }

        public void Stop()
        {
            _running = false;
        }

        /// <summary>
        /// The connect is synchronous, so a direct caller blocks until it succeeds or fails. Any
        /// exception in the try block, whatever its type, yields false.
        /// </summary>
        public bool CheckAlive()
        {
            var tcpClient = new TcpClient();
            try
            {
                tcpClient.Connect(RemoteAddress.ToString(), RemotePort);
                logAndReport($@"服务器连接成功: {RemoteAddress}:{RemotePort}", false);

                NetworkConnectedEvent?.Invoke(this, new NetworkStatusChangedEventArgs("网络连接正常."));

                return true;
            }
            catch
            {
                logAndReport($@"服务器连接失败: {RemoteAddress}:{RemotePort}", false);

                NetworkProblemEvent?.Invoke(this, new NetworkStatusChangedEventArgs($"无法连接到 {RemoteAddress}:{RemotePort}."));

                return false;
            }
            finally
            {
                // The connection is only a probe and no data is sent, so it is closed on both
                // outcomes.
                tcpClient.Close();
            }
        }

        /// <summary>
        /// Unlike TransferClientBase, this only logs and raises no error event. Logger failures are
        /// swallowed.
        /// </summary>
        protected void logAndReport(Exception ex)
        {
            try
            {
                _logger?.WriteError($"{_friendlyName} {ex}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefixes the text with the friendly name and writes it to the logger and to DebugHelper.
        /// Exceptions are swallowed so reporting cannot break the probe loop.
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
            }
            catch
            {
            }
        }
    }
}
