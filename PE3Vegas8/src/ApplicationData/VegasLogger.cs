using NLog;
using NLog.Config;
using NLog.Targets;

namespace ApplicationData
{
  /// <summary>
  /// The plug-in's run log: Init points it at this run's file, Info appends a message as given.
  /// </summary>
  public static class VegasLogger
  {
    static readonly Logger _logger = LogManager.GetLogger("VegasLogger");

    public static void Init(string logFilePath)
    {
      LoggingConfiguration config = new LoggingConfiguration();
      FileTarget file = new FileTarget("file") { FileName = logFilePath, Layout = "${message}" };
      config.AddRule(LogLevel.Info, LogLevel.Fatal, file);
      LogManager.Configuration = config;
    }

    public static void Info(string msg)
    {
      _logger.Info(msg);
    }
  }
}
