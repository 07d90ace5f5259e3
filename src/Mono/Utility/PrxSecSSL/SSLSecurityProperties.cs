using System;
using System.Net.Security;

namespace Proxy.Mono.Utility.PrxSecSSL {
  public static class SSLSecurityProperties
  {
    /// <summary>
    /// The negotiated protocol and cipher suite, or "None" before the stream is authenticated.
    /// </summary>
    public static string GetSecurityLevelString (SslStream stream)
    {
      if (stream == null || !stream.IsAuthenticated)
        return "None";
      return String.Format ("{0} {1}", stream.SslProtocol, stream.NegotiatedCipherSuite);
    }
  }
}
