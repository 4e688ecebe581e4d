/*
 * Applies a saved comparison to a scripts-folder target. The folder is loaded as a database model
 * and compared against the artifact's source snapshot. The caller's changes are then marked as
 * selected, and folder work is built from the folder path and project ID. Apply executes the
 * script synchronization actions and writes static data into the folder model, while DryRun builds
 * the same work but executes nothing. Both end in the same folder summary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalriLio.Flyway.Comparison.SqlServer.CompareWork;
using ZalriLio.Flyway.Comparison.SqlServer.Compare;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Apply;

internal sealed class ApplyToFolderStrategy : IApplyStrategy
{
	private readonly IDifferencesSelector _differencesSelector;
	private readonly IDatabaseComparer _databaseComparer;
	private readonly IWorkFactory _workFactory;
    private readonly IComparisonSourceConverter _comparisonSourceConverter;
    private readonly IStaticDataApplyAdapter _staticDataApplyAdapter;
    private readonly IApplyToFolderSummaryGenerator _applyToFolderSummaryGenerator;

    public ApplyToFolderStrategy(IDifferencesSelector differencesSelector,
                                 IDatabaseComparer databaseComparer,
                                 IWorkFactory workFactory,
                                 IComparisonSourceConverter comparisonSourceConverter,
                                 IStaticDataApplyAdapter staticDataApplyAdapter,
                                 IApplyToFolderSummaryGenerator applyToFolderSummaryGenerator)
    {
	    _differencesSelector = differencesSelector;
	    _databaseComparer = databaseComparer;
	    _workFactory = workFactory;
        _comparisonSourceConverter = comparisonSourceConverter;
        _staticDataApplyAdapter = staticDataApplyAdapter;
        _applyToFolderSummaryGenerator = applyToFolderSummaryGenerator;
	}

    public bool IsApplicableForSource(ComparisonSource target) =>
        target.Type is ComparisonSourceType.ScriptsFolder;

    public async Task<ComparisonApplySummary> Apply(ComparisonArtifact artifact, ComparisonSource target, string workingDirectory, IEnumerable<string> changes, ApplySettings settings, IProgress<ProgressMessage> progress)
    {
        progress.Report("Selecting changes", 50);
        // The folder check runs before any options or comparison work, so a wrong target type
        // fails immediately with InvalidOptions.
        var targetFolder = target as ScriptsFolderSource ?? throw new ComparisonException(ComparisonError.Codes.InvalidOptions, "Folder not provided");

        var schemaOptions = GetSchemaOptions(artifact, settings.IncludeDependencies);

        // Unlike the database strategy, this compares against the folder's current contents, not
        // the target snapshot in the artifact.
        var comparisonTarget = await ResolveTarget(targetFolder, schemaOptions, workingDirectory);
        var differences = _databaseComparer.Compare(artifact.Source, comparisonTarget, schemaOptions);
        var dataDifferences = artifact.StaticDataDifferences;
        // Selection marks the chosen changes on the differences object before the folder work is
        // built from it.
        var selectionOutput = _differencesSelector.SetDifferencesSelected(differences, dataDifferences.TableDifferences, artifact.ComparisonSettings.Filters, changes, schemaOptions);

        progress.Report("Applying changes to target", 60);
        var work = _workFactory.FromFolderComparison(targetFolder.Path, artifact.ProjectId, differences, schemaOptions);
        // This is where the script files are actually synchronized. It must run before the static
        // data step, which writes into the same resolved target.
        work.ScriptSynchronizationActions.Execute();

        var staticDataApplySummary = _staticDataApplyAdapter.ApplyToFolder(dataDifferences, comparisonTarget);
        return _applyToFolderSummaryGenerator.GenerateSummary(work, selectionOutput, staticDataApplySummary);
    }

    public async Task<ComparisonApplySummary> DryRun(ComparisonArtifact artifact, ComparisonSource target, string workingDirectory, IEnumerable<string> changes, ApplySettings settings, IProgress<ProgressMessage> progress)
    {
	    progress.Report("Selecting changes", 50);
	    var targetFolder = target as ScriptsFolderSource ?? throw new ComparisonException(ComparisonError.Codes.InvalidOptions, "Folder not provided");

	    var schemaOptions = GetSchemaOptions(artifact, settings.IncludeDependencies);

	    // The folder is read even on a dry run, so the reported work reflects its current state.
	    var comparisonTarget = await ResolveTarget(targetFolder, schemaOptions, workingDirectory);
	    var differences = _databaseComparer.Compare(artifact.Source, comparisonTarget, schemaOptions);
	    var dataDifferences = artifact.StaticDataDifferences;
		var selectionOutput = _differencesSelector.SetDifferencesSelected(differences, dataDifferences.TableDifferences, artifact.ComparisonSettings.Filters, changes, schemaOptions);

	    progress.Report("Calculating warnings and dependencies", 60);
	    var work = _workFactory.FromFolderComparison(targetFolder.Path, artifact.ProjectId, differences, schemaOptions);
	    var staticDataApplySummary = _staticDataApplyAdapter.DryRun(dataDifferences);

	    return _applyToFolderSummaryGenerator.GenerateSummary(work, selectionOutput, staticDataApplySummary);
	}

    /// <summary>
    /// An explicit IncludeDependencies setting overrides the option stored in the artifact, and
    /// null keeps the artifact's choice. For example, true adds the option even when the artifact
    /// lacked it.
    /// </summary>
    private static Options GetSchemaOptions(ComparisonArtifact artifact, bool? includeDependencies)
    {
	    return (includeDependencies ?? artifact.ComparisonSettings.Options.IsOptionSet(Options.IncludeDependencies.ToString()))
		    ? artifact.ComparisonSettings.Options.Plus(Options.IncludeDependencies)
		    : artifact.ComparisonSettings.Options.Except(Options.IncludeDependencies);
    }

    private Task<IDatabase> ResolveTarget(ComparisonSource target, Options options, string workingDirectory)
    {
        return _comparisonSourceConverter.Convert(target, options, workingDirectory);
    }
}
