/*
 * Holds the remote and optional local address, the port settings and the retry and reappend
 * settings for a transfer client. Addresses and ports are validated in the constructor and in the
 * setters, and the class can build IPEndPoint objects from them. TransferClientConfigWithEnablity
 * wraps one such config and adds an enabled flag.
 */
using System;
using brirelio.Next.Net;

namespace brirelio.DataTransfer.Client
{
  public class TransferClientConfig : brirelio.Next.AppConfig.Config
  {
    private string _localIP;
    private string _remoteIP;
    private int _remotePort;
    private int _localPort;

    /// <summary>
    /// Goes through the full constructor, so the defaults are validated and a fresh CacheId is
    /// generated.
    /// </summary>
    public TransferClientConfig() : this("192.168.1.1", 12345, null, 0, true, "N/A", 2000, 10, 150) { }

    public TransferClientConfig(string remoteIP = "192.168.1.1", int remotePort = 12345, string localIP = null, int localPort = 0,
      bool resendEnabled = true, string clientName = "N/A", int retryInterval = 2000, int reappendCountEachTime = 10, int reappendInterval = 150)
    {
      remoteIP.ShouldBeIPv4Address();
      remotePort.ShouldBeValidPortNumber();
      // A null localIP is allowed and means there is no fixed local address. In that case
      // CreateLocalEndPoint returns null.
      if (localIP is object)
        localIP.ShouldBeIPv4Address();

      localPort.ShouldBeValidPortNumber();

      this._remoteIP = remoteIP;
      this._remotePort = remotePort;
      this._localIP = localIP;
      this._localPort = localPort;
      // A new GUID is created for each instance. Because of the JsonProperty attribute on the
      // private setter, Newtonsoft.Json can overwrite it with a saved id during deserialization.
      this.CacheId = Guid.NewGuid().ToString();
      this.ResendEnabled = resendEnabled;
      this.ClientName = clientName;
      this.RetryInterval = retryInterval;
      this.ReappendCountEachTime = reappendCountEachTime;
      this.ReappendInterval = reappendInterval;
    }

    public string RemoteIP
    {
      get => this._remoteIP;
      set
      {
        // Validation runs only when the value changes. Assigning the current value again skips the
        // check.
        if (value != this._remoteIP)
        {
          value.ShouldBeIPv4Address();
          this._remoteIP = value;
        }
      }
    }

    public int RemotePort
    {
      get => this._remotePort;
      set
      {
        if (value != this._remotePort)
        {
          value.ShouldBeValidPortNumber();
          this._remotePort = value;
        }
      }
    }

    public string LocalIP
    {
      get => this._localIP;
      set
      {
        // Assigning null clears the local address and skips validation.
        if (value is object)
          value.ShouldBeIPv4Address();

        this._localIP = value;
      }
    }

    public int LocalPort
    {
      get => this._localPort;
      set
      {
        // Unlike RemotePort, this setter always validates, even when the value is unchanged.
        value.ShouldBeValidPortNumber();
        this._localPort = value;
      }
    }

    public System.Net.IPEndPoint CreateLocalEndPoint() => this.LocalIP is null ? null : new System.Net.IPEndPoint(System.Net.IPAddress.Parse(this.LocalIP), this.LocalPort);

    public System.Net.IPEndPoint CreateRemoteEndPoint() => new System.Net.IPEndPoint(System.Net.IPAddress.Parse(this.RemoteIP), this.RemotePort);

    public bool ResendEnabled { get; set; }

    [Newtonsoft.Json.JsonProperty]
    public string CacheId { get; private set; }
    public string ClientName { get; set; }
    public int RetryInterval { get; set; }
    public int ReappendCountEachTime { get; set; }
    public int ReappendInterval { get; set; }
  }

  public class TransferClientConfigWithEnablity : brirelio.Next.AppConfig.Config
  {
    /// <summary>
    /// The parameterless form creates a default inner config and leaves Enabled false, the bool
    /// default. The other constructor defaults Enabled to true.
    /// </summary>
    public TransferClientConfigWithEnablity() => this.TransferConfig = new TransferClientConfig();

    public TransferClientConfigWithEnablity(TransferClientConfig transferConfig, bool enabled = true)
    {
      // A null config is rejected here with an ArgumentNullException.
      this.TransferConfig = transferConfig ?? throw new ArgumentNullException(nameof(transferConfig));
      this.Enabled = enabled;
    }

    public bool Enabled { get; set; }
    public TransferClientConfig TransferConfig { get; set; }
  }
}
