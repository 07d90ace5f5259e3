/*
 * Creates a new TransportSSL for the SSL protocol and returns null for any other protocol.
 */
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.TransportSSL {
  public class TransportSSLFactory : ITransportFactory {
    public ITransport Create(TransportProtocols protocol) {
      if (protocol == TransportProtocols.SSL)
        return new TransportSSL ();
      else
        return null;
    }
  }
}
