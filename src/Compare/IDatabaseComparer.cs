/*
 * Compares a source and a target IDatabase under Options, giving Differences.
 */
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare;

internal interface IDatabaseComparer
{
    Differences Compare(IDatabase source, IDatabase target, Options options);
}
