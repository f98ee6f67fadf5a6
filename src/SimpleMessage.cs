using System.Text;

namespace brirelio.DataTransfer.Client
{
    /// <summary>
    /// A record that SimpleTransferClient sends as the UTF-8 bytes of its text.
    /// </summary>
    public class SimpleMessage
    {
        public SimpleMessage(string rawString)
        {
            RawString = rawString;
            Datagram = Encoding.UTF8.GetBytes(rawString);
        }

        public string RawString { get; }
        public byte[] Datagram { get; }
    }
}
