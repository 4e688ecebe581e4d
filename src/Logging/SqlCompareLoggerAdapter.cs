/*
 * Adapts the host's logger to the SQL Compare logging interface, so that engine messages show up
 * in the host's verbose output.
 */
using System;
using ZalriLio.SQLCompare.Logging.Log;
using ZalriLio.Flyway.ComparisonCommandLine;
using ILogger = ZalriLio.Flyway.ComparisonCommandLine.ILogger;
// ReSharper disable SuggestVarOrType_SimpleTypes

namespace ZalriLio.Flyway.Comparison.SqlServer.Logging;

internal sealed class SqlCompareLoggerAdapter : ZalriLio.SQLCompare.Logging.Log.ILogger
{
    // The level at which to log messages
    private volatile LogLevel _logLevel;
    private readonly ILogger _logger;

    public SqlCompareLoggerAdapter(ILogger logger)
    {
        _logger = logger;
        // Starts at AllMessages, so no message is dropped by level until Level is set.
        _logLevel = LogLevel.AllMessages;
    }

    public void Dispose()
    {
    }

    public LogLevel Level
    {
        get => _logLevel;
        set => _logLevel = value;
    }
        
    /// <summary>
    /// Level is used as flags: a message passes if it shares any bit with Level. It is then written
    /// only when the host logger is at Verbose or above, prefixed by component; productName is not
    /// used.
    /// </summary>
    public void Log(LogLevel level, string productName, string component, string message)
    {
        // Discard logs below the minimum log level
        if ((Level & level) == LogLevel.None)
        {
            return;
        }

        if (_logger.LogLevel >= ComparisonCommandLine.Api.LogLevel.Verbose)
        {
            _logger.LogVerbose(component + " : " + message);
        }
    }
}
