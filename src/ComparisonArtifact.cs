/*
 * Bundles one comparison's project id, source and target databases, static data session,
 * differences, settings and user data; disposing it releases the session, then source, then
 * target.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer;

internal sealed record ComparisonArtifact(
    string ProjectId,
    IDatabase Source,
    IDatabase Target,
    IComparisonSession StaticDataDifferences,
    IReadOnlyCollection<ComparisonDifference> ComparisonResult,
    ComparisonSettings ComparisonSettings,
    object UserData) : IDisposable
{
    public void Dispose()
    {
        StaticDataDifferences.Dispose();
        Source.Dispose();
        Target.Dispose();
    }
};
