/*
 * Makes an IFilter from a filter file path and a working directory.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Filters;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;

internal interface IFilterFactory
{
    IFilter CreateFilter(string filterFilePath, string workingDirectory);
}
