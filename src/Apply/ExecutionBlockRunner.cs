using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Apply;

/// <summary>
/// Runs a block's batches in order on one connection; a line holding only GO ends a batch.
/// </summary>
internal sealed class ExecutionBlockRunner : IExecutionBlockRunner
{
    public void RunAgainst(IExecutionBlock block, string connectionString, string? accessToken)
    {
        using var reader = new StreamReader(block.GetStream(), block.Encoding);
        var batches = Regex.Split(reader.ReadToEnd(), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
            .Where(batch => !string.IsNullOrWhiteSpace(batch));

        using var connection = new SqlConnection(connectionString) { AccessToken = accessToken };
        connection.Open();
        foreach (var batch in batches)
        {
            using var command = new SqlCommand(batch, connection) { CommandTimeout = 0 };
            command.ExecuteNonQuery();
        }
    }
}
