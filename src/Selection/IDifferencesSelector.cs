/*
 * Marks which schema and data differences are selected, based on the filters, the changes to
 * include and the Options, and returns a SelectionOutput.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Selection;

internal interface IDifferencesSelector
{
    SelectionOutput SetDifferencesSelected(Differences schemaDifferences, IEnumerable<TableDifference> dataDifferences, IEnumerable<IFilter> filters, IEnumerable<string> changesToInclude, Options options);
}
