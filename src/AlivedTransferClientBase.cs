/*
 * Adds a heartbeat to TransferClientBase. An AliveKeeper probes the same remote address and port,
 * and its events toggle _networkRestoredSignal and re-raise the base network events. Stop halts
 * both the sending and the probing.
 */
using System.Net;
using System.Threading;
using brirelio.Next.Log;

namespace brirelio.DataTransfer.Client
{
    public abstract class AlivedTransferClientBase : TransferClientBase
    {
        protected readonly AliveKeeper aliveKeeper;

        /// <summary>
        /// Set while the last probe succeeded and reset after a failed one, so derived classes can
        /// block on it until the network returns.
        /// </summary>
        protected readonly ManualResetEventSlim _networkRestoredSignal = new ManualResetEventSlim();

        protected AlivedTransferClientBase(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, string clientName, ILogger logger = null)
           : base(localEndPoint, remoteEndPoint, clientName, logger)
        {
            aliveKeeper = new AliveKeeper(RemoteAddress, RemotePort, logger);

            aliveKeeper.NetworkConnectedEvent += (s, e) =>
            {
                _networkRestoredSignal.Set();
                raiseNetworkIsOKEvent();
            };

            aliveKeeper.NetworkProblemEvent += (s, e) =>
            {
                _networkRestoredSignal.Reset();
                raiseNetworkProblemEvent();
            };
            // Set at construction so that nothing waiting on it blocks before the first probe,
            // which arrives one interval after start.
            _networkRestoredSignal.Set();
        }

        /// <summary>
        /// The base Start calls this only on its rebuild path, which is taken after construction or
        /// Close.
        /// </summary>
        protected override void start() => aliveKeeper.Start();

        public override void Stop()
        {
            base.Stop();
            aliveKeeper.Stop();
        }
    }
}
