/*
 * Produces the comparison filter from a filter file. The file factory first supplies a usable
 * path, which may create the file, and the named filter loaded from that path is then wrapped in a
 * CompareFilter.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.SQLCompare.Engine.Filter;

namespace ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;

internal sealed class FilterFactory : IFilterFactory
{
    private readonly IFilterFileFactory _filterFileFactory;

    public FilterFactory(IFilterFileFactory filterFileFactory)
    {
        _filterFileFactory = filterFileFactory;
    }

    public IFilter CreateFilter(string filterFilePath, string workingDirectory)
    {
        return LoadFilterFromDisk(_filterFileFactory.CreateFilterFileIfNecessary(filterFilePath, workingDirectory));
    }

    private static IFilter LoadFilterFromDisk(string filterFilePath)
    {
		return new CompareFilter(NamedFilter.LoadFromDisk(filterFilePath).Filter);
    }
}
