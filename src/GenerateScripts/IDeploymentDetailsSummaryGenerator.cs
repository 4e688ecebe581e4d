/*
 * Builds two summaries from differences, an IWork and the selection output: a
 * DeploymentDetailsSummary that also takes static data script results, and an ObjectDetailsSummary
 * that takes compare Options instead.
 */
using ZalriLio.Flyway.Comparison.SqlServer.CompareWork;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Deployment;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal interface IDeploymentDetailsSummaryGenerator
{
    DeploymentDetailsSummary GenerateDeploymentDetailsSummary(IEnumerable<Difference> differences, IWork work, SelectionOutput selectionOutput, StaticDataGenerateScriptsResult staticDataGenerateScriptsResult);

    ObjectDetailsSummary GenerateObjectDetailsSummary(IReadOnlyCollection<Difference> differences, IWork work, SelectionOutput selectionOutput, Options options);
}
