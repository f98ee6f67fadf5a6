using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace brirelio.DataTransfer.Client.Tests
{
    /// <summary>
    /// A UDP peer on 127.0.0.1 that records each datagram and, when it acknowledges, sends back the
    /// id and time of each one as a receiver does.
    /// </summary>
    public sealed class LoopbackPeer : IDisposable
    {
        public static readonly int AckLength = 8 + ReliableMessage.TIME_TEMPLATE.Length;

        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly BlockingCollection<byte[]> _datagrams = new BlockingCollection<byte[]>();

        public LoopbackPeer(bool acknowledge)
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    var received = await _udp.ReceiveAsync();
                    _datagrams.Add(received.Buffer);
                    if (acknowledge)
                        await _udp.SendAsync(received.Buffer, AckLength, received.RemoteEndPoint);
                }
            });
        }

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint).Port;

        /// <summary>
        /// The next datagram as text (a reliable record without its id and time), or null when none
        /// comes within the time given.
        /// </summary>
        public string Next(int timeoutMs = 10000, bool reliable = false)
        {
            if (!_datagrams.TryTake(out var datagram, timeoutMs))
                return null;
            var skip = reliable ? AckLength : 0;
            return Encoding.UTF8.GetString(datagram, skip, datagram.Length - skip);
        }

        public void Dispose() => _udp.Dispose();
    }
}
