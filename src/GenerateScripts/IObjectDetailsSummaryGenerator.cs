/*
 * Builds an ObjectDetailsSummary for the selected changes of a ComparisonArtifact; unlike script
 * generation, it requires a progress sink that is not null.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal interface IObjectDetailsSummaryGenerator
{
    ObjectDetailsSummary GenerateForSelectedDifferences(ComparisonArtifact artifact, IReadOnlyCollection<string> changes, GenerateScriptsSettings settings, IProgress<ProgressMessage> progress);
}
