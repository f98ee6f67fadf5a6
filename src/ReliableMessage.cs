using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace brirelio.DataTransfer.Client
{
    /// <summary>
    /// Datagram layout: the 8 bytes of Id, the UTF-8 of Time in TIME_TEMPLATE, then the UTF-8 text.
    /// The receiver acknowledges a record by sending back its first 8 + TIME_TEMPLATE.Length bytes.
    /// </summary>
    public class ReliableMessage : IMessage
    {
        public const string TIME_TEMPLATE = "yyyy-MM-dd HH:mm:ss.fff";
        public const long INVALID_ID = -1;

        private static readonly object _idLock = new object();
        private static long _lastId;

        public ReliableMessage(string toSend)
        {
            Time = DateTime.Now;
            // Ids rise within the process even when two records share a clock tick.
            lock (_idLock)
            {
                _lastId = Math.Max(Time.Ticks, _lastId + 1);
                Id = _lastId;
            }
            Datagram = BitConverter.GetBytes(Id)
                .Concat(Encoding.UTF8.GetBytes(Time.ToString(TIME_TEMPLATE, CultureInfo.InvariantCulture)))
                .Concat(Encoding.UTF8.GetBytes(toSend))
                .ToArray();
        }

        public long Id { get; }
        public DateTime Time { get; }
        public byte[] Datagram { get; }

        public static DateTime ToDateTime(string time) => DateTime.ParseExact(time, TIME_TEMPLATE, CultureInfo.InvariantCulture);
    }
}
