/*
 * Loopback TLS echo server for the tests, using a self-signed certificate made for localhost.
 * Creating it starts a background accept loop, and each accepted client is served on its own task.
 * When trusted is true, the certificate is added to the CurrentUser Root store and removed again
 * in Dispose. AssertEchoes sends four bytes and checks they come back unchanged.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace Proxy.Tests {
  /// <summary>
  /// A TLS server on loopback that sends back every byte it gets, with a certificate for localhost.
  /// When trusted, the certificate stands in the CurrentUser Root store until Dispose.
  /// </summary>
  public sealed class TlsTestServer : IDisposable
  {
    /// <summary>
    /// Port 0 lets the system choose a free port; the Port property reads the real one back after
    /// Start.
    /// </summary>
    private TcpListener listener = new TcpListener (IPAddress.Loopback, 0);
    private bool trusted;

    public TlsTestServer (bool trusted)
    {
      this.trusted = trusted;
      // The certificate is valid from a day ago to a day ahead. Its DNS name "localhost" matches
      // the tests' target host, so an untrusted server fails only on the chain.
      var request = new CertificateRequest ("CN=TlsTestServer", RSA.Create (2048), HashAlgorithmName.SHA256,
                                            RSASignaturePadding.Pkcs1);
      var names = new SubjectAlternativeNameBuilder ();
      names.AddDnsName ("localhost");
      request.CertificateExtensions.Add (names.Build ());
      Certificate = request.CreateSelfSigned (DateTimeOffset.Now.AddDays (-1), DateTimeOffset.Now.AddDays (1));
      // A fresh copy is loaded from the raw bytes for the store; Dispose removes the certificate
      // by matching it against the store.
      if (trusted)
        ChangeRootStore (store => store.Add (X509CertificateLoader.LoadCertificate (Certificate.RawData)));
      listener.Start ();
      // The accept loop runs in the background and is not awaited.
      _ = ServeAsync ();
    }

    public X509Certificate2 Certificate { get; }

    public int Port { get { return ((IPEndPoint) listener.LocalEndpoint).Port; } }

    private async Task ServeAsync ()
    {
      while (true) {
        TcpClient client = await listener.AcceptTcpClientAsync ();
        // Each client runs on its own task so the loop can accept the next one at once.
        _ = Task.Run (async () => {
          using (client)
          using (var ssl = new SslStream (client.GetStream ())) {
            try {
              await ssl.AuthenticateAsServerAsync (Certificate);
              // Copying the stream onto itself sends every decrypted byte straight back to the
              // client.
              await ssl.CopyToAsync (ssl);
            } catch (Exception) {
              // The client refused the certificate or went away.
            }
          }
        });
      }
    }

    public static async Task AssertEchoes (Stream stream)
    {
      byte[] sent = { 1, 2, 3, 4 };
      await stream.WriteAsync (sent);
      byte[] received = new byte[sent.Length];
      // ReadExactlyAsync keeps reading until all four bytes arrive, since a single read may return
      // fewer.
      await stream.ReadExactlyAsync (received);
      Assert.Equal (sent, received);
    }

    private void ChangeRootStore (Action<X509Store> change)
    {
      using (var store = new X509Store (StoreName.Root, StoreLocation.CurrentUser)) {
        store.Open (OpenFlags.ReadWrite);
        change (store);
      }
    }

    public void Dispose ()
    {
      listener.Stop ();
      // The certificate is removed only when the constructor added it.
      if (trusted)
        ChangeRootStore (store => store.Remove (Certificate));
    }
  }
}
