/*
 * Returns a filter file path, given a path that may be null and a working directory.
 */
namespace ZalriLio.Flyway.Comparison.SqlServer.Filters;

internal interface IFilterFileFactory
{
    string CreateFilterFileIfNecessary(string? filterFilePath, string workingDirectory);
}
