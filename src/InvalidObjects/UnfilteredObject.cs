/*
 * Pairs an object to filter with the reason it stayed unfiltered.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer.InvalidObjects;

internal sealed record UnfilteredObject(
    ObjectToFilter ObjectToFilter,
    string Reason);
