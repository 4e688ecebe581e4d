/*
 * Produces a script and an undo script for the differences in a data comparison session, each as a
 * StaticDataGenerateScriptsResult.
 */
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.CompareWork;

internal interface IStaticDataGenerateScriptsAdapter
{
    StaticDataGenerateScriptsResult GenerateStaticDataScript(IComparisonSession comparisonSession);

    StaticDataGenerateScriptsResult GenerateUndoStaticDataScript(IComparisonSession comparisonSession);
}
