// Stand-in for the network client library that loads transport plug-ins (the host program),
// which can't be had here: only what PrxTransportSSL and the example call.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient {
  public enum TransportProtocols { TCP, SSL }

  public interface ITransport
  {
    Task<TransportConnectionAttributes> OpenAsync (TransportProtocols protocol, string address, int port,
      ProxyCertError certError, IProgress<NetSessionMgrDef.ProgressState> progress = null,
      CancellationToken cancellationToken = default (CancellationToken));
    void Close (bool graceful = false);
    Stream GetStream ();
    bool AllowUntrustedCertificate { get; set; }
    bool TrustedSSLCertificate { get; }
    string SecurityLevelString { get; }
    TransportProtocols TransportProtocol { get; }
    bool NeedFlush { get; }
    bool FlushAfterEveryWrite { set; }
  }

  public interface ITransportFactory
  {
    ITransport Create (TransportProtocols protocol);
  }

  public interface ITlsUpgradeProvider
  {
    Task<Stream> TlsUpgradeAsClient (Stream internalStream, TLSUpgradeParams upgradeParams);
    void Close ();
    bool TrustedSSLCertificate { get; }
  }

  public interface ITlsUpgradeProviderFactory
  {
    ITlsUpgradeProvider Create ();
  }

  public class TLSUpgradeParams
  {
    public string TargetHost { get; set; }
  }
}
