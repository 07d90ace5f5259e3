/*
 * Turns connection-failure HRESULTs into messages. The int is cast to uint so the cases can be
 * written as hex values above 0x7FFFFFFF, and an unknown code such as 0x80004005 gives "Error
 * 0x80004005.".
 */
using System;

namespace Proxy.Mono.Utility.PrxCom {
  public static class HRESULT
  {
    public static string GetProxyErrorString (int hresult)
    {
      switch (unchecked ((uint) hresult)) {
        case 0xC004C04E:
          return "The address is already in use.";
        case 0xC004C050:
          return "The host was not found.";
        case 0xC004C001:
          return "The network or the host is unreachable.";
        case 0xC004C04D:
          return "The connection was refused.";
        default:
          return String.Format ("Error 0x{0:X8}.", hresult);
      }
    }
  }
}
