namespace Proxy.Mono.Utility.PrxLog {
  /// <summary>
  /// Writes to a shared Logger on behalf of one object, so each line names that object.
  /// </summary>
  public class InstanceLogger
  {
    private Logger logger;
    private object instance;

    public InstanceLogger (Logger logger, object instance)
    {
      this.logger = logger;
      this.instance = instance;
    }

    public void WriteInfo (int mask, string format, params object[] args)
    {
      logger.Write ("INFO", mask, instance, format, args);
    }

    public void WriteError (int mask, string format, params object[] args)
    {
      logger.Write ("ERROR", mask, instance, format, args);
    }
  }
}
