/*
 * Answers true or false for whether one Difference is transaction compatible.
 */
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.GenerateScripts;

internal interface ITransactionCompatibilityAnalyzer
{
    bool IsCompatible(Difference difference);
}
