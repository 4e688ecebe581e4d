/*
 * Builds the source and target text for one table's data difference. It picks each side's rows
 * from the results store and projects them through that side's column ordinals. The injected
 * converter then turns the column names and rows into text. Column names, table name and owner
 * fall back to the other side when one side lacks them.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.SQLDataCompare.Engine;
using ZalriLio.SQLDataCompare.Engine.ResultsStore;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;

internal sealed class StaticDataDifferenceTextExtractor(IDifferenceRowToStringConverter differenceRowToStringConverter)
    : IStaticDataDifferenceTextExtractor
{
    public DifferenceDefinitions GetDataDifferenceText(TableDifference tableDifference)
    {
        var (sourceRows, targetRows) = GetDataDifferenceRows(tableDifference);

        var sourceColumnNames = tableDifference.ResultsStore.Fields.Select(x => (x.Field1 ?? x.Field2).Name);
        var sourceText = differenceRowToStringConverter.ConvertRowsToString(sourceColumnNames, sourceRows);

        var targetNames = tableDifference.ResultsStore.Fields.Select(x => (x.Field2 ?? x.Field1).Name);
        var targetText = differenceRowToStringConverter.ConvertRowsToString(targetNames, targetRows);

        var sourceReportingObject = new ComparisonDifferenceObject(tableDifference.TableMapping.Obj1.Name,
            tableDifference.TableMapping.Obj1.Owner, sourceText);
        var targetReportingObject = new ComparisonDifferenceObject(tableDifference.TableMapping.Obj2?.Name ??
            tableDifference.TableMapping.Obj1.Name,
            tableDifference.TableMapping.Obj2?.Owner ?? tableDifference.TableMapping.Obj1.Owner, targetText);

        return new DifferenceDefinitions(sourceReportingObject, targetReportingObject);
    }

    /// <summary>
    /// The source side uses OrdinalInResults1 with Obj1Only rows; the target side uses
    /// OrdinalInResults2 with Obj2Only rows.
    /// </summary>
    private static StaticDataDifferenceRows GetDataDifferenceRows(TableDifference tableDifference)
    {
        var sourceIndices = tableDifference.ResultsStore.Fields.Select(x => x.OrdinalInResults1).ToArray();
        var targetIndices = tableDifference.ResultsStore.Fields.Select(x => x.OrdinalInResults2).ToArray();

        var sourceRows = GetExistingRows(tableDifference, sourceIndices, Row.RowType.Obj1Only);
        var targetRows = GetExistingRows(tableDifference, targetIndices, Row.RowType.Obj2Only);

        return new StaticDataDifferenceRows(sourceRows, targetRows);
    }

    private static IEnumerable<IEnumerable<string?>> GetExistingRows(TableDifference difference,
        int[] indices, Row.RowType rowType)
    {
        // Each side keeps rows that differ or are equal, plus the rows found only on that side.
        // Rows found only on the other side are left out.
        var rowTypes = new HashSet<Row.RowType>([Row.RowType.Different, Row.RowType.Obj1Equal2, rowType]);

        // Evaluated lazily on each enumeration. Values must be an object?[] at runtime or the cast
        // throws. A row with any Missing value among the picked columns is dropped entirely. Blob
        // values become placeholder text, and other values use ToString, with null kept as null.
        return difference.ResultsStore
            .Where(row => rowTypes.Contains(row.Type))
            .Select(row => indices.Select(i => ((object?[])row.Values)[i]))
            .Where(row => !row.Any(v => v is Missing))
            .Select(row => row.Select(v => v is Blob ? "Binary data" : v?.ToString()));
    }
}
