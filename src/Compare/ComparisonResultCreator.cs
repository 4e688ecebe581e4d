using System.Diagnostics.CodeAnalysis;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.Deployment;
using ZalriLio.SQLCompare.Engine.Model;
using ZalriLio.SQLDataCompare.Engine;
using ZalriLio.SQLDataCompare.Engine.ResultsStore.Row;
using ZalriLio.Shared.ComparisonInterfaces;
using ZalriLio.Shared.ComparisonInterfaces.TSql;
using Difference = ZalriLio.SQLCompare.Engine.Difference;
using ObjectType = ZalriLio.Flyway.ComparisonCommandLine.Api.ObjectType;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare;

[ExcludeFromCodeCoverage]
internal sealed class ComparisonResultCreator : IComparisonResultCreator
{
    private readonly IStaticDataDifferenceTextExtractor _staticDataDifferenceTextExtractor;
    private readonly ILogger _logger;
    private const int ObjectDefinitionMaxLength = 100_000_000;

    public ComparisonResultCreator(IStaticDataDifferenceTextExtractor staticDataDifferenceTextExtractor, ILogger logger)
    {
        _staticDataDifferenceTextExtractor = staticDataDifferenceTextExtractor;
        _logger = logger;
    }

    public IReadOnlyCollection<ComparisonDifference> ConvertResults(IEnumerable<Difference> schemaDifferences, IEnumerable<TableDifference> dataDifferences, IEnumerable<IFilter> filters)
    {
        // Conversion is done in a single location, the handler code, to avoid leaking SQL Compare dependencies back to Flyway
        var schemaDifferencesList = schemaDifferences.ToArray();
        // Filters apply in sequence, each receiving the previous filter's output; identical
        // objects are dropped only after filtering.
        var filteredSchemaDifferences = filters
            .Aggregate(schemaDifferencesList as IEnumerable<Difference>, (updatedDifferences, filter) => filter.FilterDifferences(updatedDifferences))
            .Where(d => d.Type != DifferenceType.Identical)
            .ToArray();
        // Tables with no differing rows of any kind are left out of the result.
        var dataDifferencesList = dataDifferences.Where(d => d.DifferencesSummary.DifferenceCount(RowType.AnyDifferenceSort) > 0).ToArray();

        // The type name comes from whichever side exists; an entry where both sides are null would
        // throw here.
        var schemaComparisonDifferences = filteredSchemaDifferences.Select(d => new ComparisonDifference(DeterministicIdGenerator.GenerateSchemaId(d), GetDifferenceObject(d.ObjectIn1), GetDifferenceObject(d.ObjectIn2), SerializeComparisonStatus(d), (d.ObjectIn1 ?? d.ObjectIn2).GetType().Name)).ToArray();
        // Data entries use the table mapping for names and never carry row text.
        var dataComparisonDifferences = dataDifferencesList.Select(difference => new ComparisonDifference(DeterministicIdGenerator.GenerateDataId(difference), DetermineSourceObject(difference.TableMapping), DetermineTargetObject(difference.TableMapping), SerializeComparisonStatus(difference), nameof(ObjectType.Data)));
        return schemaComparisonDifferences.Concat(dataComparisonDifferences).ToArray();
    }

    public IReadOnlyCollection<ComparisonDifference> ConvertResultsAndFetchDiffText(IEnumerable<Difference> schemaDifferences, IEnumerable<TableDifference> dataDifferences, Options options, IEnumerable<IFilter> filters)
    {
        // Conversion is done in a single location, the handler code, to avoid leaking SQL Compare dependencies back to Flyway
        var schemaDifferencesList = schemaDifferences.ToArray();
        var filteredSchemaDifferences = filters
            .Aggregate(schemaDifferencesList as IEnumerable<Difference>, (updatedDifferences, filter) => filter.FilterDifferences(updatedDifferences))
            .Where(d => d.Type != DifferenceType.Identical)
            .ToArray();
        var dataDifferencesList = dataDifferences.Where(d => d.DifferencesSummary.DifferenceCount(RowType.AnyDifferenceSort) > 0).ToArray();

        // Object scripts are produced for both sides, which can be costly for large schemas.
        var schemaComparisonDifferences = filteredSchemaDifferences.Select(d => new ComparisonDifference(DeterministicIdGenerator.GenerateSchemaId(d), FetchObjectDefinition(d.ObjectIn1, options), FetchObjectDefinition(d.ObjectIn2, options), SerializeComparisonStatus(d), (d.ObjectIn1 ?? d.ObjectIn2).GetType().Name)).ToArray();
        var dataComparisonDifferences = dataDifferencesList.Select(FetchDataDifferenceText);
        return schemaComparisonDifferences.Concat(dataComparisonDifferences).ToArray();
    }

    private ComparisonDifference FetchDataDifferenceText(TableDifference tableDifference)
    {
        var (source, target) = _staticDataDifferenceTextExtractor.GetDataDifferenceText(tableDifference);
        return new ComparisonDifference(DeterministicIdGenerator.GenerateDataId(tableDifference), source, target, SerializeComparisonStatus(tableDifference), nameof(ObjectType.Data));
    }

    private static ComparisonDifferenceObject? GetDifferenceObject(ITSqlObject? databaseObject)
    {
        // Database object may be null if there's a missing schema in either database, in which case it's not included in analysis
        if (databaseObject == null)
        {
            return null;
        }

        var schema = DetermineSchema(databaseObject);
        return new ComparisonDifferenceObject(databaseObject.Name, schema, null);
    }

    private ComparisonDifferenceObject? FetchObjectDefinition(ITSqlObject? databaseObject, Options options)
    {
        // Database object may be null if there's a missing schema in either database, in which case it's not included in analysis
        if (databaseObject == null)
        {
            return null;
        }

        var schema = DetermineSchema(databaseObject);

        // Definitions over the limit are swapped for a placeholder and logged, so very large
        // objects do not bloat the result.
        var objectDefinition = databaseObject.ScriptObject(options).ToString() ?? "";
        string definitionToDisplay;
        if (objectDefinition.Length > ObjectDefinitionMaxLength)
        {
            definitionToDisplay = "-- this object schema definition is too large to display --";
            _logger.LogImportantInfo($"Database object {databaseObject.FullyQualifiedName} has an object definition {objectDefinition.Length} characters long which is too big to return");
        }
        else
        {
            definitionToDisplay = objectDefinition;
        }

        return new ComparisonDifferenceObject(databaseObject.Name, schema, definitionToDisplay);
    }

    private static string? DetermineSchema(ITSqlObject databaseObject)
    {
        // Only schema-scoped object types report their owner as schema; others get null.
        if (!ObjectTypeHelper.IsSchemaObject(databaseObject.ObjectType))
        {
            return null;
        }
        return databaseObject.Owner;
    }

    private static ComparisonDifferenceObject DetermineSourceObject(TableMapping mapping)
    {
        return new ComparisonDifferenceObject(mapping.Obj1.Name, mapping.Obj1.Owner, null);
    }

    private static ComparisonDifferenceObject DetermineTargetObject(TableMapping mapping)
    {
        // When the table has no counterpart in the target, the source name and owner are reused.
        return new ComparisonDifferenceObject(mapping.Obj2?.Name ?? mapping.Obj1.Name, mapping.Obj2?.Owner ?? mapping.Obj1.Owner, null);
    }

    /// <summary>
    /// Identical differences were filtered out earlier, so any other type here is treated as an
    /// error.
    /// </summary>
    private static ComparisonDifferenceType SerializeComparisonStatus(IDifference difference)
    {
        return difference.Type switch
        {
            DifferenceType.NotInOne => ComparisonDifferenceType.TargetOnly,
            DifferenceType.NotInTwo => ComparisonDifferenceType.SourceOnly,
            DifferenceType.NotEqual => ComparisonDifferenceType.Different,
            _ => throw new ArgumentException($"Invalid comparison status: {difference.Type}")
        };
    }

    private static ComparisonDifferenceType SerializeComparisonStatus(IHasTableDifferencesSummary tableDifference)
    {
        var summary = tableDifference.DifferencesSummary;
        // Any row present in both versions with different values makes the whole table Different,
        // whatever else is counted.
        if (summary.DifferenceCount(RowType.UniqueRowInVersionNotEqual) > 0)
        {
            return ComparisonDifferenceType.Different;
        }

        var uniqueRowInVersion1Count = summary.DifferenceCount(RowType.UniqueRowInVersion1);
        var uniqueRowInVersion2Count = summary.DifferenceCount(RowType.UniqueRowInVersion2);
        // With no changed rows: no rows unique to version 1 means TargetOnly, otherwise no rows
        // unique to version 2 means SourceOnly, and rows unique to both mean Different. For
        // example, counts (0, 4) give TargetOnly and (3, 0) give SourceOnly.
        return (uniqueRowInVersion1Count, uniqueRowInVersion2Count) switch
        {
            (0, _) => ComparisonDifferenceType.TargetOnly,
            (_, 0) => ComparisonDifferenceType.SourceOnly,
            _ => ComparisonDifferenceType.Different
        };
    }
}
