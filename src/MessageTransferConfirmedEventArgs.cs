/*
 * Event data for MessageRecievingConfirm: the confirmed message id and an optional time.
 */
using System;

namespace brirelio.DataTransfer.Client
{
    public class MessageTransferConfirmedEventArgs:EventArgs
    {
        public MessageTransferConfirmedEventArgs(long msgId, DateTime? time)
        {
            MsgId = msgId;
            Time = time;
        }

        public long MsgId { get; }
        public DateTime? Time { get; }
    }
}
