/*
 * Runs an IExecutionBlock against a database, given a connection string and an optional token.
 */
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Apply;

internal interface IExecutionBlockRunner
{
    void RunAgainst(IExecutionBlock block, string connectionString, string? accessToken);
}
