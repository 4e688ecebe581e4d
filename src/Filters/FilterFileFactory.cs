/*
 * Resolves which filter file a comparison should use. If that file does not exist, the built-in
 * default filter is written there, but only when the resolved path is the default Filter.scpf in
 * the working directory. A missing file at any other path is an error, so a path the caller
 * supplies is never created here.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.Comparison.SqlServer.Properties;
using System.IO.Abstractions;

namespace ZalriLio.Flyway.Comparison.SqlServer.Filters;

internal sealed class FilterFileFactory(IFileSystem fileSystem) : IFilterFileFactory
{
    private const string DefaultFilterPath = "Filter.scpf";
    
    public string CreateFilterFileIfNecessary(string? filterFilePath, string workingDirectory)
    {
        var defaultFilterFilePath = fileSystem.Path.Combine(workingDirectory, DefaultFilterPath);
        
        // Null selects the default, a rooted path is used as is, and a relative one is joined to
        // the working directory; e.g. "filters/a.scpf" under "/work" becomes
        // "/work/filters/a.scpf".
        var resolvedFilterFilePath =
            filterFilePath == null ? defaultFilterFilePath
            : fileSystem.Path.IsPathRooted(filterFilePath) ? filterFilePath
            : fileSystem.Path.Join(workingDirectory, filterFilePath);

        if (fileSystem.File.Exists(resolvedFilterFilePath))
        {
            return resolvedFilterFilePath;
        }

        // This is plain string equality, so "Filter.scpf" passed explicitly matches the default
        // and is created, while a differently spelled equivalent path raises FilterFileNotFound.
        if (!resolvedFilterFilePath.Equals(defaultFilterFilePath))
        {
            throw new ComparisonException(ComparisonError.Codes.FilterFileNotFound,
                $"Filter file {resolvedFilterFilePath} could not be found");
        }
        
        CreateFilterFile(resolvedFilterFilePath);

        return resolvedFilterFilePath;
    }

    private void CreateFilterFile(string filterFilePath)
    {
        try
        {
            using var resourceStream = Resources.SqlServerDefaultFilter;
            // CreateNew fails if the file appeared after the existence check; that failure, like
            // any other here, is rethrown as FilterFileNotCreated with the original as inner
            // exception.
            using var fileStream = fileSystem.FileStream.New(filterFilePath, FileMode.CreateNew);
            resourceStream.CopyTo(fileStream);
        }
        catch (Exception e)
        {
            throw new ComparisonException(ComparisonError.Codes.FilterFileNotCreated,
                "Cannot create filter file " + filterFilePath + ": " + e.Message, e); 
        }
    }
}
