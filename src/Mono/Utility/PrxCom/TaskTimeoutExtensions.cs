using System;
using System.Threading.Tasks;

namespace Proxy.Mono.Utility.PrxCom {
  public static class TaskTimeoutExtensions
  {
    /// <summary>
    /// Completes as the task does, or throws TimeoutException when the time runs out first.
    /// </summary>
    public static Task TimeoutAfter (this Task task, TimeSpan timeout)
    {
      return task.WaitAsync (timeout);
    }
  }
}
