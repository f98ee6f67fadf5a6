using System;

namespace brirelio.DataTransfer.Client
{
    /// <summary>
    /// A record that the reliable client caches, sends and matches with its acknowledgement by Id.
    /// </summary>
    public interface IMessage
    {
        long Id { get; }
        DateTime Time { get; }
        byte[] Datagram { get; }
    }
}
