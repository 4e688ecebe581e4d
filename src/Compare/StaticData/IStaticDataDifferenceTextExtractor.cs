/*
 * Gets the DifferenceDefinitions text for one table's data difference.
 */
using ZalriLio.SQLDataCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;

internal interface IStaticDataDifferenceTextExtractor
{
    DifferenceDefinitions GetDataDifferenceText(TableDifference tableDifference);
}
