/*
 * Sends appended strings to one remote endpoint as UDP datagrams through a queue. Append wraps
 * each string in a SimpleMessage and enqueues it, but only while the client is running. start
 * launches a background loop that dequeues messages and sends each one with SendTo until the
 * client is closed. Stop puts a null into the same queue to wake that loop. Errors from appending
 * or sending are reported and never thrown to the caller.
 */
using brirelio.Next;

namespace brirelio.DataTransfer.Client
{
  public class SimpleTransferClient : AlivedTransferClientBase
  {
    /// <summary>
    /// Every constructor passes through the IPEndPoint overload, so IPAddress.Parse throws a
    /// FormatException on a malformed RemoteIP before any socket exists.
    /// </summary>
    public SimpleTransferClient(TransferClientConfig config, brirelio.Next.Log.ILogger logger = null) : this(System.Net.IPAddress.Parse(config.RemoteIP), config.RemotePort, logger, config.ClientName) { }

    public SimpleTransferClient(string remoteIp, int port, brirelio.Next.Log.ILogger logger = null, string clientName = "Noname") : this(System.Net.IPAddress.Parse(remoteIp), port, logger, clientName) { }

    public SimpleTransferClient(System.Net.IPAddress remoteAddress, int port, brirelio.Next.Log.ILogger logger = null, string clientName = "Noname") : this(new System.Net.IPEndPoint(remoteAddress, port), logger, clientName) { }

    private readonly BlockQueue<SimpleMessage> _sendingQueue = new BlockQueue<SimpleMessage>();

    public SimpleTransferClient(System.Net.IPEndPoint endPoint, brirelio.Next.Log.ILogger logger = null, string clientName = "Noname") : base(null, endPoint, clientName, logger) { }

    public override void Append(string toSend)
    {
      // A message appended before Start or after Stop is dropped without a report, not held for
      // later.
      if (!this.Running)
        return;

      toSend.ShouldBeNotNullArgument(nameof(toSend));
      toSend.Length.ShouldLessThan(int.MaxValue, string.Empty);

      try
      {
        SimpleMessage fullMsg = new SimpleMessage(toSend);

        this.logAndReport($"新消息追加: \"{ fullMsg.RawString }\"", false);
        this._sendingQueue.Enqueue(fullMsg);
      }
      catch (System.Exception ex)
      {
        // A failure while wrapping or enqueuing the message is reported here, so Append returns
        // normally.
        this.logAndReport(ex);
      }
    }

    protected override System.Net.Sockets.Socket buildSocket()
    {
      System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);

      // Binds only when a local endpoint is set; otherwise the OS picks an ephemeral local port on
      // the first SendTo.
      if (this.LocalEndPoint is object)
      {
        socket.Bind(this.LocalEndPoint);
        if (socket.LocalEndPoint is System.Net.IPEndPoint localIP)
          this._logger?.WriteTrace($"使用本地固定地址 { localIP.Address }:{ localIP.Port }");
      }

      return socket;
    }

    protected override void start()
    {
      base.start();

      brirelio.Next.Threading.Tasks.TaskHelper.Run(() =>
      {
        // Waits while stopped and ends on Close; Stop wakes a dequeue on an empty queue.
        while (!this.Closed)
        {
          if (!this.Running)
          {
            System.Threading.Thread.Sleep(100);
            continue;
          }
          SimpleMessage waitingMsg = this._sendingQueue.Dequeue();
          // A null here is the wake-up item that Stop enqueues, and the loop returns to its
          // Running check.
          if (waitingMsg is null)
            continue;

          try
          {
            this.SendingSocket.SendTo(waitingMsg.Datagram, this._remoteEndPoint);
            this.logAndReport($"已发出: { waitingMsg.RawString }.", false);
          }
          catch (System.Exception ex)
          {
            // A failed send is reported and the message is discarded, and the loop moves on to the
            // next one.
            this.logAndReport(ex);
          }
          // Pauses for 1 ms between consecutive datagrams.
          System.Threading.Thread.Sleep(1);
        }
      });
    }

    public override void Stop()
    {
      base.Stop();
      // The null is enqueued after base.Stop has run, so a loop that was waiting on an empty queue
      // wakes up after the stop.
      this._sendingQueue.Enqueue(null);
    }

    /// <summary>
    /// If ClientName is "A", the name is "[简单发送器] -A". If ClientName is blank, the name is "[简单发送器]
    /// " with a trailing space.
    /// </summary>
    protected override string getFriendlyName() => $"[简单发送器] {(this.ClientName.IsNullOrEmptyOrWhiteSpace() ? string.Empty : "-" + this.ClientName)}";
  }
}
