/*
 * Covers the filter-objects verb and FilterFileFactory. filter-objects records exclusions in a
 * .scpf filter file, which is XML holding an Include flag and an Expression per object type; the
 * factory resolves or creates that file's path. Errors come back as ComparisonError JSON with exit
 * code 1, wrapping the underlying cause as innerError.
 */
using System.IO.Abstractions;
using System.Xml.Linq;
using Xunit;
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer.Tests;

public sealed class FilterObjectsTests
{
    /// <summary>
    /// Builds a request whose objects all sit in schema dbo. A null filterFile asks for the default
    /// file in the working directory.
    /// </summary>
    private static object Request(string? filterFile, params (string Name, string Type)[] objects) => new
    {
        objectsToFilter = objects.Select(o => new { schemaName = "dbo", objectName = o.Name, objectType = o.Type }),
        comparisonSettings = new { sqlserver = new { filterFile } },
    };

    [Fact]
    public void FilterObjectsExcludesEachObjectOnceUnlessTheTypeHasAnIncludeFilter()
    {
        var directory = ProgramRunner.NewDirectory();

        var (exitCode, answer, _) = ProgramRunner.Run("filter-objects", Request(null, ("v1", "View")), directory);
        // The second call repeats v1 with a new v2; the expected expression below contains v1 only
        // once.
        ProgramRunner.Run("filter-objects", Request(null, ("v2", "View"), ("v1", "View")), directory);

        Assert.Equal(0, exitCode);
        Assert.Empty(answer!["messages"]!.AsArray());
        var path = Path.Combine(directory, "Filter.scpf");
        var view = XDocument.Load(path).Root!.Element("Filter")!.Element("Filters")!.Element("View")!;
        Assert.Equal("False", view.Element("Include")!.Value);
        // Each object is added as a schema-and-name clause, and the clauses are joined with OR.
        Assert.Equal("((@SCHEMA = 'dbo') AND (@NAME = 'v1')) OR ((@SCHEMA = 'dbo') AND (@NAME = 'v2'))", view.Element("Expression")!.Value);

        // Injects a Table include filter by plain text replacement before the closing Filters tag.
        File.WriteAllText(path, File.ReadAllText(path).Replace("</Filters>",
            "<Table version=\"1\"><Include>True</Include><Expression>@NAME LIKE 'x%'</Expression></Table></Filters>"));
        (exitCode, answer, _) = ProgramRunner.Run("filter-objects", Request(null, ("t1", "Table")), directory);

        Assert.Equal(0, exitCode);
        // An object type that already has an include filter is not excluded; the run instead
        // succeeds with a message naming the object and the existing expression.
        Assert.Contains("[dbo].[t1] - There is already an include filter @NAME LIKE 'x%' on object type Table", answer!["messages"]![0]!.GetValue<string>());
    }

    [Fact]
    public void AFailureComesOutAsAComparisonErrorWithExitCodeOne()
    {
        // missing.scpf does not exist in the new directory, so the outer filtering error wraps
        // FilterFileNotFound.
        var (exitCode, answer, _) = ProgramRunner.Run("filter-objects", Request("missing.scpf", ("v1", "View")), ProgramRunner.NewDirectory());

        Assert.Equal(1, exitCode);
        Assert.Equal(nameof(ComparisonError.Codes.ErrorFilteringInvalidObjects), answer!["code"]!.GetValue<string>());
        Assert.Equal(nameof(ComparisonError.Codes.FilterFileNotFound), answer["innerError"]!["code"]!.GetValue<string>());
    }

    [Fact]
    public void FilterFileFactoryCreatesOnlyTheDefaultFileAndResolvesPaths()
    {
        var directory = ProgramRunner.NewDirectory();
        var factory = new FilterFileFactory(new FileSystem());
        var rooted = Path.Combine(ProgramRunner.NewDirectory(), "rooted.scpf");
        File.WriteAllText(rooted, "");
        File.WriteAllText(Path.Combine(directory, "relative.scpf"), "");

        // A null path creates Filter.scpf in the given directory, with a NamedFilter root.
        var created = factory.CreateFilterFileIfNecessary(null, directory);

        Assert.Equal(Path.Combine(directory, "Filter.scpf"), created);
        Assert.Contains("<NamedFilter", File.ReadAllText(created));
        Assert.Equal(rooted, factory.CreateFilterFileIfNecessary(rooted, directory));
        // A relative path is resolved against the directory, and a rooted path is returned
        // unchanged.
        Assert.Equal(Path.Combine(directory, "relative.scpf"), factory.CreateFilterFileIfNecessary("relative.scpf", directory));
        // A named file that does not exist is not created; the factory throws instead.
        var error = Assert.Throws<ComparisonException>(() => factory.CreateFilterFileIfNecessary("other.scpf", directory));
        Assert.Equal(ComparisonError.Codes.FilterFileNotFound, error.Code);
    }
}
