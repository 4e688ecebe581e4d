/*
 * Finds the invalid objects in a SQL Server database and returns them in the API's InvalidObject
 * form. HandleRequest turns the request's JDBC connection details into a SqlClient connection
 * string and access token, and packs them into DbConnectionInstructions for the invalid objects
 * detector. It reports progress before and after the search and maps each result through the two
 * Convert overloads. Any failure is logged and rethrown as a ComparisonException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using ZalriLio.Flyway.Comparison.SqlServer.Compare;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;
using ZalriLio.Flyway.Comparison.SqlServer.ConnectionInstructions;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Shared.ComparisonInterfaces.SqlServer;
using ZalriLio.SQLCompare.Engine.InvalidObjects;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;
using DbConnectionInstructions = ZalriLio.Shared.ComparisonInterfaces.SqlServer.DbConnectionInstructions;
using InvalidObject = ZalriLio.Flyway.ComparisonCommandLine.Api.InvalidObject;
using QueryType = ZalriLio.Flyway.ComparisonCommandLine.Api.QueryType;

namespace ZalriLio.Flyway.Comparison.SqlServer.InvalidObjects;

internal sealed class InvalidObjectsRequestHandler : IRequestHandler<ComparisonRequest<InvalidObjectsRequest>, InvalidObjectsSummary>
{
    private readonly ISqlServerConnectionStringConverter _connectionStringConverter;
    private readonly IInvalidObjectsDetector _invalidObjectsDetector;
    private readonly IProgress<ProgressMessage> _progress;
    private readonly ILogger _logger;

    public InvalidObjectsRequestHandler(
        ISqlServerConnectionStringConverter connectionStringConverter,
        IInvalidObjectsDetector invalidObjectsDetector,
        IProgress<ProgressMessage> progress,
        ILogger logger)
    {
        _connectionStringConverter = connectionStringConverter;
        _invalidObjectsDetector = invalidObjectsDetector;
        _progress = progress;
        _logger = logger;
    }

    public Task<InvalidObjectsSummary> HandleRequest(ComparisonRequest<InvalidObjectsRequest> request, CancellationToken cancellationToken)
    {
        try
        {
            _progress.Report("Searching for invalid objects", 10);

            var databaseSource = request.Request.ConnectionDetails;
            var connectionString = _connectionStringConverter.FromJdbcConnection(databaseSource);
            // GetValueOrDefault yields null when no access token property is given, and that value
            // is set as given on each connection.
            var token = databaseSource.JdbcProperties.GetValueOrDefault(SqlServerJdbcPropertyNames.AccessToken);
            // The string is parsed again only to read the database name (InitialCatalog) and the
            // server (DataSource) for the instructions.
            var builder = new SqlConnectionStringBuilder(connectionString);
            // The factory ignores its argument and opens a fresh SqlConnection from the same
            // string and token each time it is called.
            var connectionInstructions = new DbConnectionInstructions(
                builder.InitialCatalog, 
                _ => new SqlConnection(connectionString) { AccessToken = token },
                new SqlServerLogRecorder(),
                builder.DataSource);
            // ToList enumerates the detector's result once, so the count and the conversion below
            // both work on the same list.
            var invalidObjects = _invalidObjectsDetector.FindInvalidObjects(connectionInstructions).ToList();

            // Example: a count of 1 reports "1 invalid object found", and a count of 3 reports "3
            // invalid objects found".
            _progress.Report($"{invalidObjects.Count} invalid {(invalidObjects.Count == 1 ? "object" : "objects")} found", 90);

            return Task.FromResult(new InvalidObjectsSummary(invalidObjects
                .Select(Convert)
                .ToList()));
        }
        catch (Exception exception)
        {
            _logger.LogVerbose($"{exception.Message}{Environment.NewLine}{exception.StackTrace}");
            throw new ComparisonException(
                ComparisonError.Codes.ErrorRetrievingInvalidObjects,
                "An error occurred while finding invalid objects",
                exception);
        }
    }

    /// <summary>
    /// Builds the unique name as [schema].[name]; for example, schema dbo and name v1 give
    /// [dbo].[v1]. The id comes from DeterministicIdGenerator.
    /// </summary>
    private static InvalidObject Convert(ZalriLio.SQLCompare.Engine.InvalidObjects.InvalidObject invalidObject)
    {
        var objectId = DeterministicIdGenerator.GenerateSchemaId(invalidObject);
        var uniqueName = $"[{invalidObject.SchemaName}].[{invalidObject.ObjectName}]";
        return new InvalidObject(objectId, uniqueName, invalidObject.SchemaName, invalidObject.ObjectName, invalidObject.ObjectType, Convert(invalidObject.QueryType));
    }

    /// <summary>
    /// Only the exact strings "Linked Server" and "Cross DB" map to their own values; any other
    /// string, null included, maps to Local.
    /// </summary>
    private static QueryType Convert(string queryType) =>
        queryType switch
        {
            "Linked Server" => QueryType.LinkedServer,
            "Cross DB" => QueryType.CrossDb,
            _ => QueryType.Local
        };
}
