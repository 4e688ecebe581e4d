/*
 * Builds the object-details summary for a chosen set of changes from a stored comparison artifact.
 * It reruns the schema comparison between the artifact's source and target, using options adjusted
 * for dependencies. It then passes the requested changes to the selector and builds deployment
 * work from the differences. Finally the summary generator is asked for object details. Progress
 * moves through 30, 70 and 80, and an empty change list returns an empty summary without any
 * comparison.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Compare;
using ZalriLio.Flyway.Comparison.SqlServer.CompareWork;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Deployment;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal sealed class ObjectDetailsSummaryGenerator(
    IDatabaseComparer databaseComparer,
    IDifferencesSelector differencesSelector,
    IWorkFactory workFactory,
    IDeploymentDetailsSummaryGenerator summaryGenerator,
    ILogger logger) : IObjectDetailsSummaryGenerator
{
    public ObjectDetailsSummary GenerateForSelectedDifferences(
        ComparisonArtifact artifact,
        IReadOnlyCollection<string> changes,
        GenerateScriptsSettings settings,
        IProgress<ProgressMessage> progress)
    {
        // With no selected changes there is nothing to describe, so the comparison is skipped and
        // four empty collections are returned.
        if (changes.Count == 0)
        {
            return new ObjectDetailsSummary([], [], [], []);
        }

        progress.Report("Running comparison for object scripts", roughPercentage: 30);
        
        var options = GetSchemaOptions(artifact, settings.IncludeDependencies);
        var differences = databaseComparer.Compare(artifact.Source, artifact.Target, options);

        progress.Report("Selecting changes for object scripts", roughPercentage: 70);
        
        // The stored static-data table differences and filters go in with the requested changes;
        // the returned selection output is what the summary generator later receives.
        var selectionOutput = differencesSelector.SetDifferencesSelected(
            differences,
            artifact.StaticDataDifferences.TableDifferences,
            artifact.ComparisonSettings.Filters,
            changes,
            options);

        progress.Report("Generating object scripts", roughPercentage: 80);

        // Only work building and summary generation are wrapped. Their failures are logged
        // verbosely with the stack trace and rethrown as CouldNotGeneratePublishScript, while
        // comparison and selection errors pass through unchanged.
        try
        {
            var work = workFactory.FromComparison(differences, options);
        
            return summaryGenerator.GenerateObjectDetailsSummary(
            
                differences.ToArray(),
                work,
                selectionOutput,
                options);
        }
        catch (Exception e)
        {
            logger.LogVerbose(e.Message + Environment.NewLine + e.StackTrace);
            throw new ComparisonException(ComparisonError.Codes.CouldNotGeneratePublishScript, e.Message, e);
        }
    }

    /// <summary>
    /// A non-null includeDependencies overrides the stored options, and null keeps what the
    /// artifact says. E.g. null with IncludeDependencies stored gives true, so the flag is added;
    /// false removes it even if stored.
    /// </summary>
    private static Options GetSchemaOptions(
        ComparisonArtifact artifact,
        bool? includeDependencies) =>
        includeDependencies.GetValueOrDefault(artifact.ComparisonSettings.Options.IsOptionSet(Options.IncludeDependencies.ToString()))
            ? artifact.ComparisonSettings.Options.Plus(Options.IncludeDependencies)
            : artifact.ComparisonSettings.Options.Except(Options.IncludeDependencies);
}
