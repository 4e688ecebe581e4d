/*
 * Runs the engine schema comparison of source against target and wraps any failure in a
 * ComparisonException.
 */
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare;

internal sealed class DatabaseComparer : IDatabaseComparer
{
    private readonly ILogger logger;

    public DatabaseComparer(ILogger logger)
    {
        this.logger = logger;
    }

    public Differences Compare(IDatabase source, IDatabase target, Options options)
    {
        try
        {
            return source.CompareWith(target, options);
        }
        catch (Exception e)
        {
            // The stack trace goes only to the verbose log, and the thrown exception carries the
            // message and the original error.
            logger.LogVerbose(e.Message + Environment.NewLine + e.StackTrace);
            throw new ComparisonException(ComparisonError.Codes.DatabaseComparisonFailed, e.Message, e);
        }
    }
}
