// Stand-in for the schema engine's logging: one process-wide logger that the engine reports its
// steps to (registration, comparison, script building).
namespace ZalriLio.SQLCompare.Logging.Log;

[Flags]
public enum LogLevel
{
    None = 0,
    Error = 1,
    Warning = 2,
    Info = 4,
    Debug = 8,
    AllMessages = Error | Warning | Info | Debug,
}

public interface ILogger : IDisposable
{
    LogLevel Level { get; set; }

    void Log(LogLevel level, string productName, string component, string message);
}

public static class Logger
{
    private static ILogger? _logger;
    private static string _productName = "";

    public static void Initialize(ILogger logger, string productName)
    {
        _logger = logger;
        _productName = productName;
    }

    internal static void Log(string component, string message, LogLevel level = LogLevel.Info) =>
        _logger?.Log(level, _productName, component, message);
}
