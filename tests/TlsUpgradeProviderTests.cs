/*
 * Tests for TlsUpgradeProvider, taken from TransportManager after Initialize. Each test connects
 * plain TCP to a TlsTestServer, upgrades that stream, and checks the trust result, the echo, the
 * refusal of an untrusted certificate and the close and dispose rules.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.TransportSSL;

namespace Proxy.Tests {
  public class TlsUpgradeProviderTests
  {
    /// <summary>
    /// "localhost" matches the DNS name in TlsTestServer's certificate, so only trust decides the
    /// outcome.
    /// </summary>
    static TLSUpgradeParams upgradeParams = new TLSUpgradeParams { TargetHost = "localhost" };

    /// <summary>
    /// xUnit builds a new instance for each test, so Initialize runs before every test.
    /// </summary>
    public TlsUpgradeProviderTests ()
    {
      TlsUpgradeProvider.Initialize ();
    }

    /// <summary>
    /// The TCP connection must be open before its stream is handed to the provider.
    /// </summary>
    static async Task<Stream> Upgrade (ITlsUpgradeProvider provider, TcpClient client, int port)
    {
      await client.ConnectAsync (IPAddress.Loopback, port);
      return await provider.TlsUpgradeAsClient (client.GetStream (), upgradeParams);
    }

    [Fact]
    public void InitializeRegistersAFactoryOfNewProviders ()
    {
      ITlsUpgradeProvider first = TransportManager.Instance.CreateTlsUpgradeProvider ();
      Assert.IsType<TlsUpgradeProvider> (first);
      // Each call to the manager gives a new provider rather than a shared one.
      Assert.NotSame (first, TransportManager.Instance.CreateTlsUpgradeProvider ());
    }

    [Fact]
    public async Task UpgradesAStreamToATrustedServer ()
    {
      using (var server = new TlsTestServer (true))
      using (var client = new TcpClient ()) {
        ITlsUpgradeProvider provider = TransportManager.Instance.CreateTlsUpgradeProvider ();
        Stream stream = await Upgrade (provider, client, server.Port);
        // The server put its certificate in the Root store, so the provider reports it as trusted.
        Assert.True (provider.TrustedSSLCertificate);
        await TlsTestServer.AssertEchoes (stream);
      }
    }

    [Fact]
    public async Task RefusesAnUntrustedCertificate ()
    {
      using (var server = new TlsTestServer (false))
      using (var client = new TcpClient ()) {
        var refused = await Assert.ThrowsAsync<UntrustedCertificateException> (
          () => Upgrade (TransportManager.Instance.CreateTlsUpgradeProvider (), client, server.Port));
        // The refused error carries the server certificate's hash as its thumbprint, the value a
        // later approval is matched against.
        Assert.Equal (server.Certificate.GetCertHash (), refused.CertError.Cert.Thumbprint);
      }
    }

    [Fact]
    public async Task CloseAndDisposeEndTheProvider ()
    {
      using (var server = new TlsTestServer (true))
      using (var client = new TcpClient ()) {
        var provider = (TlsUpgradeProvider) TransportManager.Instance.CreateTlsUpgradeProvider ();
        Stream stream = await Upgrade (provider, client, server.Port);
        // A provider that has already upgraded one stream refuses a second upgrade with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException> (() => provider.TlsUpgradeAsClient (stream, upgradeParams));
        provider.Close ();
        // A second Close is allowed, and the upgraded stream can no longer be read.
        provider.Close ();
        Assert.False (stream.CanRead);

        provider.Dispose ();
        // A second Dispose is allowed too, but after Dispose both Close and another upgrade throw
        // ObjectDisposedException.
        provider.Dispose ();
        Assert.Throws<ObjectDisposedException> (() => provider.Close ());
        await Assert.ThrowsAsync<ObjectDisposedException> (() => provider.TlsUpgradeAsClient (stream, upgradeParams));
      }
    }
  }
}
