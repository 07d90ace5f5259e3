/*
 * Command-line client that sends each line of standard input over a secure connection and prints
 * each reply. It reads HOST PORT and flags, registers the SSL transport and the upgrade provider
 * with TransportManager, and then connects one of two ways. With --upgrade it opens plain TCP
 * itself and hands that stream to an upgrade provider. Otherwise it opens an SSL transport, and if
 * the certificate is refused it shows the certificate, asks the user, and retries on a new
 * transport that carries the approved error. It exits with 0 on success, 1 on a declined
 * certificate or a PrxNetClientException, and 2 on bad usage.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.TransportSSL;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Example {
  /// <summary>
  /// Plays the network client's part: loads the plug-in, takes a transport or an upgrade provider
  /// from the TransportManager, and sends each line of standard input over TLS.
  /// </summary>
  public static class Program
  {
    public static async Task<int> Main (string[] args)
    {
      // Anything starting with "--" is a flag, so flags may come anywhere. For example,
      // "example.org 443 --upgrade" leaves exactly two positional arguments.
      string[] positional = args.Where (a => !a.StartsWith ("--")).ToArray ();
      int port;
      // The port only has to parse as an int here. The tests show the transport itself rejects an
      // out-of-range port such as 70000 with BadProtocolTargetException.
      if (positional.Length != 2 || !int.TryParse (positional[1], out port)) {
        Console.Error.WriteLine ("usage: dotnet run --project example -- HOST PORT [--allow-untrusted] [--upgrade]");
        return 2;
      }
      string host = positional[0];
      bool allowUntrusted = args.Contains ("--allow-untrusted");

      // Both registrations must run before the TransportManager.Instance calls below, which only
      // hand out what was registered.
      TransportSSL.Initialize ();
      TlsUpgradeProvider.Initialize ();
      try {
        // The upgrade path ignores --allow-untrusted; only the transport path reads it.
        if (args.Contains ("--upgrade")) {
          using (var client = new TcpClient ()) {
            await client.ConnectAsync (host, port);
            // TargetHost is the name the server's certificate is checked against during the
            // upgrade.
            ITlsUpgradeProvider provider = TransportManager.Instance.CreateTlsUpgradeProvider ();
            Stream stream = await provider.TlsUpgradeAsClient (client.GetStream (),
                                                               new TLSUpgradeParams { TargetHost = host });
            Console.WriteLine ("Trusted certificate: {0}", provider.TrustedSSLCertificate);
            await EchoLines (stream);
            // Close must come before Dispose, because the tests show that Close on a disposed
            // provider throws ObjectDisposedException.
            provider.Close ();
            ((IDisposable) provider).Dispose ();
          }
          return 0;
        }

        ITransport transport = TransportManager.Instance.CreateTransport (TransportProtocols.SSL);
        transport.AllowUntrustedCertificate = allowUntrusted;
        TransportConnectionAttributes attributes;
        try {
          // No certificate error is passed on the first try, so only AllowUntrustedCertificate can
          // let a flawed certificate through.
          attributes = await transport.OpenAsync (TransportProtocols.SSL, host, port, null);
        } catch (UntrustedCertificateException e) {
          ((IDisposable) transport).Dispose ();
          // The refused certificate is described so the user can decide whether to accept it.
          ProxyEncodedCert cert = e.CertError.Cert;
          Console.WriteLine ("Untrusted certificate: {0}", cert.Name);
          Console.WriteLine ("  Thumbprint: {0}", Convert.ToHexString (cert.Thumbprint));
          Console.WriteLine ("  Valid from {0} to {1}", cert.NotBefore, cert.NotAfter);
          Console.WriteLine ("  Error: 0x{0:X8}", e.CertError.Error);
          Console.Write ("Accept this certificate? [y/N] ");
          // Only an exact "y" after trimming continues; any other answer, or end of input (null),
          // exits with 1.
          if (Console.ReadLine ()?.Trim () != "y")
            return 1;
          // Marking the returned error as accepted lets validation pass on the next open, but only
          // for a certificate whose hash equals this thumbprint.
          e.CertError.Action = CertErrorAction.DEM_CERT_ACTION_ACCEPT;
          // A new transport is needed because the first one was disposed in this handler.
          transport = TransportManager.Instance.CreateTransport (TransportProtocols.SSL);
          transport.AllowUntrustedCertificate = allowUntrusted;
          attributes = await transport.OpenAsync (TransportProtocols.SSL, host, port, e.CertError);
        }
        Console.WriteLine ("Connected to {0}", attributes.Peer.Address);
        Console.WriteLine ("Security: {0}", transport.SecurityLevelString);
        Console.WriteLine ("Trusted certificate: {0}", transport.TrustedSSLCertificate);
        // The tests show CertError is set when a flawed certificate was let through, whether by
        // approval or by AllowUntrustedCertificate, and null when it was trusted.
        if (attributes.CertError != null)
          Console.WriteLine ("Certificate error: 0x{0:X8}", attributes.CertError.Error);
        await EchoLines (transport.GetStream ());
        transport.Close ();
        ((IDisposable) transport).Dispose ();
        return 0;
      } catch (PrxNetClientException e) {
        // For example, a refused connection prints "The connection was refused." with HResult
        // 0xC004C04D.
        Console.Error.WriteLine ("{0} (HResult 0x{1:X8})", e.Message, e.HResult);
        return 1;
      }
    }

    /// <summary>
    /// Sends one line and waits for one reply line before reading the next line of input. AutoFlush
    /// pushes each line out before the read; without it the read would wait on data still sitting
    /// in the writer's buffer. The loop stops when standard input ends.
    /// </summary>
    private static async Task EchoLines (Stream stream)
    {
      var reader = new StreamReader (stream);
      var writer = new StreamWriter (stream) { AutoFlush = true };
      string line;
      while ((line = Console.ReadLine ()) != null) {
        await writer.WriteLineAsync (line);
        Console.WriteLine (await reader.ReadLineAsync ());
      }
    }
  }
}
