/*
 * Writes a deployment or undo SQL script for a chosen set of changes and returns the summary of
 * warnings, errors and dependencies that goes with it. Each public method compares the artifact's
 * two sides, reversing the direction for undo, and marks the requested changes as selected. It
 * then builds engine work from those differences, generates the static-data script, and has
 * WriteScript put both into a single file. Finally it hands everything to the summary generator.
 * Unexpected failures from the work stage onward are logged verbosely and wrapped in a
 * ComparisonException with a code specific to the operation.
 */
using System.IO.Abstractions;
using System.Text;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;
using ZalriLio.Flyway.Comparison.SqlServer.Compare;
using ZalriLio.Flyway.Comparison.SqlServer.CompareWork;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal sealed class DeploymentScriptGenerator : IDeploymentScriptGenerator
{
    private readonly IDatabaseComparer databaseComparer;
    private readonly IDifferencesSelector differencesSelector;
    private readonly IWorkFactory workFactory;
    private readonly IFileSystem fileSystem;
    private readonly IStaticDataGenerateScriptsAdapter staticDataGenerateScriptsAdapter;
    private readonly IDeploymentDetailsSummaryGenerator deploymentDetailsSummaryGenerator;
    private readonly ILogger logger;

    public DeploymentScriptGenerator(IDatabaseComparer databaseComparer, IDifferencesSelector differencesSelector, IWorkFactory workFactory,
        IFileSystem fileSystem, IStaticDataGenerateScriptsAdapter staticDataGenerateScriptsAdapter,
        IDeploymentDetailsSummaryGenerator deploymentDetailsSummaryGenerator, ILogger logger)
    {
        this.databaseComparer = databaseComparer;
        this.differencesSelector = differencesSelector;
        this.workFactory = workFactory;
        this.fileSystem = fileSystem;
        this.staticDataGenerateScriptsAdapter = staticDataGenerateScriptsAdapter;
        this.deploymentDetailsSummaryGenerator = deploymentDetailsSummaryGenerator;
        this.logger = logger;
    }

    public async Task<DeploymentDetailsSummary> GenerateForSelectedDifferences(ComparisonArtifact artifact,
        IReadOnlyCollection<string> changes, string outputScriptPath, string workingDirectory,
        GenerateScriptsSettings settings, IProgress<ProgressMessage>? progress, CancellationToken cancellationToken)
    {
        // An empty change list skips comparison and file writing entirely and returns an empty
        // summary.
        if (changes.Count == 0)
        {
            return new DeploymentDetailsSummary([], [], []);
        }

        progress.Report("Running comparison for deployment script generation", 30);
        // The same options drive comparison, selection and work creation, so all three agree on
        // whether dependencies are included.
        var schemaOptions = GetSchemaOptions(artifact, settings.IncludeDependencies);
        var differences = databaseComparer.Compare(artifact.Source, artifact.Target, schemaOptions);
        progress.Report("Selecting changes for deployment script generation", 70);

        // Selection runs on the same differences that are later passed to the work factory and the
        // summary generator, whose filters read each difference's Selected and SelectedImplicitly
        // flags.
        var selectionOutput = differencesSelector.SetDifferencesSelected(differences,
            artifact.StaticDataDifferences.TableDifferences, artifact.ComparisonSettings.Filters, changes,
            schemaOptions);

        progress.Report("Generating deployment script", 80);

        // Comparison and selection failures above propagate unwrapped. The InvalidConfiguration
        // exception from WriteScript and cancellation pass through with their own codes.
        try
        {
            var work = workFactory.FromComparison(differences, schemaOptions);

            var staticDataResult = staticDataGenerateScriptsAdapter.GenerateStaticDataScript(artifact.StaticDataDifferences);

            // The write is awaited before the summary is built, so a failed write returns no
            // summary.
            await WriteScript(work, staticDataResult.ExecutionBlock, outputScriptPath, workingDirectory, settings, selectionOutput, cancellationToken);

            return deploymentDetailsSummaryGenerator.GenerateDeploymentDetailsSummary(differences, work, selectionOutput, staticDataResult);
        }
        catch (Exception ex) when (ex is not ComparisonException and not OperationCanceledException)
        {
            // The original exception is kept as the inner exception, and its stack trace is logged
            // only at verbose level.
            logger.LogVerbose(ex.Message + Environment.NewLine + ex.StackTrace);
            throw new ComparisonException(ComparisonError.Codes.UnexpectedError, ex.Message, ex);
        }
    }

    public async Task<DeploymentDetailsSummary> GenerateUndoForSelectedDifferences(ComparisonArtifact artifact,
        IReadOnlyCollection<string> changes, string? undoScriptPath, string workingDirectory, GenerateScriptsSettings settings,
        IProgress<ProgressMessage>? progress, CancellationToken cancellationToken)
    {
        // Undo is also skipped when no undo path is given, which makes the output path optional
        // here but not for deployment.
        if (changes.Count == 0 || undoScriptPath is null)
        {
            return new DeploymentDetailsSummary([], [], []);
        }

        progress.Report("Running comparison for undo script generation", 30);
        var schemaOptions = GetSchemaOptions(artifact, settings.IncludeDependencies);
        // Source and target are swapped compared with deployment, so the selected changes are
        // generated in the reverse direction.
        var differences = databaseComparer.Compare(artifact.Target, artifact.Source, schemaOptions);
        progress.Report("Selecting changes for undo script generation", 70);

        var selectionOutput = differencesSelector.SetDifferencesSelected(differences, artifact.StaticDataDifferences.TableDifferences, artifact.ComparisonSettings.Filters, changes, schemaOptions);

        progress.Report("Generating undo script", 80);

        try
        {
            var work = workFactory.FromComparison(differences, schemaOptions);

            // The undo static-data script is used here instead of the forward one.
            var staticDataGenerateScriptsResult = staticDataGenerateScriptsAdapter.GenerateUndoStaticDataScript(artifact.StaticDataDifferences);

            await WriteScript(work, staticDataGenerateScriptsResult.ExecutionBlock, undoScriptPath, workingDirectory, settings, selectionOutput, cancellationToken);

            return deploymentDetailsSummaryGenerator.GenerateDeploymentDetailsSummary(differences, work, selectionOutput, staticDataGenerateScriptsResult);
        }
        catch (Exception ex) when (ex is not ComparisonException and not OperationCanceledException)
        {
            logger.LogVerbose(ex.Message + Environment.NewLine + ex.StackTrace);
            // Undo failures carry their own code, so callers can tell them apart from deploy
            // failures; a configuration error and cancellation keep theirs.
            throw new ComparisonException(ComparisonError.Codes.UndoScriptGenerationFailed, ex.Message, ex);
        }
    }

    /// <summary>
    /// An explicit setting wins over the saved options. With null, the saved flag decides. For
    /// example, saved options with IncludeDependencies and a setting of false give the saved
    /// options without that flag.
    /// </summary>
    private static Options GetSchemaOptions(ComparisonArtifact artifact, bool? includeDependencies)
    {
        var savedOptions = artifact.ComparisonSettings.Options;
        return includeDependencies ?? savedOptions.IsOptionSet(Options.IncludeDependencies.ToString())
            ? savedOptions.Plus(Options.IncludeDependencies)
            : savedOptions.Except(Options.IncludeDependencies);
    }

    private async Task WriteScript(ZalriLio.SQLCompare.Engine.Deployment.IWork work, IExecutionBlock? staticDataExecutionBlock, string? outputScriptPath, string workingDirectory,
        GenerateScriptsSettings settings, SelectionOutput selectionOutput, CancellationToken cancellationToken)
    {
        Encoding encoding;
        try
        {
            // With no encoding set, UTF-8 without a byte order mark is used. An unknown name
            // throws and becomes InvalidConfiguration, which the callers' exception filters let
            // pass unwrapped.
            encoding = settings.Encoding is not null ? Encoding.GetEncoding(settings.Encoding) : new UTF8Encoding(false);
        }
        catch (Exception ex)
        {
            throw new ComparisonException(ComparisonError.Codes.InvalidConfiguration,
                $"Invalid encoding specified: {ex.Message}", ex);
        }

        // With no path nothing is written, although an invalid encoding has already failed above.
        if (outputScriptPath is not null)
        {
            // Relative paths are resolved against the working directory; "out/V2.sql" under
            // "/repo" becomes "/repo/out/V2.sql".
            var absoluteOutputScriptPath =
                fileSystem.Path.IsPathRooted(outputScriptPath)
                    ? outputScriptPath
                    : fileSystem.Path.Combine(workingDirectory, outputScriptPath);

            // GetDirectoryName returns null for a root path, and in that case no directory is
            // created.
            var directory = fileSystem.Path.GetDirectoryName(absoluteOutputScriptPath);

            if (directory is not null)
            {
                fileSystem.Directory.CreateDirectory(directory);
            }

            // Writing empty text first creates or truncates the file. OpenWrite below does not
            // truncate, so bytes from a longer earlier file would otherwise remain. The file also
            // exists even when nothing is selected.
            await fileSystem.File.WriteAllTextAsync(absoluteOutputScriptPath, "", encoding, cancellationToken);

            // The schema script is written only when schema differences were selected; otherwise
            // only static data, if any, follows.
            if (selectionOutput.SchemaDifferencesSelected)
            {
                await using var fileStream = fileSystem.File.OpenWrite(absoluteOutputScriptPath);
                await using var scriptStream = work.ExecutionBlock.GetStream();
                // The engine's script is converted from its own encoding into the requested one
                // while copying. Passing false means disposing the transcoding stream also
                // disposes the script stream.
                await using var transcodingStream = Encoding.CreateTranscodingStream(scriptStream, work.ExecutionBlock.Encoding, encoding, false);

                await transcodingStream.CopyToAsync(fileStream, cancellationToken);

                // add a blank line at the end
                await using var streamWriter = new StreamWriter(fileStream, encoding);
                // Using declarations dispose in reverse order, so the writer is disposed first and
                // flushes this newline into the file stream before that stream is closed.
                await streamWriter.WriteLineAsync();
            }

            if (staticDataExecutionBlock != null)
            {
                // Append mode places the static-data script after any schema script already
                // written to the file.
                await using var fileStream = fileSystem.File.Open(absoluteOutputScriptPath, FileMode.Append);
                await using var staticDataStream = staticDataExecutionBlock.GetStream();
                await using var transcodingStream = Encoding.CreateTranscodingStream(staticDataStream, staticDataExecutionBlock.Encoding, encoding, false);

                await transcodingStream.CopyToAsync(fileStream, cancellationToken);

                // add a blank line at the end
                await using var streamWriter = new StreamWriter(fileStream, encoding);
                await streamWriter.WriteLineAsync();
            }
        }
    }
}
