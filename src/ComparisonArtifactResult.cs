/*
 * Holds a comparison artifact's project id, differences, settings and user data, without the
 * disposable databases and session.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer;

internal sealed record ComparisonArtifactResult(
    string ProjectId,
    IReadOnlyCollection<ComparisonDifference> ComparisonResult,
    ComparisonSettings ComparisonSettings,
    object UserData);
