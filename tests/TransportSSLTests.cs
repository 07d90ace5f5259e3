/*
 * Tests for TransportSSL, each drawing a transport from TransportManager after Initialize and
 * opening it to "localhost" on a TlsTestServer. They cover which protocol the factory serves, an
 * open to a trusted server, and when an untrusted certificate may open. They also check how policy
 * errors map to HRESULTs, how failed connects are reported, and the close and dispose rules.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.TransportSSL;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxSecSSL;

namespace Proxy.Tests {
  public class TransportSSLTests
  {
    /// <summary>
    /// SslException maps a certificate that failed on the chain to this value.
    /// </summary>
    const int CERT_E_UNTRUSTEDROOT = unchecked ((int) 0x800B0109);

    public TransportSSLTests ()
    {
      TransportSSL.Initialize ();
    }

    static ITransport CreateTransport ()
    {
      return TransportManager.Instance.CreateTransport (TransportProtocols.SSL);
    }

    /// <summary>
    /// A null certError means no earlier approval is offered.
    /// </summary>
    static Task<TransportConnectionAttributes> Open (ITransport transport, int port, ProxyCertError certError = null)
    {
      return transport.OpenAsync (TransportProtocols.SSL, "localhost", port, certError);
    }

    [Fact]
    public void InitializeRegistersTheFactoryForSslOnly ()
    {
      Assert.IsType<TransportSSL> (CreateTransport ());
      // The factory serves only SSL and returns null for TCP.
      Assert.Null (new TransportSSLFactory ().Create (TransportProtocols.TCP));
    }

    [Fact]
    public async Task OpensToATrustedServerAndCarriesBytesBothWays ()
    {
      using (var server = new TlsTestServer (true)) {
        ITransport transport = CreateTransport ();
        // Before the transport is opened there is no authenticated stream, so the level is "None".
        Assert.Equal ("None", transport.SecurityLevelString);
        TransportConnectionAttributes attributes = await Open (transport, server.Port);
        Assert.Equal (server.Port, attributes.Peer.Address.Port);
        // A trusted certificate leaves no certificate error in the attributes.
        Assert.Null (attributes.CertError);
        Assert.True (transport.TrustedSSLCertificate);
        // The level string starts with the negotiated protocol, followed by a space and the cipher
        // suite.
        Assert.StartsWith ("Tls12 ", transport.SecurityLevelString);
        await TlsTestServer.AssertEchoes (transport.GetStream ());
      }
    }

    [Fact]
    public async Task AnUntrustedCertificateOpensOnlyWhenAcceptedOrAllowed ()
    {
      using (var server = new TlsTestServer (false))
      using (var other = new TlsTestServer (false)) {
        // Without an approval or AllowUntrustedCertificate, an untrusted certificate is refused.
        var refused = await Assert.ThrowsAsync<UntrustedCertificateException> (() => Open (CreateTransport (), server.Port));
        Assert.Equal (server.Certificate.GetCertHash (), refused.CertError.Cert.Thumbprint);
        // The error and the exception's HResult both carry CERT_E_UNTRUSTEDROOT, because the
        // certificate's name matches and only the chain fails.
        Assert.Equal (CERT_E_UNTRUSTEDROOT, refused.CertError.Error);
        Assert.Equal (CERT_E_UNTRUSTEDROOT, refused.HResult);

        // Approving the returned error and passing it to a new open lets this same certificate
        // through. The open still reports the error and does not count the certificate as trusted.
        refused.CertError.Action = CertErrorAction.DEM_CERT_ACTION_ACCEPT;
        ITransport accepted = CreateTransport ();
        Assert.Equal (CERT_E_UNTRUSTEDROOT, (await Open (accepted, server.Port, refused.CertError)).CertError.Error);
        Assert.False (accepted.TrustedSSLCertificate);
        // The approval holds for that certificate only.
        await Assert.ThrowsAsync<UntrustedCertificateException> (() => Open (CreateTransport (), other.Port, refused.CertError));

        // AllowUntrustedCertificate lets any certificate through, here the one from the other
        // server, and still reports its error.
        ITransport allowing = CreateTransport ();
        allowing.AllowUntrustedCertificate = true;
        Assert.Equal (CERT_E_UNTRUSTEDROOT, (await Open (allowing, other.Port)).CertError.Error);
        Assert.False (allowing.TrustedSSLCertificate);
      }
    }

    /// <summary>
    /// The second row shows that chain errors win when both flags are set.
    /// </summary>
    [Theory]
    [InlineData (SslPolicyErrors.None, 0)]
    [InlineData (SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch, 0x800B0109)]
    [InlineData (SslPolicyErrors.RemoteCertificateNameMismatch, 0x800B010F)]
    [InlineData (SslPolicyErrors.RemoteCertificateNotAvailable, 0x80004005)]
    public void PolicyErrorsMapToHRESULTs (SslPolicyErrors errors, uint hresult)
    {
      Assert.Equal (unchecked ((int) hresult), SslException.SslPolicyErrorsToHRESULT (errors));
    }

    [Fact]
    public async Task FailuresToConnectAreReported ()
    {
      // Starting and then stopping a listener gives a port that nothing listens on, so the connect
      // is refused.
      var listener = new TcpListener (IPAddress.Loopback, 0);
      listener.Start ();
      int closedPort = ((IPEndPoint) listener.LocalEndpoint).Port;
      listener.Stop ();
      var refused = await Assert.ThrowsAsync<PrxNetClientException> (() => Open (CreateTransport (), closedPort));
      // The refusal comes back as 0xC004C04D with the matching text from
      // HRESULT.GetProxyErrorString.
      Assert.Equal (unchecked ((int) 0xC004C04D), refused.HResult);
      Assert.Equal ("The connection was refused.", refused.Message);

      // An SSL transport rejects the TCP protocol with ArgumentException.
      await Assert.ThrowsAsync<ArgumentException> (
        () => CreateTransport ().OpenAsync (TransportProtocols.TCP, "localhost", closedPort, null));
      // 70000 is beyond the largest TCP port, 65535, and is rejected as a bad target.
      await Assert.ThrowsAsync<BadProtocolTargetException> (() => Open (CreateTransport (), 70000));
    }

    [Fact]
    public async Task CloseAndDisposeEndTheTransport ()
    {
      using (var server = new TlsTestServer (false)) {
        var transport = (TransportSSL) CreateTransport ();
        // AllowUntrustedCertificate lets the open succeed without touching the Root store.
        transport.AllowUntrustedCertificate = true;
        await Open (transport, server.Port);
        var stream = transport.GetStream ();
        // After Close the stream is shut, and GetStream, Close and Open each throw
        // TransportClosedException.
        transport.Close ();
        Assert.False (stream.CanRead);
        Assert.Throws<TransportClosedException> (() => transport.GetStream ());
        Assert.Throws<TransportClosedException> (() => transport.Close ());
        await Assert.ThrowsAsync<TransportClosedException> (() => Open (transport, server.Port));

        // Dispose may be called twice, and after it calls throw ObjectDisposedException instead of
        // TransportClosedException.
        transport.Dispose ();
        transport.Dispose ();
        Assert.Throws<ObjectDisposedException> (() => transport.GetStream ());
        Assert.Throws<ObjectDisposedException> (() => transport.Close ());
      }
    }
  }
}
