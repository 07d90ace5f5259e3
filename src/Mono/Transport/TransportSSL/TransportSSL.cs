/*
 * Opens a TLS client connection over TCP and exposes it as an ITransport, created through the
 * factory that Initialize registers for SSL. OpenAsync resolves the host and connects a dual-mode
 * socket within 15 seconds. It then wraps the network stream in an SslStream and authenticates,
 * while ValidateRemoteCertificate records trust and any certificate error. Failures are mapped
 * onto the client's own exception types, and socket errors are translated through
 * ConvertSocketErrorToHRESULT. thisLock guards the closing flag and the stream fields shared by
 * OpenAsync, Close and GetStream; once Close has run, the instance cannot be opened or read again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxSecSSL;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.TransportSSL {
  public class TransportSSL : ITransport, IDisposable
  {
    public static void Initialize(SslProtocols sslProtocols = SslProtocols.Tls12)
    {
      UseSslProtocols = sslProtocols;
      TransportManager.Instance.RegisterTransportFactory(TransportProtocols.SSL, new TransportSSLFactory ());
    }

    public static SslProtocols UseSslProtocols { get; set; }

    private object thisLock = new object ();
    public TransportSSL()
    {
      Log.WriteInfo (0x100, "TransportSSL Created");
      // An IPv6 socket with DualMode set can connect to IPv4 as well as IPv6 addresses returned by
      // DNS.
      tcpClient = new TcpClient (AddressFamily.InterNetworkV6);
      tcpClient.Client.DualMode = true;
    }

    public void Dispose ()
    {
      // Dispose neither takes the lock nor sets closing; it only releases the stream and client
      // once.
      if (!IsDisposed) {
        if (sslStream != null)
          sslStream.Dispose ();
        tcpClient.Dispose ();
        IsDisposed = true;
      }
    }

    public bool IsDisposed { get; private set; }

    public async Task<TransportConnectionAttributes> OpenAsync(TransportProtocols protocol, string address, int port,
      ProxyCertError certError, IProgress<NetSessionMgrDef.ProgressState> progress = null, CancellationToken cancellationToken = default(CancellationToken))
    {
      if (IsDisposed) {
        throw new ObjectDisposedException ("TransportSSL");
      }

      TcpClient tc = null;
      lock (thisLock) {
        if (closing) {
          throw new TransportClosedException ();
        }
        tc = tcpClient;
      }

      Log.WriteInfo (0x100, "Open(Protocol: {0}, Address: {1}, Port: {2})", protocol, address, port);

      // Stored before the handshake because ValidateRemoteCertificate reads both during it.
      HostName = address;
      CertErrorWithAction = certError;

      // This check sits outside the try, so a wrong protocol surfaces as a plain
      // ArgumentException, not BadProtocolTargetException.
      if (protocol != TransportProtocols.SSL) {
        throw new ArgumentException (String.Format ("Wrong protocol: expecting SSL got {0}.", protocol));
      }

      try {
        IPAddress[] addr = await Dns.GetHostAddressesAsync(address);
        // ConnectAsync tries the resolved addresses in turn, and TimeoutAfter bounds the whole
        // attempt at 15000 ms.
        await tc.ConnectAsync(addr, port).TimeoutAfter(TimeSpan.FromMilliseconds (15000));

        if (!tc.Connected) {
          Log.WriteError (0x100, "OpenAsync Failed to connect.");
          throw new PrxNetClientException ("Failed to connect.", true);
        }

        SslStream ss = null;
        lock (thisLock) {
          // leaveInnerStreamOpen is true, so Close must also shut the TcpClient's network stream
          // itself.
          sslStream = new SslStream (tc.GetStream(), true, ValidateRemoteCertificate);
          ss = sslStream;
        }

        try {
          // The caller's address is the host name checked against the certificate; no client
          // certificates and no revocation check.
          await ss.AuthenticateAsClientAsync (address, null, UseSslProtocols, false);
        } catch (IOException e) {
          Log.WriteError (0x100, "OpenAsync caught System.IO.IOException" +
                          " exception in SslStream.AuthenticateAsClientAsync: {0}", e.Message);
          if (LastCertError != null)
            throw new UntrustedCertificateException (LastCertError);
          throw new FailedSSLAuthentication ();
        } catch (AuthenticationException e) {
          Log.WriteError (0x100, "OpenAsync caught System.Security.Authentication.AuthenticationException" +
                          " exception in SslStream.AuthenticateAsClientAsync: {0}", e.Message);
          if (LastCertError != null)
            throw new UntrustedCertificateException (LastCertError);
          throw new FailedSSLAuthentication ();
        } catch (Exception e) {
          Log.WriteError (0x100, "OpenAsync caught generic" +
                          " exception in SslStream.AuthenticateAsClientAsync: {0}", e.Message);
          if (LastCertError != null)
            throw new UntrustedCertificateException (LastCertError);
          // Other exceptions reach the outer catches: a SocketException gets an error code, and
          // most others are wrapped in PrxNetClientException.
          throw;
        }


        PeerConnection peerConn = ExtractPeerData(tc);
        Log.WriteInfo (0x100, "OpenAsync Sucessfully connected to: {0}", peerConn.Address.ToString());
        // LastCertError can be non-null here when validation passed despite a policy problem, so
        // the caller sees what was accepted.
        return new TransportConnectionAttributes(peerConn, LastCertError);
      } catch (ArgumentException e) {
        // Raised by DNS resolution or connect for inputs such as an empty address or an
        // out-of-range port.
        Log.WriteError (0x100, "OpenAsync caught ArgumentException on " +
                       "TcpClient.ConnectAsync: {0}", e.Message);
        throw new BadProtocolTargetException ();
      } catch (SocketException e) {
        Log.WriteError (0x100, "OpenAsync caught SocketException on " +
          "TcpClient.ConnectAsync: {0}", e.Message);
        // Mapped codes get their text from HRESULT.GetProxyErrorString; unlisted errors map to
        // -2147467259 and keep the socket's own message. Example: ConnectionRefused gives
        // -1073430451 with that code's text.
        int prxErrorCode = ConvertSocketErrorToHRESULT(e.SocketErrorCode);
        if (prxErrorCode != -2147467259)
          throw new PrxNetClientException (HRESULT.GetProxyErrorString(prxErrorCode), prxErrorCode, true);
        else  
          throw new PrxNetClientException (e.Message, prxErrorCode, true);
      } catch (UntrustedCertificateException) {
        // Rethrown as they are, so the catch-all below does not wrap them in
        // PrxNetClientException.
        throw;
      } catch (FailedSSLAuthentication) {
        throw;
      } catch (Exception e) {
        Log.WriteError (0x100, "OpenAsync caught Exception on " +
                       "TcpClient.ConnectAsync: {0}", e.Message);
        throw new PrxNetClientException (e.Message, true);
      }
    }

    /// <summary>
    /// A repeated Close throws TransportClosedException. The flag is set under the lock, and the
    /// objects are closed outside it.
    /// </summary>
    public void Close (bool graceful = false) {
      if (IsDisposed) {
        throw new ObjectDisposedException ("TransportSSL");
      }

      TcpClient tc = null;
      SslStream ss = null;
      lock (thisLock) {
        if (closing) {
          throw new TransportClosedException ();
        }
        closing = true;

        tc = tcpClient;
        ss = sslStream;
      }

      try {
        // Closes the TLS stream, then the network stream it left open, then the client; any
        // exception is logged and swallowed after closing is set.
        if (ss != null)
          ss.Close ();
        if (tc != null) {
          if (tc.Connected && tc.GetStream () != null)
            tc.GetStream ().Close ();
          tc.Close ();
        }
      } catch(Exception e) {
        Log.WriteError (0x100, "Close caught Exception: {0}", e.Message);
      }
    }

    /// <summary>
    /// Returns null if OpenAsync has not yet created the SslStream.
    /// </summary>
    public Stream GetStream() {
      if (IsDisposed) {
        throw new ObjectDisposedException ("TransportSSL");
      }

      lock (thisLock) {
        if (closing) {
          throw new TransportClosedException ();
        }

        return sslStream;
      }
    }

    public bool AllowUntrustedCertificate { get; set; }

    public TransportProtocols TransportProtocol { get { return TransportProtocols.SSL; } }

    public bool NeedFlush { get { return false; } }

    public bool FlushAfterEveryWrite { set { flushAfterEveryWrite = value; }}

    private bool flushAfterEveryWrite = false;
    public bool TrustedSSLCertificate { get; set; }

    public string SecurityLevelString { get {
      // Reads the current sslStream without taking the lock.
      return SSLSecurityProperties.GetSecurityLevelString (sslStream);
    } }

    private bool ValidateRemoteCertificate(object sender, X509Certificate certificate,
                                           X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      LastCertError = null;
      // Unlike TlsUpgradeProvider, this passes the caller's AllowUntrustedCertificate and
      // certificate error to SSLCertificateValidation, which decides acceptance.
      SSLCertificateValidation certValidation = new SSLCertificateValidation(AllowUntrustedCertificate,
                  CertErrorWithAction, HostName);
      SslException remoteCertificateException = null;
      bool validated = certValidation.ValidateRemoteCertificate(certificate, chain, 
                                                   sslPolicyErrors, out remoteCertificateException);
      if (validated) {
        Log.WriteInfo (0x1100, "ValidateRemoteCertificate Got called with " +
                     "Error: {0}, Certificate Subject: {1}", sslPolicyErrors, certificate.Subject);
      } else {
        Log.WriteError (0x1100, "ValidateRemoteCertificate Got called with " +
                      "Error: {0}, Certificate Subject: {1}", sslPolicyErrors, certificate.Subject);
      }
      // The error is recorded whether or not validation passed; only the log level follows the
      // outcome.
      if (remoteCertificateException != null) {
        if (validated) {
          Log.WriteInfo (0x1100, "ValidateRemoteCertificate Got " + 
                        "Policy Error from Validation: {0}", remoteCertificateException.PolicyError);
        } else {
          Log.WriteError (0x1100, "ValidateRemoteCertificate Got " + 
                        "Policy Error from Validation: {0}", remoteCertificateException.PolicyError);
        }
        X509Certificate2 x509 = new X509Certificate2(remoteCertificateException.Certificate);
        ProxyEncodedCert cert = new ProxyEncodedCert();
        cert.Data = x509.Export(X509ContentType.Cert);
        cert.Encoding = (uint) EncodingTypes.DEM_ENCODED;
        cert.Name = x509.SubjectName?.Name;
        cert.Thumbprint = x509.GetCertHash();
        cert.NotBefore = x509.NotBefore;
        cert.NotAfter = x509.NotAfter;
        LastCertError = new ProxyCertError();
        LastCertError.Cert = cert;
        LastCertError.Action = CertErrorAction.DEM_CERT_ACTION_NONE;
        LastCertError.Error = SslException.SslPolicyErrorsToHRESULT(remoteCertificateException.PolicyError);
      }

      // Trusted only when the certificate validated with no policy problem reported.
      TrustedSSLCertificate = validated && remoteCertificateException == null;

      if (!validated) {
        Log.WriteError (0x100, "ValidateRemoteCertificate Certificate: {0} is not valid.", certificate.Subject);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Groups socket errors into the client's codes: TimedOut, HostDown and the other reachability
    /// failures give -1073430527, and HostNotFound, TryAgain and NoData share -1073430448. Any
    /// other value returns -2147467259.
    /// </summary>
    public static int ConvertSocketErrorToHRESULT(SocketError socketError) {
      switch(socketError) {
        case SocketError.AddressAlreadyInUse:
          return -1073430450;
        case SocketError.HostNotFound:
          return -1073430448;
        case SocketError.NetworkDown:
        case SocketError.NetworkUnreachable:
        case SocketError.TimedOut:
        case SocketError.HostDown:
        case SocketError.HostUnreachable:
        case SocketError.SystemNotReady:
          return -1073430527;
        case SocketError.ConnectionRefused:
          return -1073430451;
        case SocketError.TryAgain:
        case SocketError.NoData:
          return -1073430448;
        default:
          return -2147467259;
      }
    }

    private string HostName;
    private ProxyCertError CertErrorWithAction;
    /**
     * We Keep a record of the last Certificate error from the ValidateRemoteCertificate callback.
     */
    private ProxyCertError LastCertError;

    private TcpClient tcpClient;
    private SslStream sslStream;
    /// <summary>
    /// Set only by Close under thisLock and never cleared, so after Close the instance refuses
    /// OpenAsync, GetStream and another Close.
    /// </summary>
    bool closing;
    /// <summary>
    /// Without an IP endpoint the peer is reported as "unknown" on port 0; the protocol is always
    /// given as TCP.
    /// </summary>
    public static PeerConnection ExtractPeerData(TcpClient tcpClient) {
      string peerAddress = "unknown";
      int peerPort = 0;
      var ipEndPoint = tcpClient.Client.RemoteEndPoint as IPEndPoint;

      if (ipEndPoint != null)
      {
        peerPort = ipEndPoint.Port;
        peerAddress = ipEndPoint.Address.ToString();
      }

      return new PeerConnection{
        Protocol = TransportProtocols.TCP, Address = new PeerAddress{Name = peerAddress, Port = peerPort}
      };
    }

    private InstanceLogger instanceLogger;
    /// <summary>
    /// Created on first use and tied to this instance.
    /// </summary>
    private InstanceLogger Log {
      get {
        if (instanceLogger == null)
          instanceLogger = new InstanceLogger (Debug.Log, this);
        return instanceLogger;
      }}
  }
}
