/*
 * Declares the base transfer client contract: error and runtime-info events, a name and endpoint
 * properties, Append for outgoing strings, Start, Stop and Close for the lifecycle, and a text
 * description.
 */
namespace brirelio.DataTransfer.Client
{
  public interface ITransferClient
  {
    event System.EventHandler<ErrorOccursEventArgs> ErrorOccured;

    event System.EventHandler<RuntimeInfoUpdatedEventArgs> RuntimeInfoUpdated;

    string ClientName { get; }
    System.Net.IPEndPoint RemoteEndPoint { get; }
    System.Net.IPEndPoint LocalEndPoint { get; }
    System.Net.IPAddress RemoteAddress { get; }
    int RemotePort { get; }

    void Append(string toSend);

    void Close();

    void Start();

    void Stop();

    string GetTransferDescription();
  }
}
