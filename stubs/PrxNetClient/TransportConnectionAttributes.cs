// Stand-in for the network client library that loads transport plug-ins (the host program),
// which can't be had here: what an opened transport tells the host.
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient {
  public class TransportConnectionAttributes
  {
    public TransportConnectionAttributes (PeerConnection peer, ProxyCertError certError)
    {
      Peer = peer;
      CertError = certError;
    }

    public PeerConnection Peer { get; private set; }

    /// <summary>
    /// The certificate error that validation accepted, or null.
    /// </summary>
    public ProxyCertError CertError { get; private set; }
  }

  public class PeerConnection
  {
    public TransportProtocols Protocol { get; set; }
    public PeerAddress Address { get; set; }
  }

  public class PeerAddress
  {
    public string Name { get; set; }
    public int Port { get; set; }

    public override string ToString ()
    {
      return Name + ":" + Port;
    }
  }

  public static class NetSessionMgrDef
  {
    public enum ProgressState { }
  }
}
