/*
 * Extends the transfer client contract with three events for delivery confirmation and network
 * status, an awaitable AppendAsync, and a settable ReappendBatchInterval.
 */
namespace brirelio.DataTransfer.Client
{
  public interface IReliableTransferClient : ITransferClient
  {
    event System.EventHandler<MessageTransferConfirmedEventArgs> MessageRecievingConfirm;

    event System.EventHandler<NetworkStatusChangedEventArgs> NetworkConnectedEvent;

    event System.EventHandler<NetworkStatusChangedEventArgs> NetworkProblemEvent;

    System.Threading.Tasks.Task AppendAsync(string toSend);

    int ReappendBatchInterval { get; set; }
  }
}
