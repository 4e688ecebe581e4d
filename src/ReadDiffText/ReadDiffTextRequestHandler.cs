/*
 * Recomputes a stored comparison to return the differences, with their object text, for all
 * objects or only selected ones. HandleRequest deserializes the comparison artifact and re-runs
 * the schema comparison between its source and target, with options adjusted for dependencies. It
 * takes the static data table differences saved in the artifact and optionally narrows both sets
 * through the differences selector. Both sets then go to the result creator, which fetches the
 * text. The artifact is disposed once this work finishes or fails.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Compare;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.Flyway.Comparison.SqlServer.Serialization;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalriLio.Flyway.Comparison.SqlServer.ReadDiffText;

internal sealed class ReadDiffTextRequestHandler : IRequestHandler<ComparisonRequest<ReadDiffTextRequest>, IReadOnlyCollection<ComparisonDifference>>
{
    private readonly IArtifactFileSerializer _artifactSerializer;
    private readonly IDatabaseComparer _databaseComparer;
    private readonly IDifferencesSelector _differencesSelector;
    private readonly IComparisonResultCreator _comparisonResultCreator;
    private readonly IProgress<ProgressMessage> _progress;

    public ReadDiffTextRequestHandler(
        IArtifactFileSerializer artifactSerializer,
        IDatabaseComparer databaseComparer,
        IDifferencesSelector differencesSelector,
        IComparisonResultCreator comparisonResultCreator,
        IProgress<ProgressMessage> progress)
    {
        _artifactSerializer = artifactSerializer;
        _databaseComparer = databaseComparer;
        _differencesSelector = differencesSelector;
        _comparisonResultCreator = comparisonResultCreator;
        _progress = progress;
    }

    public Task<IReadOnlyCollection<ComparisonDifference>> HandleRequest(ComparisonRequest<ReadDiffTextRequest> request, CancellationToken cancellationToken)
    {
        var (readDiffTextRequest, workingDirectory) = request;
        var (comparisonArtifactReference, selectedObjectIds, includeObjectDependencies) = readDiffTextRequest;

        // Read artifact
        _progress.Report("Reading comparison artifact", 10);
        // Deserialized outside the try block, so a failure here leaves nothing to dispose; from
        // this point on, the finally block disposes the artifact.
        var comparisonArtifact = _artifactSerializer.Deserialize(comparisonArtifactReference, workingDirectory);

        try
        {
            _progress.Report("Running comparison for object text retrieval", 30);

            var schemaOptions = GetSchemaOptions(comparisonArtifact, includeObjectDependencies);

            // Compare schemas
            var schemaDifferences = _databaseComparer.Compare(
                comparisonArtifact.Source,
                comparisonArtifact.Target,
                schemaOptions);

            // A missing TableDifferences collection becomes an empty array, so the selector and
            // the result creator never receive null.
            var staticDataDifferences = comparisonArtifact.StaticDataDifferences.TableDifferences
                                        ?.ToList()
                                        as IReadOnlyCollection<TableDifference>
                                        ?? Array.Empty<TableDifference>();

            _progress.Report("Selecting changes for object text retrieval", 70);

            var selectedSchemaDifferences = schemaDifferences as IEnumerable<Difference>;
            var selectedStaticDataDifferences = staticDataDifferences as IEnumerable<TableDifference>;
            // When no ids are given, every schema and static data difference is passed on
            // unfiltered.
            if (selectedObjectIds.Count > 0)
            {
                // The selector marks the selection on the difference objects themselves, and the
                // filters below then read those marks.
                _differencesSelector.SetDifferencesSelected(
                    schemaDifferences,
                    staticDataDifferences,
                    comparisonArtifact.ComparisonSettings.Filters,
                    selectedObjectIds,
                    schemaOptions);

                selectedSchemaDifferences = schemaDifferences.Where(x => x.Selected || x.SelectedImplicitly);
                // In the selected case, only table differences whose SqlSynchronization is
                // DataBecomesEqual are kept.
                selectedStaticDataDifferences = staticDataDifferences.Where(x =>
                    x.SqlSynchronization == SqlSynchronization.DataBecomesEqual);
            }

            _progress.Report("Retrieving object text", 80);

            var comparisonDifferences = _comparisonResultCreator.ConvertResultsAndFetchDiffText(
                selectedSchemaDifferences,
                selectedStaticDataDifferences,
                schemaOptions,
                comparisonArtifact.ComparisonSettings.Filters);

            return Task.FromResult(comparisonDifferences);
        }
        finally
        {
            comparisonArtifact?.Dispose();
        }
    }

    /// <summary>
    /// ?? binds tighter than ?:, so an explicit includeDependencies wins, and the artifact's own
    /// setting is used only when it is null. Example: null with the option set gives Plus, which
    /// keeps it; false gives Except, which removes it even though the artifact had it.
    /// </summary>
    private static Options GetSchemaOptions(ComparisonArtifact artifact, bool? includeDependencies)
    {
        return includeDependencies ?? artifact.ComparisonSettings.Options.IsOptionSet(Options.IncludeDependencies.ToString())
            ? artifact.ComparisonSettings.Options.Plus(Options.IncludeDependencies)
            : artifact.ComparisonSettings.Options.Except(Options.IncludeDependencies);
    }
}
