/*
 * Returns a new TlsUpgradeProvider on each Create; TlsUpgradeProvider.Initialize registers it.
 */
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.TransportSSL {
  public class TlsUpgradeProviderFactory : ITlsUpgradeProviderFactory {
    public ITlsUpgradeProvider Create () {
      return new TlsUpgradeProvider ();
    }
  }
}
