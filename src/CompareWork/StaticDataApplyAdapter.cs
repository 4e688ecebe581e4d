/*
 * Applies static-data differences from a comparison session in one of three ways: to a script
 * folder, to a live database through the injected runner, or as a dry run that only gathers
 * messages and warnings. Each path first returns early when every table difference is NoChange.
 * Otherwise it creates a new SERIALIZABLE SqlProvider and calls GetMigrationSQL before reading the
 * provider's Messages and Warnings. Only the folder path reports the names of changed files.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Apply;
using ZalriLio.Shared.ComparisonInterfaces.Deployment;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.CompareWork;

internal sealed class StaticDataApplyAdapter : IStaticDataApplyAdapter
{
    private readonly IExecutionBlockRunner executionBlockRunner;

    public StaticDataApplyAdapter(IExecutionBlockRunner executionBlockRunner)
    {
        this.executionBlockRunner = executionBlockRunner;
    }

    public StaticDataApplySummary ApplyToFolder(IComparisonSession dataDifferences, IDatabase target)
    {
        // All returns true for an empty TableDifferences as well, so an empty session also gets
        // the empty summary.
        if (dataDifferences.TableDifferences.All(x => x.SqlSynchronization == SqlSynchronization.NoChange))
        {
            // No differences found so nothing to apply
            return new([], [], []);
        }

        var provider = new SqlProvider("SERIALIZABLE");
        // Create sql file set
        var result = provider.GetMigrationSQL(dataDifferences, true, target);
        // Apply the set
        provider.Synchronize();

        return new StaticDataApplySummary(
            provider.Messages.ToArray(),
            provider.Warnings.ToArray(),
            provider.Actions.Values.Select(x => x.FileName.Trim()).ToArray()
        );
    }

    public StaticDataApplySummary ApplyToDatabase(IComparisonSession dataDifferences, string connectionString, string token)
    {
        if (dataDifferences.TableDifferences.All(x => x.SqlSynchronization == SqlSynchronization.NoChange))
        {
            // No differences found so nothing to apply
            return new StaticDataApplySummary([], [], null);
        }

        var provider = new SqlProvider("SERIALIZABLE");
        // The block is disposed when the method returns, which is after the runner has finished
        // with it.
        using var execBlock = provider.GetMigrationSQL(dataDifferences, true);
        executionBlockRunner.RunAgainst(execBlock, connectionString, token);
        return new StaticDataApplySummary(
            provider.Messages.ToArray(),
            provider.Warnings.ToArray(),
            null);
    }

    public StaticDataApplySummary DryRun(IComparisonSession dataDifferences)
    {
        if (dataDifferences.TableDifferences.All(x => x.SqlSynchronization == SqlSynchronization.NoChange))
        {
            // No differences found so nothing to apply
            return new StaticDataApplySummary([], [], null);
        }

        var provider = new SqlProvider("SERIALIZABLE");
        // The block is disposed straight away; generating it is enough to fill Messages and
        // Warnings.
        using var _ = provider.GetMigrationSQL(dataDifferences, true); // we don't actually need to generate it. Just to know whether there's any warnings or not.
        return new StaticDataApplySummary(
            provider.Messages.ToArray(),
            provider.Warnings.ToArray(),
            null);
    }
}
