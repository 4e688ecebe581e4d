/*
 * Maps a sequence of Difference objects to another sequence, and returns its state as a
 * FilterMemento.
 */
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Filters;

internal interface IFilter
{
    IEnumerable<Difference> FilterDifferences(IEnumerable<Difference> differences);

    FilterMemento CreateMemento();
}
