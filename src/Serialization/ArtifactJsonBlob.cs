/*
 * Shape of the artifact's JSON entry, holding options as text and filters as mementos beside the
 * result and user data.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer.Serialization;

internal sealed record ArtifactJsonBlob(
    uint FormatVersion,
    string ProjectId,
    IReadOnlyCollection<ComparisonDifference> ComparisonResult,
    string Options,
    IReadOnlyCollection<FilterMemento> Filters,
    object UserData
);
