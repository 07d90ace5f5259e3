using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Utility.PrxSecSSL {
  public class SSLCertificateValidation
  {
    private bool allowUntrusted;
    private ProxyCertError certErrorWithAction;
    private string hostName;

    public SSLCertificateValidation (bool allowUntrusted, ProxyCertError certErrorWithAction, string hostName)
    {
      this.allowUntrusted = allowUntrusted;
      this.certErrorWithAction = certErrorWithAction;
      this.hostName = hostName;
    }

    /// <summary>
    /// Gives an SslException for any policy error; a flawed certificate passes only when untrusted
    /// ones are allowed, or when the caller approved this very certificate.
    /// </summary>
    public bool ValidateRemoteCertificate (X509Certificate certificate, X509Chain chain,
                                           SslPolicyErrors sslPolicyErrors, out SslException exception)
    {
      exception = null;
      if (sslPolicyErrors == SslPolicyErrors.None)
        return true;

      exception = new SslException (certificate, sslPolicyErrors, hostName);
      if (allowUntrusted)
        return true;
      return certErrorWithAction != null && certErrorWithAction.Action == CertErrorAction.DEM_CERT_ACTION_ACCEPT
        && certErrorWithAction.Cert.Thumbprint.SequenceEqual (certificate.GetCertHash ());
    }
  }
}
