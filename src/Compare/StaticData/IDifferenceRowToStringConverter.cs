/*
 * Renders a set of column names and rows of possibly null cell strings as one string.
 */
namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;

internal interface IDifferenceRowToStringConverter
{
    string ConvertRowsToString(IEnumerable<string?> columnNames, IEnumerable<IEnumerable<string?>> rows);
}
