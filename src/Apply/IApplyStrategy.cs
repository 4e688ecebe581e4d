/*
 * Checks whether a target ComparisonSource suits this strategy, and offers Apply and DryRun, which
 * take identical arguments and each return a ComparisonApplySummary asynchronously while reporting
 * progress messages.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;

namespace ZalriLio.Flyway.Comparison.SqlServer.Apply;

internal interface IApplyStrategy
{
    bool IsApplicableForSource(ComparisonSource target);

    Task<ComparisonApplySummary> Apply(ComparisonArtifact artifact, ComparisonSource target, string workingDirectory, IEnumerable<string> changes, ApplySettings settings, IProgress<ProgressMessage> progress);

    Task<ComparisonApplySummary> DryRun(ComparisonArtifact artifact, ComparisonSource target, string workingDirectory, IEnumerable<string> changes, ApplySettings settings, IProgress<ProgressMessage> progress);
}
