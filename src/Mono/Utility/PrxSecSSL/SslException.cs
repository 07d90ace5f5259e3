/*
 * Exception for a certificate that failed validation, keeping the certificate and the
 * SslPolicyErrors. Its HResult is the HRESULT mapped from those errors.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Proxy.Mono.Utility.PrxSecSSL {
  /// <summary>
  /// A certificate of a host that failed validation; HResult is the policy error as an HRESULT.
  /// </summary>
  public class SslException : Exception
  {
    public SslException (X509Certificate certificate, SslPolicyErrors policyError, string hostName)
      : base (String.Format ("The certificate of {0} failed validation: {1}.", hostName, policyError))
    {
      Certificate = certificate;
      PolicyError = policyError;
      HResult = SslPolicyErrorsToHRESULT (policyError);
    }

    public X509Certificate Certificate { get; private set; }

    public SslPolicyErrors PolicyError { get; private set; }

    /// <summary>
    /// The flags are checked in a fixed order, so chain errors win: ChainErrors with NameMismatch
    /// gives 0x800B0109, NameMismatch alone gives 0x800B010F, any other nonzero value such as
    /// RemoteCertificateNotAvailable gives 0x80004005, and None gives 0.
    /// </summary>
    public static int SslPolicyErrorsToHRESULT (SslPolicyErrors errors)
    {
      if (errors == SslPolicyErrors.None)
        return 0;
      if (errors.HasFlag (SslPolicyErrors.RemoteCertificateChainErrors))
        return unchecked ((int) 0x800B0109);   // CERT_E_UNTRUSTEDROOT
      if (errors.HasFlag (SslPolicyErrors.RemoteCertificateNameMismatch))
        return unchecked ((int) 0x800B010F);   // CERT_E_CN_NO_MATCH
      return unchecked ((int) 0x80004005);     // E_FAIL
    }
  }
}
