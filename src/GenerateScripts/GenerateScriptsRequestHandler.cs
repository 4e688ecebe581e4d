/*
 * Handles a generate-scripts request by running three jobs at once: the deployment script, the
 * undo script and the object-details summary. Their results are combined into one
 * GenerateScriptsSummary. Progress reports 10 while the artifact is read, and the 30 to 80 band is
 * split into three parallel reporters, one per job. The request is deconstructed into the artifact
 * path, selected changes, object-detail changes, both script paths and settings, and each job
 * takes its share of these.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Serialization;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal sealed class GenerateScriptsRequestHandler(
    IArtifactFileSerializer artifactSerializer,
    IDeploymentScriptGenerator deploymentScriptGenerator,
    IObjectDetailsSummaryGenerator objectDetailsSummaryGenerator,
    IProgress<ProgressMessage> progress)
    : IRequestHandler<ComparisonRequest<GenerateScriptsRequest>, GenerateScriptsSummary>
{
    public async Task<GenerateScriptsSummary> HandleRequest(
        ComparisonRequest<GenerateScriptsRequest> request,
        CancellationToken cancellationToken)
    {
        progress.Report("Reading comparison artifact", roughPercentage: 10);

        var (generateScriptsRequest, workingDirectory) = request;
        var (artifactPath, changes, objectDetailsChanges, outputScriptPath, undoScriptPath, settings) =
            generateScriptsRequest;

        // The reporters are indexed 0 to 2 and go to the deployment, undo and object-details tasks
        // in that order.
        var parallelProgress = progress.Partition(from: 30, to: 80).Parallel(3);
        
        // The token goes both to Task.Run, which cancels a task that has not started yet, and to
        // the generator itself.
        Task<DeploymentDetailsSummary> deploymentScriptTask = Task.Run(async () =>
        {
            // Each task deserializes the artifact itself and disposes what it gets once its
            // generation has finished, so no artifact instance is passed between tasks.
            using var comparisonArtifact = artifactSerializer.Deserialize(artifactPath, workingDirectory);
            
            return await deploymentScriptGenerator.GenerateForSelectedDifferences(
                comparisonArtifact, changes, outputScriptPath, workingDirectory, settings, parallelProgress[0], cancellationToken);
        }, cancellationToken);

        Task<DeploymentDetailsSummary> undoScriptTask = Task.Run(async () =>
        {
            using var comparisonArtifact = artifactSerializer.Deserialize(artifactPath, workingDirectory);
            
            return await deploymentScriptGenerator.GenerateUndoForSelectedDifferences(
                comparisonArtifact, changes, undoScriptPath, workingDirectory, settings, parallelProgress[1], cancellationToken);
        }, cancellationToken);

        // This generator is synchronous and gets no cancellation token, so once started it ends
        // only by finishing or throwing.
        Task<ObjectDetailsSummary> objectDetailsTask = Task.Run(() =>
        {
            using var comparisonArtifact = artifactSerializer.Deserialize(artifactPath, workingDirectory);
            
            return objectDetailsSummaryGenerator.GenerateForSelectedDifferences(
                comparisonArtifact, objectDetailsChanges, settings, parallelProgress[2]);
        }, cancellationToken);

        // If any task fails or is cancelled, this await throws and no summary is built; otherwise
        // all three have finished, so the awaits below only unwrap results.
        await Task.WhenAll(deploymentScriptTask, undoScriptTask, objectDetailsTask);

        var deploymentDetailsSummary = await deploymentScriptTask;
        var undoDetailsSummary = await undoScriptTask;
        var objectDetailsSummary = await objectDetailsTask;

        return new GenerateScriptsSummary(
            deploymentDetailsSummary, undoDetailsSummary, objectDetailsSummary);
    }
}
