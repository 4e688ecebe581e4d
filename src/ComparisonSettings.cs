/*
 * Pairs the compare engine Options with a read-only collection of filters for one comparison.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer;

internal sealed record ComparisonSettings(
    Options Options,
    IReadOnlyCollection<IFilter> Filters);
