// Stand-in for the network client library that loads transport plug-ins (the host program),
// which can't be had here: the registry that plug-ins fill and the host draws from.
using System.Collections.Generic;

namespace Proxy.Mono.Transport.PrxNetClient {
  public class TransportManager
  {
    public static TransportManager Instance { get; } = new TransportManager ();

    private object thisLock = new object ();
    private Dictionary<TransportProtocols, ITransportFactory> transportFactories =
      new Dictionary<TransportProtocols, ITransportFactory> ();
    private ITlsUpgradeProviderFactory tlsUpgradeProviderFactory;

    public void RegisterTransportFactory (TransportProtocols protocol, ITransportFactory factory)
    {
      lock (thisLock)
        transportFactories[protocol] = factory;
    }

    public void RegisterTlsUpgradeProviderFactory (ITlsUpgradeProviderFactory factory)
    {
      lock (thisLock)
        tlsUpgradeProviderFactory = factory;
    }

    /// <summary>
    /// Null when no factory is registered for the protocol or the factory does not serve it.
    /// </summary>
    public ITransport CreateTransport (TransportProtocols protocol)
    {
      ITransportFactory factory;
      lock (thisLock)
        transportFactories.TryGetValue (protocol, out factory);
      return factory?.Create (protocol);
    }

    public ITlsUpgradeProvider CreateTlsUpgradeProvider ()
    {
      lock (thisLock)
        return tlsUpgradeProviderFactory?.Create ();
    }
  }
}
