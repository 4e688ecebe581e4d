/*
 * Builds SQL Server connection instructions from an ADO.NET connection string, and records server
 * messages raised on a connection. FromConnectionString parses the string once, then passes
 * DbConnectionInstructions the initial catalog, the data source, a recorder and a factory for
 * connections to a named database. Each recorder session subscribes to a connection's InfoMessage
 * event until StopRecording is called. Until then it stores every message and passes each one to a
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using ZalriLio.Shared.ComparisonInterfaces.SqlServer;
using System.Diagnostics.CodeAnalysis;

namespace ZalriLio.Flyway.Comparison.SqlServer.ConnectionInstructions
{
    [ExcludeFromCodeCoverage]
    public static class InstructionsFactory
    {
        public static DbConnectionInstructions FromConnectionString(string connectionString)
        {
            var connectionStringBuilder = new SqlConnectionStringBuilder { ConnectionString = connectionString };
            var instructions = new DbConnectionInstructions(
                connectionStringBuilder.InitialCatalog,
                db =>
                {
                    // Both keys are set on the single builder the closure captures, so each call
                    // rewrites that shared builder and the returned connection targets db.
                    connectionStringBuilder.Add("Database", db);
                    connectionStringBuilder.Add("Initial Catalog", db);
                    return new SqlConnection(connectionStringBuilder.ConnectionString);
                },
                new SqlServerLogRecorder(),
                connectionStringBuilder.DataSource);
            return instructions;
        }
    }

    [ExcludeFromCodeCoverage]
    public class SqlServerLogRecorder : ISqlServerLogRecorder
    {
        public ISqlServerLogRecorderSession StartSession(IDbConnection connection, Action<string> onError)
        {
            return new SqlServerLogRecorderSession(connection, onError);
        }
    }

    internal sealed class SqlServerLogRecorderSession : ISqlServerLogRecorderSession
    {
        public SqlServerLogRecorderSession(IDbConnection connection, Action<string> onError)
        {
            _errors = new List<string>();
            _onError = onError;
            // Only SqlConnection exposes InfoMessage, so any other connection type is rejected
            // before subscribing.
            _conn = (connection as SqlConnection) ?? throw new ArgumentException("Connection must be of type SqlConnection");
            _conn.InfoMessage += SqlInfoMessageEventHandler;
        }

        public IReadOnlyCollection<string> StopRecording()
        {
            _conn.InfoMessage -= SqlInfoMessageEventHandler;
            // Unsubscribing first stops further messages, and ToList returns a separate list of
            // what was gathered so far.
            return _errors.ToList();
        }

        private void SqlInfoMessageEventHandler(object sender, SqlInfoMessageEventArgs args)
        {
            foreach (SqlError err in args.Errors)
            {
                _errors.Add(err.Message);
                _onError(err.Message);
            }
        }

        private readonly Action<string> _onError;
        private readonly ICollection<string> _errors;
        private readonly SqlConnection _conn;
    }
}
