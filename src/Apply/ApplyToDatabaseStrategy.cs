/*
 * Applies a saved comparison to a JDBC or JDBC-shadow database target. Both Apply and DryRun
 * recompare the source and target snapshots stored in the artifact, then mark the caller's chosen
 * changes as selected. Apply then builds the deployment work, runs its execution block against the
 * target connection, applies the static data and summarises the result. DryRun builds the same
 * work and a static-data dry-run summary but executes nothing. Everything runs synchronously and
 * is wrapped in a completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalriLio.Flyway.Comparison.SqlServer.CompareWork;
using ZalriLio.Flyway.Comparison.SqlServer.Compare;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Deployment;
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Apply;

internal sealed class ApplyToDatabaseStrategy : IApplyStrategy
{
	private readonly IDifferencesSelector _differencesSelector;
	private readonly IDatabaseComparer _databaseComparer;
	private readonly IWorkFactory _workFactory;
    private readonly IApplyToDatabaseSummaryGenerator _applyToDatabaseSummaryGenerator;
    private readonly IExecutionBlockRunner _executionBlockRunner;
    private readonly ISqlServerConnectionStringConverter _connectionStringConverter;
    private readonly IStaticDataApplyAdapter _staticDataApplyAdapter;

    public ApplyToDatabaseStrategy(
        IDifferencesSelector differencesSelector,
        IDatabaseComparer databaseComparer,
        IWorkFactory workFactory,
        IApplyToDatabaseSummaryGenerator applyToDatabaseSummaryGenerator,
        IExecutionBlockRunner executionBlockRunner,
        ISqlServerConnectionStringConverter connectionStringConverter,
        IStaticDataApplyAdapter staticDataApplyAdapter)
    {
	    _differencesSelector = differencesSelector;
	    _databaseComparer = databaseComparer;
	    _workFactory = workFactory;
        _applyToDatabaseSummaryGenerator = applyToDatabaseSummaryGenerator;
        _executionBlockRunner = executionBlockRunner;
        _connectionStringConverter = connectionStringConverter;
        _staticDataApplyAdapter = staticDataApplyAdapter;
	}

    /// <summary>
    /// JdbcShadow targets are deployed the same way as plain Jdbc ones.
    /// </summary>
    public bool IsApplicableForSource(ComparisonSource target) =>
        target.Type is ComparisonSourceType.Jdbc or ComparisonSourceType.JdbcShadow;

    public Task<ComparisonApplySummary> Apply(ComparisonArtifact artifact, ComparisonSource target, string workingDirectory, IEnumerable<string> changes, ApplySettings settings, IProgress<ProgressMessage> progress)
    {
        progress.Report("Selecting changes", 50);
        var schemaOptions = GetSchemaOptions(artifact, settings.IncludeDependencies);

        // The comparison uses the target snapshot stored in the artifact, not a fresh read of the
        // live target database.
        var differences = _databaseComparer.Compare(artifact.Source, artifact.Target, schemaOptions);
        var dataDifferences = artifact.StaticDataDifferences;
        // The selection is made on the same differences object that the work is later built from,
        // so it has to happen first.
        var selectionOutput = _differencesSelector.SetDifferencesSelected(differences, dataDifferences.TableDifferences, artifact.ComparisonSettings.Filters, changes, schemaOptions);
        progress.Report("Applying changes to target", 60);

        // Deployment returns a completed task, so by the time this returns the schema and data
        // changes have already run.
        return DeploySelectedDifferences(target, differences, dataDifferences, selectionOutput, schemaOptions);
    }

    public Task<ComparisonApplySummary> DryRun(ComparisonArtifact artifact, ComparisonSource target, string workingDirectory, IEnumerable<string> changes, ApplySettings settings, IProgress<ProgressMessage> progress)
    {
	    progress.Report("Selecting changes", 50);
	    // Dry run repeats the Apply selection steps so that its warnings and dependencies match
	    // what a real apply would produce.
	    var schemaOptions = GetSchemaOptions(artifact, settings.IncludeDependencies);

	    var differences = _databaseComparer.Compare(artifact.Source, artifact.Target, schemaOptions);
	    var dataDifferences = artifact.StaticDataDifferences;
		var selectionOutput = _differencesSelector.SetDifferencesSelected(differences, dataDifferences.TableDifferences, artifact.ComparisonSettings.Filters, changes, schemaOptions);
	    progress.Report("Calculating warnings and dependencies", 60);

	    var work = _workFactory.FromComparison(differences, schemaOptions);
		// Static data is only dry-run here, and no connection string is built. A non-database
		// target therefore does not reach the DatabaseSource check, which exists only on the Apply
		// path.
		var staticDataApplySummary = _staticDataApplyAdapter.DryRun(dataDifferences);

		return Task.FromResult(_applyToDatabaseSummaryGenerator.GenerateSummary(work, selectionOutput, staticDataApplySummary));
	}

    /// <summary>
    /// An explicit IncludeDependencies setting overrides the artifact's stored option. For example,
    /// if the setting is false, the option is removed even when the artifact had it set. If the
    /// setting is null, the artifact's own choice is kept.
    /// </summary>
    private static Options GetSchemaOptions(ComparisonArtifact artifact, bool? includeDependencies)
    {
	    return (includeDependencies ?? artifact.ComparisonSettings.Options.IsOptionSet(Options.IncludeDependencies.ToString()))
		    ? artifact.ComparisonSettings.Options.Plus(Options.IncludeDependencies)
		    : artifact.ComparisonSettings.Options.Except(Options.IncludeDependencies);
    }

    private Task<ComparisonApplySummary> DeploySelectedDifferences(ComparisonSource target, Differences differences, IComparisonSession? dataDifferences, SelectionOutput selectionOutput, Options options)
    {
        // Type alone selected this strategy, so the target object must still be checked: anything
        // other than a DatabaseSource fails with InvalidOptions.
        var databaseTarget = target as DatabaseSource ?? throw new ComparisonException(ComparisonError.Codes.InvalidOptions, "Database not provided");
        var targetConnectionString = _connectionStringConverter.FromJdbcConnection(databaseTarget);
        // The access token is optional. When the JDBC properties have no such key,
        // GetValueOrDefault yields null.
        var accessToken = databaseTarget.JdbcProperties.GetValueOrDefault(SqlServerJdbcPropertyNames.AccessToken);

        var work = _workFactory.FromComparison(differences, options);
        // Schema changes are executed before static data, so data can be written into tables the
        // schema step has just created or changed.
        _executionBlockRunner.RunAgainst(work.ExecutionBlock, targetConnectionString, accessToken);

        var staticDataApplySummary = _staticDataApplyAdapter.ApplyToDatabase(dataDifferences, targetConnectionString, accessToken);

        return Task.FromResult(_applyToDatabaseSummaryGenerator.GenerateSummary(work, selectionOutput, staticDataApplySummary));
    }
}
