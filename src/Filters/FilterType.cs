/*
 * Names three kinds of filter: Compare, Empty and Regex.
 */
namespace ZalriLio.Flyway.Comparison.SqlServer.Filters;

public enum FilterType
{
    Compare,
    Empty,
    Regex
}
