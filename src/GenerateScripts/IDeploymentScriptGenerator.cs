/*
 * Generates, for the chosen changes of a ComparisonArtifact, a script for outputScriptPath or an
 * undo script for an optional undoScriptPath; both run asynchronously, accept a null progress sink
 * and a cancellation token, and return a DeploymentDetailsSummary.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal interface IDeploymentScriptGenerator
{
    Task<DeploymentDetailsSummary> GenerateForSelectedDifferences(ComparisonArtifact artifact, IReadOnlyCollection<string> changes, string outputScriptPath, string workingDirectory, GenerateScriptsSettings settings, IProgress<ProgressMessage>? progress, CancellationToken cancellationToken);

    Task<DeploymentDetailsSummary> GenerateUndoForSelectedDifferences(ComparisonArtifact artifact, IReadOnlyCollection<string> changes, string? undoScriptPath, string workingDirectory, GenerateScriptsSettings settings, IProgress<ProgressMessage>? progress, CancellationToken cancellationToken);
}
