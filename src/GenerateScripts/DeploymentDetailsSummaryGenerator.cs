/*
 * Builds the warning, error, dependency and object-detail summaries returned after script
 * generation from the engine work's messages, the static-data result, the selection output and the
 * compared differences. Both public methods send each deployment message through FormatMessage and
 * add a single transaction warning when any selected difference fails the compatibility check.
 * They also list included dependencies by fully qualified name. The object-details variant also
 * asks the retriever for details of each selected difference, keyed by its deterministic schema
 * id. The class keeps only its two injected services, so calls do not affect one another.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.Comparison.SqlServer.Compare;
using ZalriLio.Flyway.Comparison.SqlServer.CompareWork;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Deployment;
using ZalriLio.Shared.ComparisonInterfaces;
using ZalriLio.Shared.ComparisonInterfaces.Deployment;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal sealed class DeploymentDetailsSummaryGenerator : IDeploymentDetailsSummaryGenerator
{
    private readonly ITransactionCompatibilityAnalyzer transactionCompatibilityAnalyzer;
    private readonly IObjectDetailsRetriever objectDetailsRetriever;

    public DeploymentDetailsSummaryGenerator(ITransactionCompatibilityAnalyzer transactionCompatibilityAnalyzer, IObjectDetailsRetriever objectDetailsRetriever)
    {
        this.transactionCompatibilityAnalyzer = transactionCompatibilityAnalyzer;
        this.objectDetailsRetriever = objectDetailsRetriever;
    }

    public DeploymentDetailsSummary GenerateDeploymentDetailsSummary(IEnumerable<Difference> differences, IWork work, SelectionOutput selectionOutput, StaticDataGenerateScriptsResult staticDataGenerateScriptsResult)
    {
        // The static-data result's execution block is not used here. Its messages become warnings,
        // and its warnings become errors.
        var (staticDataMessages, staticDataWarnings, _) = staticDataGenerateScriptsResult;

        ComparisonWarning[] warnings = work.Messages.Select(FormatMessage)
            .Concat(staticDataMessages.Select(FormatMessage))
            .ToArray();

        // The engine's Warnings collection is reported as errors here, together with the static-data
        // warnings and the transaction check.
        ComparisonWarning[] errors = work.Warnings.Select(FormatMessage)
            .Concat(staticDataWarnings.Select(FormatMessage))
            .Concat(GetTransactionIncompatibleWarnings(differences))
            .ToArray();

        // Each dependency is named by its ObjectIn2 side, falling back to ObjectIn1 when that is
        // null, so an object that exists on only one side still yields a name.
        string[] dependencies = selectionOutput.IncludedDependencies.Select(
            x => (x.ObjectIn2 ?? x.ObjectIn1).FullyQualifiedName)
            .ToArray();

        return new DeploymentDetailsSummary(warnings, errors, dependencies);
    }

    public ObjectDetailsSummary GenerateObjectDetailsSummary(IReadOnlyCollection<Difference> differences, IWork work,
        SelectionOutput selectionOutput, Options options)
    {
        var warnings = work.Messages.Select(FormatMessage)
            .ToArray();

        var errors = work.Warnings.Select(FormatMessage)
            .Concat(GetTransactionIncompatibleWarnings(differences))
            .ToArray();

        var dependencies = selectionOutput.IncludedDependencies.Select(
                x => (x.ObjectIn2 ?? x.ObjectIn1).FullyQualifiedName)
            .ToArray();

        // Explicitly and implicitly selected differences both count. Each is paired with its
        // generated schema id so the retriever gets the id, the difference and the options
        // together.
        var selectedObjects = differences
            .Where(x => x.Selected || x.SelectedImplicitly)
            .Select(x => (schemaId: DeterministicIdGenerator.GenerateSchemaId(x), difference: x))
            .Select(x => objectDetailsRetriever.GetObjectDetails(x.schemaId, x.difference, options))
            .ToList();

        return new ObjectDetailsSummary(warnings, errors, dependencies, selectedObjects);
    }

    private static ComparisonWarning FormatMessage(IDeploymentMessage message)
    {
        // Severity is mapped by enum member name, so Enum.Parse throws if the engine severity has
        // no ComparisonWarningSeverity member with the same name.
        ComparisonWarningSeverity severity = Enum.Parse<ComparisonWarningSeverity>(message.WarningSeverity.ToString());
        // A message with no database object gets an empty name, which leaves two spaces between
        // the type id and the dash in the text.
        string databaseObjectQualifiedName = message.DatabaseObject is not null ? message.DatabaseObject.QualifiedName : string.Empty;
        string text = $"{message.WarningSeverity}: {message.MessageTypeID} {databaseObjectQualifiedName} - {message.Text}";
        // Only the exact id "NoTransactionsAndNoBackup" maps to
        // NoTransactionSupportForAnyIncludedObjects; every other message type id gets
        // BackupAndNoTransactionSupport.
        ComparisonWarningType type = message.MessageTypeID == "NoTransactionsAndNoBackup"
            ? ComparisonWarningType.NoTransactionSupportForAnyIncludedObjects
            : ComparisonWarningType.BackupAndNoTransactionSupport;
        // Plain messages carry no object list; only the transaction warning below attaches
        // objects.
        return new ComparisonWarning(type, severity, text, null);
    }

    private IEnumerable<ComparisonWarning> GetTransactionIncompatibleWarnings(IEnumerable<Difference> differences)
    {
        // OptionsChanged differences are skipped before the analyzer is consulted. The type name
        // is taken from ObjectIn1, or from ObjectIn2 when ObjectIn1 is null.
        var warningObjects = differences
            .Where(x => x.Selected || x.SelectedImplicitly)
            .Where(x => x.Type != DifferenceType.OptionsChanged && !transactionCompatibilityAnalyzer.IsCompatible(x))
            .Select(x => new WarningObject(
                DeterministicIdGenerator.GenerateSchemaId(x),
                (x.ObjectIn1 ?? x.ObjectIn2!).GetType().Name))
            .ToArray();
        // At most one warning is yielded, listing every offending object. Because this is an
        // iterator, the analysis runs only when the caller's ToArray enumerates it.
        if (warningObjects.Length != 0)
        {
            yield return new ComparisonWarning(ComparisonWarningType.OneOrMoreObjectsRunNonTransactionally,
                ComparisonWarningSeverity.Warning,
                "Objects selected which do not support being run in a transaction", warningObjects);
        }
    }
}
