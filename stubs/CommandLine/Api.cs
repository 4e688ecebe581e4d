// Stand-in for the comparison command line's request and answer records: what the calling
// program writes to standard input and reads back from standard output, as camelCase JSON.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalriLio.Flyway.ComparisonCommandLine.Api;

public sealed record ComparisonRequest<T>(T Request, string WorkingDirectory);

public enum LogLevel { Normal, Verbose }

public enum ComparisonSourceType { Jdbc, JdbcShadow, ScriptsFolder, Snapshot, Empty }

[JsonConverter(typeof(ComparisonSourceJsonConverter))]
public abstract record ComparisonSource(ComparisonSourceType Type);

public sealed record DatabaseSource(ComparisonSourceType Type, string JdbcUrl, string? Username, string? Password, IReadOnlyDictionary<string, string> JdbcProperties) : ComparisonSource(Type);

public sealed record ScriptsFolderSource(string Path) : ComparisonSource(ComparisonSourceType.ScriptsFolder);

public sealed record SnapshotSource(string Path) : ComparisonSource(ComparisonSourceType.Snapshot);

public sealed record EmptySource() : ComparisonSource(ComparisonSourceType.Empty);

/// <summary>
/// The JSON field "type" picks the record; Jdbc and JdbcShadow both read as a DatabaseSource.
/// </summary>
public sealed class ComparisonSourceJsonConverter : JsonConverter<ComparisonSource>
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert == typeof(ComparisonSource);

    public override ComparisonSource? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var element = JsonElement.ParseValue(ref reader);
        var typeName = element.EnumerateObject()
            .FirstOrDefault(p => p.Name.Equals("type", StringComparison.OrdinalIgnoreCase)).Value;
        Type type = Enum.Parse<ComparisonSourceType>(typeName.GetString() ?? throw new JsonException("A comparison source needs a type"), true) switch
        {
            ComparisonSourceType.Jdbc or ComparisonSourceType.JdbcShadow => typeof(DatabaseSource),
            ComparisonSourceType.ScriptsFolder => typeof(ScriptsFolderSource),
            ComparisonSourceType.Snapshot => typeof(SnapshotSource),
            _ => typeof(EmptySource),
        };
        return (ComparisonSource?)element.Deserialize(type, options);
    }

    public override void Write(Utf8JsonWriter writer, ComparisonSource value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
}

public sealed record ComparisonConfiguration(SqlServer.SqlServerComparisonSettings? Sqlserver, IReadOnlyCollection<ConfiguredStaticDataTable>? StaticDataTables);

public sealed record ConfiguredStaticDataTable(string Schema, string Table, IReadOnlyCollection<string> ExcludedColumns);

public sealed record FilterExpression(string ObjectTypePattern, string SchemaPattern, string NamePattern);

public sealed record CompareRequest(string ProjectId, ComparisonSource Source, ComparisonSource Target, ComparisonConfiguration ComparisonSettings, IReadOnlyCollection<FilterExpression> Excludes, bool FetchDiffText, string? OutputComparisonPath, object? UserData);

public enum ComparisonDifferenceType { SourceOnly, TargetOnly, Different, In1Only, In2Only }

public enum ObjectType { Data }

public sealed record ComparisonDifferenceObject(string Name, string? Schema, string? Definition);

public sealed record ComparisonDifference(string Id, ComparisonDifferenceObject? Source, ComparisonDifferenceObject? Target, ComparisonDifferenceType DifferenceType, string ObjectType);

public sealed record ComparisonError(ComparisonError.Codes Code, string Message, string? StackTrace, ComparisonError? InnerError)
{
    public enum Codes
    {
        UnknownError = 0,
        ComparisonArtifactDeserializationFailed,
        ComparisonArtifactDoesNotExist,
        ComparisonArtifactSerializationFailed,
        ConnectionConversionFailed,
        CouldNotGeneratePublishScript,
        CreateSnapshotFailed,
        DatabaseComparisonFailed,
        ErrorFilteringInvalidObjects,
        ErrorRetrievingInvalidObjects,
        FilterFileNotCreated,
        FilterFileNotFound,
        FolderUpdateValidationError,
        InvalidConfiguration,
        InvalidOptions,
        ScriptParsingFailed,
        UndoScriptGenerationFailed,
        UnexpectedError,
        UnknownConnectionError,
    }
}

public enum ComparisonWarningType { Database, BackupAndNoTransactionSupport, NoTransactionSupportForAnyIncludedObjects, OneOrMoreObjectsRunNonTransactionally }

public enum ComparisonWarningSeverity { Warning, Low, Medium, High }

public sealed record WarningObject(string Id, string ObjectType);

public sealed record ComparisonWarning(ComparisonWarningType Type, ComparisonWarningSeverity Severity, string Message, IReadOnlyCollection<WarningObject>? Objects);

public sealed record ApplySettings(bool? IncludeDependencies);

public sealed record ApplyRequest(string ArtifactPath, IReadOnlyCollection<string> Changes, ComparisonSource Target, bool DryRun, ApplySettings Settings);

public sealed record ComparisonApplySummary(IReadOnlyCollection<ComparisonWarning> Warnings, IReadOnlyCollection<ComparisonWarning> NormalWarnings, IReadOnlyCollection<string> Dependencies, IReadOnlyCollection<string>? FilesChanged);

public sealed record GenerateScriptsSettings(bool? IncludeDependencies, string? Encoding);

public sealed record GenerateScriptsRequest(string ArtifactPath, IReadOnlyCollection<string> Changes, IReadOnlyCollection<string> ObjectDetailsChanges, string OutputScriptPath, string? UndoScriptPath, GenerateScriptsSettings Settings);

public sealed record DeploymentDetailsSummary(IReadOnlyCollection<ComparisonWarning> Warnings, IReadOnlyCollection<ComparisonWarning> Errors, IReadOnlyCollection<string> Dependencies);

public sealed record ObjectDetails(string Id, string FullyQualifiedName, ComparisonDifferenceType ChangeType, string Script);

public sealed record ObjectDetailsSummary(IReadOnlyCollection<ComparisonWarning> Warnings, IReadOnlyCollection<ComparisonWarning> Errors, IReadOnlyCollection<string> Dependencies, IReadOnlyCollection<ObjectDetails> Objects);

public sealed record GenerateScriptsSummary(DeploymentDetailsSummary Deployment, DeploymentDetailsSummary Undo, ObjectDetailsSummary ObjectDetails);

public sealed record ReadResultRequest(string Artifact);

public sealed record ReadResultResponse<T>(IReadOnlyCollection<ComparisonDifference> ComparisonResult, T UserData);

public sealed record ReadDiffTextRequest(string Artifact, IReadOnlyCollection<string> SelectedObjectIds, bool? IncludeObjectDependencies);

public enum QueryType { Local, LinkedServer, CrossDb }

public sealed record InvalidObject(string Id, string UniqueName, string SchemaName, string ObjectName, string ObjectType, QueryType QueryType);

public sealed record InvalidObjectsRequest(DatabaseSource ConnectionDetails);

public sealed record InvalidObjectsSummary(IReadOnlyCollection<InvalidObject> InvalidObjects);

public sealed record ObjectToFilter(string SchemaName, string ObjectName, string ObjectType);

public sealed record FilterObjectsRequest(IReadOnlyCollection<ObjectToFilter> ObjectsToFilter, ComparisonConfiguration ComparisonSettings);

public sealed record FilterObjectsSummary(IReadOnlyCollection<string> Messages);

public sealed record SnapshotRequest(ComparisonSource Source, string OutputPath, ComparisonConfiguration ComparisonSettings);

public sealed record SnapshotSummary();
