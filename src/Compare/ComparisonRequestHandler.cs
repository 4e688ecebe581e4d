using System.Diagnostics.CodeAnalysis;
using ZalriLio.Flyway.Comparison.SqlServer.Serialization;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine;
using Differences = ZalriLio.SQLCompare.Engine.Differences;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare;

[ExcludeFromCodeCoverage]
internal sealed class ComparisonRequestHandler : IRequestHandler<ComparisonRequest<CompareRequest>, IReadOnlyCollection<ComparisonDifference>>
{
    private readonly IArtifactFileSerializer _artifactSerializer;
    private readonly IComparisonSourceConverter _comparisonSourceConverter;
    private readonly Request.IComparisonSettingsResolver _comparisonSettingsResolver;
    private readonly IDatabaseComparer _databaseComparer;
    private readonly IStaticDataComparer _staticDataComparer;
    private readonly IComparisonResultCreator _comparisonResultCreator;
    private readonly Logging.ISqlCompareLoggerInitializer _compareLoggerInitializer;
    private readonly IProgress<ProgressMessage> _progress;

    public ComparisonRequestHandler(
        IArtifactFileSerializer artifactSerializer,
        IComparisonSourceConverter comparisonSourceConverter,
        Request.IComparisonSettingsResolver comparisonSettingsResolver,
        IDatabaseComparer databaseComparer,
        IStaticDataComparer staticDataComparer,
        IComparisonResultCreator comparisonResultCreator,
        Logging.ISqlCompareLoggerInitializer compareLoggerInitializer,
        IProgress<ProgressMessage> progress)
    {
        _artifactSerializer = artifactSerializer;
        _comparisonSourceConverter = comparisonSourceConverter;
        _comparisonSettingsResolver = comparisonSettingsResolver;
        _databaseComparer = databaseComparer;
        _staticDataComparer = staticDataComparer;
        _comparisonResultCreator = comparisonResultCreator;
        _compareLoggerInitializer = compareLoggerInitializer;
        _progress = progress;
    }

    public async Task<IReadOnlyCollection<ComparisonDifference>> HandleRequest(ComparisonRequest<CompareRequest> request, CancellationToken cancellationToken)
    {
        _compareLoggerInitializer.Initialize("comparison-sqlserver");
        var (compareRequest, workingDirectory) = request;
        var details = _comparisonSettingsResolver.Resolve(
            compareRequest.ComparisonSettings.Sqlserver,
            compareRequest.Excludes,
            workingDirectory);
        _progress.Report("Registering sources", 10);
        var databases = await RegisterComparisonSources(compareRequest, details, workingDirectory);
        // The first registered database is the source and the last is the target, matching the
        // order they are converted in RegisterComparisonSources; both are disposed when this block
        // exits, including on failure or cancellation.
        using (var source = databases.First())
        using (var target = databases.Last())
        {
            // Sources take the first 10% of overall progress; the two comparisons then share the
            // band from 10 to 70, and the artifact step reports 70 afterwards.
            var progress = _progress.Partition(10.0f, 70.0f).Parallel(2);
            // Cancellation is only checked here and when the tasks start; once running, the
            // comparers receive no token, so cancellation cannot interrupt them.
            cancellationToken.ThrowIfCancellationRequested();
            var schemaDifferencesTask = Task.Run(() => RunSchemaComparison(source, target, details, progress[0]), cancellationToken);
            // Missing data settings are passed on as null, while missing static data tables become
            // an empty list.
            var dataDifferencesTask = Task.Run(() => RunDataComparison(source, target, compareRequest.ComparisonSettings.Sqlserver?.Data?.Options, compareRequest.ComparisonSettings.StaticDataTables ?? [], progress[1]), cancellationToken);
            // Both comparisons must finish before source and target are disposed, since each task
            // reads from them; a fault in either surfaces here.
            await Task.WhenAll([schemaDifferencesTask, dataDifferencesTask]);
            var schemaDifferences = await schemaDifferencesTask;
            var dataDifferences = await dataDifferencesTask;
            var comparisonDifferences = compareRequest.FetchDiffText
                ? _comparisonResultCreator.ConvertResultsAndFetchDiffText(schemaDifferences, dataDifferences.TableDifferences, details.Options, details.Filters)
                : _comparisonResultCreator.ConvertResults(schemaDifferences, dataDifferences.TableDifferences, details.Filters);
            // The artifact is written only when an output path is given; it holds the live session
            // and databases, so it must be built before the using blocks dispose them.
            if (compareRequest.OutputComparisonPath != null)
            {
                _progress.Report("Creating comparison artifact", 70);
                using (var comparisonArtifact = new ComparisonArtifact(compareRequest.ProjectId, source, target, dataDifferences, comparisonDifferences, details, compareRequest.UserData))
                {
                    _artifactSerializer.Serialize(compareRequest.OutputComparisonPath, workingDirectory, comparisonArtifact);
                }
            }
            return comparisonDifferences;
        }
    }

    private Task<IDatabase[]> RegisterComparisonSources(CompareRequest compareRequest, ComparisonSettings details, string workingDirectory)
    {
        // Source comes first and target second; HandleRequest relies on this order when taking
        // First and Last.
        var comparisonTasks = new[]
        {
            _comparisonSourceConverter.Convert(compareRequest.Source, details.Options, workingDirectory),
            _comparisonSourceConverter.Convert(compareRequest.Target, details.Options, workingDirectory)
        };
        return Task.WhenAll(comparisonTasks);
    }

    /// <summary>
    /// Runs on a pool thread alongside the data comparison and reports into its own progress slot.
    /// </summary>
    private Differences RunSchemaComparison(IDatabase source, IDatabase target, ComparisonSettings settings, IProgress<ProgressMessage> progress)
    {
        progress.Report("Performing schema comparison", 30);
        return _databaseComparer.Compare(source, target, settings.Options);
    }

    private IComparisonSession RunDataComparison(IDatabase source, IDatabase target, ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer.SqlServerDataSettings? dataSettings, IReadOnlyCollection<ConfiguredStaticDataTable> staticDataTables, IProgress<ProgressMessage> progress)
    {
        progress.Report("Performing data comparison", 30);
        return _staticDataComparer.Compare(source, target, dataSettings, staticDataTables);
    }
}
