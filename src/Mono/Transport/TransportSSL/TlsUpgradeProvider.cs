/*
 * Upgrades an already-open stream to TLS as a client, using the factory that Initialize registers
 * with the transport manager. TlsUpgradeAsClient wraps the stream in an SslStream whose callback,
 * ValidateRemoteCertificate, records the outcome in TrustedSSLCertificate and LastCertError. The
 * catch blocks then use LastCertError to choose between an untrusted-certificate error and a
 * general authentication failure. Each instance does at most one upgrade: thisLock guards
 * UpgradedSslStream and IsClosing, and once either is set a new upgrade is refused. Close shuts
 * the TLS stream but keeps it for Dispose, which closes it only if Close never ran and then
 * disposes it.
 */
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.IO;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxSecSSL;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.Transport.TransportSSL {
  public class TlsUpgradeProvider : ITlsUpgradeProvider, IDisposable
  {
    /// <summary>
    /// The default protocol is TLS 1.2.
    /// </summary>
    public static void Initialize(SslProtocols sslProtocols = SslProtocols.Tls12)
    {
      // UseSslProtocols is static, so this choice applies to every provider the registered factory
      // creates.
      UseSslProtocols = sslProtocols;
      TransportManager.Instance.RegisterTlsUpgradeProviderFactory(new TlsUpgradeProviderFactory());
    }

    public static SslProtocols UseSslProtocols { get; set; }

    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
      if (IsDisposed)
        return;
      IsDisposed = true;

      // Taking and clearing UpgradedSslStream under the lock hands the stream to this call alone.
      // raw_close is true only when Close has not already closed it, so the stream is closed at
      // most once.
      bool raw_close = false;
      SslStream ss = null;
      lock (thisLock) {
        raw_close = ! IsClosing;
        IsClosing = true;
        ss = UpgradedSslStream;
        UpgradedSslStream = null;
      }
      if (ss != null) {
        if (raw_close)
          ss.Close ();
        ss.Dispose ();
      }
    }

    private object thisLock = new object ();
    /// <summary>
    /// Returns the SslStream itself; it is built with leaveInnerStreamOpen true, so closing or
    /// disposing it leaves internalStream open for its owner.
    /// </summary>
    public async Task<Stream> TlsUpgradeAsClient(Stream internalStream, TLSUpgradeParams upgradeParams)
    {
      if (IsDisposed) {
        throw new ObjectDisposedException ("TlsUpgradeProvider");
      }

      // Creating the stream inside the lock keeps the one-upgrade rule when two calls race: the
      // second sees UpgradedSslStream set and throws.
      lock (thisLock) {
        if (UpgradedSslStream != null || IsClosing ) {
          throw new InvalidOperationException ("This instance of TlsUpgradeProvider already did upgrade or closing.");
        }
        UpgradedSslStream = new SslStream (internalStream, true, ValidateRemoteCertificate);
      }

      // Stays false unless the callback runs and reports a clean validation.
      TrustedSSLCertificate = false;

      // Must be set before the handshake, because ValidateRemoteCertificate reads TargetHost from
      // it during AuthenticateAsClientAsync.
      CurrentUpgradeParams = upgradeParams;

      try {
        // No client certificates and no revocation check; a false return from the callback makes
        // this throw AuthenticationException.
        await UpgradedSslStream.AuthenticateAsClientAsync (CurrentUpgradeParams.TargetHost, null, UseSslProtocols, false);
        return UpgradedSslStream;
      } catch (IOException e) {
        Log.WriteError (0x100, "TlsUpgradeAsClient caught System.IO.IOException" +
                          " exception in SslStream.AuthenticateAsClientAsync: {0}", e.Message);
        // A recorded certificate error means validation caused the failure, so it is reported as
        // untrusted rather than as a plain handshake failure.
        if (LastCertError != null)
          throw new UntrustedCertificateException (LastCertError);
        throw new FailedSSLAuthentication ();
      } catch (AuthenticationException e) {
        Log.WriteError (0x100, "TlsUpgradeAsClient caught System.Security.Authentication.AuthenticationException" +
                          " exception in SslStream.AuthenticateAsClientAsync: {0}", e.Message);
        if (LastCertError != null)
          throw new UntrustedCertificateException (LastCertError);
        throw new FailedSSLAuthentication ();
      } catch (Exception e) {
        Log.WriteError (0x100, "TlsUpgradeAsClient caught generic" +
                          " exception in SslStream.AuthenticateAsClientAsync: {0}", e.Message);
        // IsSubclassOf is false for PrxNetClientException itself, so only derived types become
        // FailedSSLAuthentication; that exact type and any other exception are rethrown unchanged.
        if (LastCertError != null)
          throw new UntrustedCertificateException (LastCertError);
        else if (e.GetType().IsSubclassOf (typeof (PrxNetClientException)))
          throw new FailedSSLAuthentication ();
        throw;
      }
    }

    /// <summary>
    /// A repeated Close returns quietly. The stream reference is kept so Dispose can still dispose
    /// it without closing it a second time.
    /// </summary>
    public void Close()
    {
      if (IsDisposed) {
        throw new ObjectDisposedException ("TlsUpgradeProvider");
      }

      SslStream ss = null;
      lock (thisLock) {
        if (IsClosing)
          return ;
        IsClosing = true;
        ss = UpgradedSslStream;
      }
      if (ss != null)
        ss.Close();
    }

    public bool TrustedSSLCertificate { get; set; }

    private bool ValidateRemoteCertificate(object sender, X509Certificate certificate,
                                           X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      Log.WriteInfo(0x1100, "ValidateRemoteCertificate Got called with " +
                   "Error: {0}, Certificate Subject: {1}", sslPolicyErrors, certificate.Subject);
      LastCertError = null;   
      
      // No permission for untrusted certificates and no earlier error with an action are given
      // here, only the target host.
      SSLCertificateValidation certValidation = new SSLCertificateValidation(false,
                  null, CurrentUpgradeParams.TargetHost);
      SslException remoteCertificateException = null;
      bool validated = certValidation.ValidateRemoteCertificate(certificate, chain, sslPolicyErrors,
                                                                out remoteCertificateException);
      // A reported policy problem becomes a ProxyCertError holding the certificate's DER bytes,
      // subject, hash and validity window, with no action chosen.
      if (remoteCertificateException != null) {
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

    private SslStream UpgradedSslStream { get; set; }

    private bool IsClosing { get; set; }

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

    private ProxyCertError LastCertError;
    private TLSUpgradeParams CurrentUpgradeParams;
  }
}
