/*
 * Handles a session's data differences in one of three ways, against a target IDatabase, against a
 * connection string with a token, or as a dry run, each giving a StaticDataApplySummary.
 */
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.CompareWork;

internal interface IStaticDataApplyAdapter
{
    StaticDataApplySummary ApplyToFolder(IComparisonSession dataDifferences, IDatabase target);

    StaticDataApplySummary ApplyToDatabase(IComparisonSession dataDifferences, string connectionString, string token);

    StaticDataApplySummary DryRun(IComparisonSession dataDifferences);
}
