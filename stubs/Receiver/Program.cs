// Stand-in for the receiving server: `dotnet run --project stubs/Receiver -- PORT` listens on
// 127.0.0.1:PORT. TCP connections (AliveKeeper's probes) are accepted and closed. Each UDP datagram
// that is a reliable record is printed and acknowledged with its id and time; any other datagram is
// printed as the text of a simple record.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using brirelio.DataTransfer.Client;

var port = int.Parse(args[0]);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
_ = Task.Run(async () =>
{
    while (true)
        (await listener.AcceptTcpClientAsync()).Close();
});

using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
var timeLength = ReliableMessage.TIME_TEMPLATE.Length;
var ackLength = 8 + timeLength;
Console.WriteLine($"receiver listening on 127.0.0.1:{port}");
while (true)
{
    var received = await udp.ReceiveAsync();
    var datagram = received.Buffer;
    if (datagram.Length >= ackLength
        && DateTime.TryParseExact(Encoding.UTF8.GetString(datagram, 8, timeLength), ReliableMessage.TIME_TEMPLATE, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
    {
        var text = Encoding.UTF8.GetString(datagram, ackLength, datagram.Length - ackLength);
        Console.WriteLine($"reliable record id {BitConverter.ToInt64(datagram, 0)}, {time.ToString(ReliableMessage.TIME_TEMPLATE)}: {text}");
        await udp.SendAsync(datagram, ackLength, received.RemoteEndPoint);
    }
    else
    {
        Console.WriteLine($"simple record: {Encoding.UTF8.GetString(datagram)}");
    }
}
