/*
 * Renders a header row and data rows as comma-separated lines, each ending in a newline. Values
 * are trimmed and null values print as NULL.
 */
namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;

internal sealed class DifferenceRowToCsvConverter : IDifferenceRowToStringConverter
{
    public string ConvertRowsToString(IEnumerable<string?> columnNames, IEnumerable<IEnumerable<string?>> rows)
    {
        var allRows = new[] { columnNames }.Concat(rows).Select(FormatRow);
        return string.Join(Environment.NewLine, allRows) + Environment.NewLine;
    }

    private static string FormatRow(IEnumerable<string?> row)
    {
        var list = row.ToList();

        // An all-null row becomes an empty line. All is also true for an empty list, so a row with
        // no columns gives an empty line too.
        if (list.All(y => y is null))
        {
            return string.Empty;
        }

        return string.Join(", ", list.Select(x => x?.Trim() ?? "NULL"));
    }
}
