/*
 * Holds the shared logger that each SSL transport instance wraps with its own InstanceLogger.
 */
using Proxy.Mono.Utility.PrxLog;

namespace Proxy {
  internal static class Debug
  {
    public static Logger Log = new Logger ("PrxTransportSSL");
  }
}
