/*
 * Builds a ComparisonApplySummary from a work object, the selection output and the static data
 * apply summary; ApplyToFolderSummaryGenerator starts from ApplyToDatabaseSummaryGenerator's
 * result.
 */
using ZalriLio.Flyway.Comparison.SqlServer.CompareWork;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine.Deployment;

namespace ZalriLio.Flyway.Comparison.SqlServer.Apply;

internal interface IApplyToDatabaseSummaryGenerator
{
    ComparisonApplySummary GenerateSummary(IWork work, SelectionOutput selectionOutput, StaticDataApplySummary staticDataApplySummary);
}
