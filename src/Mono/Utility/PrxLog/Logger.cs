using System;
using System.Runtime.CompilerServices;

namespace Proxy.Mono.Utility.PrxLog {
  /// <summary>
  /// A named log that writes each entry as one line to standard error.
  /// </summary>
  public class Logger
  {
    public Logger (string name)
    {
      Name = name;
    }

    public string Name { get; private set; }

    internal void Write (string level, int mask, object instance, string format, object[] args)
    {
      Console.Error.WriteLine ("{0} {1} 0x{2:X} {3}#{4}: {5}", Name, level, mask, instance.GetType ().Name,
                               RuntimeHelpers.GetHashCode (instance), String.Format (format, args));
    }
  }
}
