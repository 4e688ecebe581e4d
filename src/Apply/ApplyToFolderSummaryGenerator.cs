using ZalriLio.Flyway.Comparison.SqlServer.CompareWork;
using ZalriLio.Flyway.Comparison.SqlServer.Selection;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine.Deployment;

namespace ZalriLio.Flyway.Comparison.SqlServer.Apply;

/// <summary>
/// The database summary, plus the files that the folder actions changed followed by the static
/// data files.
/// </summary>
internal sealed class ApplyToFolderSummaryGenerator : IApplyToFolderSummaryGenerator
{
    public ComparisonApplySummary GenerateSummary(IWork work, SelectionOutput selectionOutput, StaticDataApplySummary staticDataApplySummary)
    {
        var filesChanged = work.ScriptSynchronizationActions.Select(x => x.FileName)
            .Concat(staticDataApplySummary.FilesChanged ?? [])
            .ToArray();

        return new ApplyToDatabaseSummaryGenerator().GenerateSummary(work, selectionOutput, staticDataApplySummary) with { FilesChanged = filesChanged };
    }
}
