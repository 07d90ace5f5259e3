using System;

namespace Proxy.Mono.Utility.PrxCom {
  public enum EncodingTypes
  {
    DEM_ENCODED = 1   // DER
  }

  /// <summary>
  /// A caller that got a certificate error back sets DEM_CERT_ACTION_ACCEPT on it to approve that
  /// certificate on the next connection.
  /// </summary>
  public enum CertErrorAction
  {
    DEM_CERT_ACTION_NONE,
    DEM_CERT_ACTION_ACCEPT
  }

  public class ProxyEncodedCert
  {
    public byte[] Data { get; set; }
    public uint Encoding { get; set; }
    public string Name { get; set; }
    public byte[] Thumbprint { get; set; }
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
  }

  /// <summary>
  /// A certificate that failed validation, the HRESULT of the failure and what the caller decided.
  /// </summary>
  public class ProxyCertError
  {
    public ProxyEncodedCert Cert { get; set; }
    public CertErrorAction Action { get; set; }
    public int Error { get; set; }
  }
}
