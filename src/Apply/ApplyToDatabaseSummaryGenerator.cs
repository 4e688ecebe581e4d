/*
 * Turns a finished or simulated apply into the summary returned to the caller. Messages and
 * warnings from the schema work come first, followed by those from static data, and each is
 * formatted into a database-type warning. It also lists every dependency the selection pulled in.
 */
using System;
using System.Linq;
using ZalriLio.Flyway.Comparison.SqlServer.CompareWork;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Shared.ComparisonInterfaces.Deployment;
using ZalriLio.SQLCompare.Engine.Deployment;

namespace ZalriLio.Flyway.Comparison.SqlServer.Apply;

internal sealed class ApplyToDatabaseSummaryGenerator : IApplyToDatabaseSummaryGenerator
{
    public ComparisonApplySummary GenerateSummary(IWork work, SelectionOutput selectionOutput, StaticDataApplySummary staticDataApplySummary)
    {
        var warnings = work.Messages.Select(FormatMessage).Concat(staticDataApplySummary.Messages.Select(FormatMessage)).ToArray();
        var normalWarnings = work.Warnings.Select(FormatMessage).Concat(staticDataApplySummary.Warnings.Select(FormatMessage)).ToArray();
        // For each included dependency, the name on the second side is used, falling back to the
        // first when the object exists only there.
        var dependencies = selectionOutput.IncludedDependencies.Select(x => (x.ObjectIn2 ?? x.ObjectIn1).FullyQualifiedName).ToArray();

        return new ComparisonApplySummary(warnings, normalWarnings, dependencies, null);
    }

    private static ComparisonWarning FormatMessage(IDeploymentMessage message)
    {
        // Severity is mapped by enum member name, so Enum.Parse throws if the deployment severity
        // has no member with the same name.
        var comparisonWarningSeverity = Enum.Parse<ComparisonWarningSeverity>(message.WarningSeverity.ToString());
        var objectName = message.DatabaseObject != null? message.DatabaseObject.QualifiedName : string.Empty;
        // Without a database object, the name is empty, which leaves a double space between the
        // message type ID and the dash.
        var messageText = $"{message.WarningSeverity}: {message.MessageTypeID} {objectName} - {message.Text}";

        return new ComparisonWarning(ComparisonWarningType.Database, comparisonWarningSeverity, messageText, null);
    }
}
