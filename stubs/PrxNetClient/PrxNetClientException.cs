// Stand-in for the network client library that loads transport plug-ins (the host program),
// which can't be had here: the errors a transport reports to the host.
using System;

using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient {
  public class PrxNetClientException : Exception
  {
    public PrxNetClientException (string message, bool flag)
      : this (message, unchecked ((int) 0x80004005), flag)   // E_FAIL
    {
    }

    public PrxNetClientException (string message, int hresult, bool flag) : base (message)
    {
      HResult = hresult;
      Flag = flag;
    }

    public bool Flag { get; }
  }

  public class FailedSSLAuthentication : PrxNetClientException
  {
    public FailedSSLAuthentication () : base ("SSL authentication failed.", true)
    {
    }
  }

  public class TransportClosedException : PrxNetClientException
  {
    public TransportClosedException () : base ("The transport is closed.", true)
    {
    }
  }

  public class BadProtocolTargetException : PrxNetClientException
  {
    public BadProtocolTargetException () : base ("Bad protocol target.", true)
    {
    }
  }

  public class UntrustedCertificateException : PrxNetClientException
  {
    public UntrustedCertificateException (ProxyCertError certError)
      : base ("The server's certificate is not trusted.", certError.Error, true)
    {
      CertError = certError;
    }

    public ProxyCertError CertError { get; private set; }
  }
}
