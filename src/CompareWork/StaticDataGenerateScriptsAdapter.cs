/*
 * Produces the forward or the undo static-data execution block for a comparison session. It
 * returns the block together with the provider's messages and warnings. Both public methods share
 * one helper, which negates undo to form the second GetMigrationSQL argument: true for forward and
 * false for undo.
 */
using ZalriLio.Shared.ComparisonInterfaces.Deployment;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.CompareWork;

internal sealed class StaticDataGenerateScriptsAdapter : IStaticDataGenerateScriptsAdapter
{
    public StaticDataGenerateScriptsResult GenerateStaticDataScript(IComparisonSession comparisonSession)
    {
        return GenerateExecutionBlock(comparisonSession, undo: false);
    }

    public StaticDataGenerateScriptsResult GenerateUndoStaticDataScript(IComparisonSession comparisonSession)
    {
        return GenerateExecutionBlock(comparisonSession, undo: true);
    }

    private static StaticDataGenerateScriptsResult GenerateExecutionBlock(
        IComparisonSession comparisonSession,
        bool undo
        )
    {
        // Only an empty list short-circuits here, so a session whose differences are all NoChange
        // is still passed to the provider.
        if (comparisonSession.TableDifferences.Count == 0)
        {
            // No differences found so nothing to apply
            return new StaticDataGenerateScriptsResult([], [], null);
        }

        var provider = new SqlProvider("SERIALIZABLE");
        var executionBlock = provider.GetMigrationSQL(comparisonSession, !undo);
        // The execution block is returned undisposed, and the caller becomes responsible for it.
        return new StaticDataGenerateScriptsResult(provider.Messages.ToArray(), provider.Warnings.ToArray(), executionBlock);
    }
}

internal sealed record StaticDataGenerateScriptsResult(
    IReadOnlyCollection<IDeploymentMessage> Messages,
    IReadOnlyCollection<IDeploymentMessage> Warnings,
    IExecutionBlock? ExecutionBlock
);
