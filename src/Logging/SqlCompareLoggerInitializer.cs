/*
 * Wraps the host logger in a SqlCompareLoggerAdapter and registers it with the SQL Compare Logger
 * under the given product name.
 */
using ZalriLio.SQLCompare.Logging.Log;
using ZalriLio.Flyway.ComparisonCommandLine;
using ILogger = ZalriLio.Flyway.ComparisonCommandLine.ILogger;

namespace ZalriLio.Flyway.Comparison.SqlServer.Logging;

internal sealed class SqlCompareLoggerInitializer : ISqlCompareLoggerInitializer
{
    private readonly ILogger _logger;

    public SqlCompareLoggerInitializer(ILogger logger)
    {
        _logger = logger;
    }

    public void Initialize(string productName)
    {
        Logger.Initialize(new SqlCompareLoggerAdapter(_logger), productName);
    }
}
