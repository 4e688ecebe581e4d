/*
 * Tests the compare, snapshot, read-result and read-diff-text verbs against the folders from
 * Scripts, and calls the engine's Database, RegexFilter, FilterFactory and ComparisonOptionsParser
 * directly. A compare answer is a JSON array of differences, each with an id, objectType,
 * differenceType and a source and/or target object. Listed and IdOf read that shape and are shared
 * with the deployment and static data tests. Artifacts written through outputComparisonPath are
 * zip files that later verbs reopen by path, and the last test rewrites one to check version
 * handling.
 */
using System.IO.Compression;
using System.IO.Abstractions;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.Request;
using ZalriLio.Flyway.Comparison.SqlServer.Filters;
using ZalriLio.Flyway.Comparison.SqlServer.Serialization;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;
using ZalriLio.SQLCompare.Engine;
using ZalriLio.SQLCompare.Engine.ReadFromFolder;
using ZalriLio.SQLDataCompare.Engine.Serializers.ComparisonSession;

namespace ZalriLio.Flyway.Comparison.SqlServer.Tests;

public sealed class SchemaComparisonTests
{
    /// <summary>
    /// The expected compare answer for the Scripts folders, in output order. Customer gains Email
    /// in the source, identical objects are absent, and OldTable exists only in the target.
    /// </summary>
    private static readonly string[] FolderDifferences =
    [
        "Schema sales SourceOnly", "Table Customer Different", "Table Orders SourceOnly", "View v1 Different",
        "StoredProcedure p1 SourceOnly", "Function f1 SourceOnly", "Table OldTable TargetOnly",
    ];

    /// <summary>
    /// Formats each difference as "type name differenceType", taking the name from the source and
    /// falling back to the target. For example, OldTable gives "Table OldTable TargetOnly".
    /// </summary>
    internal static string[] Listed(JsonNode? answer) =>
        answer!.AsArray().Select(d => $"{d!["objectType"]} {(d["source"] ?? d["target"])!["name"]} {d["differenceType"]}").ToArray();

    /// <summary>
    /// Returns the id of the first difference with that name. It throws if none matches, and names
    /// alone suffice because they are unique in these folders.
    /// </summary>
    internal static string IdOf(JsonNode? answer, string name) =>
        answer!.AsArray().First(d => (string)(d!["source"] ?? d["target"])!["name"]! == name)!["id"]!.GetValue<string>();

    [Fact]
    public void CompareListsEachNonIdenticalObjectOnceWithStableIdsAndText()
    {
        var directory = Scripts.SchemaFolders();

        // The first run fetches diff text and the second does not; their ids must still match one
        // for one.
        var (exitCode, first, _) = ProgramRunner.Run("compare", Scripts.Compare(fetchDiffText: true), directory);
        var (_, second, _) = ProgramRunner.Run("compare", Scripts.Compare(), directory);

        Assert.Equal(0, exitCode);
        Assert.Equal(FolderDifferences, Listed(first));
        Assert.Equal(first!.AsArray().Select(d => d!["id"]!.ToString()), second!.AsArray().Select(d => d!["id"]!.ToString()));
        // Index 3 is v1, by the order in FolderDifferences.
        var view = first[3]!;
        Assert.Equal("CREATE VIEW dbo.v1 AS SELECT Id FROM dbo.Orders", (string)view["source"]!["definition"]!);
        Assert.Equal("CREATE VIEW dbo.v1 AS SELECT Id FROM dbo.Customer", (string)view["target"]!["definition"]!);
        // The sales schema difference carries no schema of its own.
        Assert.Null(first[0]!["source"]!["schema"]);
        // compare writes the default Filter.scpf into the working directory even though the
        // request names no filter file.
        Assert.True(File.Exists(Path.Combine(directory, "Filter.scpf")));
    }

    [Fact]
    public void ASnapshotComparesLikeTheFolderItWasTakenFrom()
    {
        var directory = Scripts.SchemaFolders();

        // The snapshot's source path is relative to the working directory.
        var (exitCode, _, _) = ProgramRunner.Run("snapshot", new { source = new { type = "ScriptsFolder", path = "source" }, outputPath = "source.snp", comparisonSettings = new { } }, directory);
        // Comparing the snapshot with the folder it came from gives no differences.
        var (_, withItself, _) = ProgramRunner.Run("compare", Scripts.Compare("source.snp", "source", sourceType: "Snapshot"), directory);
        var (_, withTarget, _) = ProgramRunner.Run("compare", Scripts.Compare("source.snp", sourceType: "Snapshot"), directory);

        Assert.Equal(0, exitCode);
        Assert.Empty(withItself!.AsArray());
        Assert.Equal(FolderDifferences, Listed(withTarget));
    }

    [Fact]
    public void ReadResultReturnsTheStoredDifferencesAndUserData()
    {
        var directory = Scripts.SchemaFolders();
        var (_, compared, _) = ProgramRunner.Run("compare", Scripts.Compare(output: "comparison.zip"), directory);

        var (exitCode, answer, _) = ProgramRunner.Run("read-result", new { artifact = "comparison.zip" }, directory);
        var (missingExitCode, missing, _) = ProgramRunner.Run("read-result", new { artifact = "missing.zip" }, directory);

        Assert.Equal(0, exitCode);
        // The stored result serializes to exactly the JSON that compare returned.
        Assert.Equal(compared!.ToJsonString(), answer!["comparisonResult"]!.ToJsonString());
        // userData from Scripts.Compare round-trips through the artifact.
        Assert.Equal("kept", (string)answer["userData"]!["note"]!);
        Assert.Equal(1, missingExitCode);
        Assert.Equal(nameof(ComparisonError.Codes.ComparisonArtifactDoesNotExist), (string)missing!["code"]!);
    }

    [Fact]
    public void ReadDiffTextReturnsTheChosenObjectWithOrWithoutWhatItNeeds()
    {
        var directory = Scripts.SchemaFolders();
        var (_, compared, _) = ProgramRunner.Run("compare", Scripts.Compare(output: "comparison.zip"), directory);
        var v1 = IdOf(compared, "v1");

        // An empty selection returns every difference, each with its definition text.
        var (exitCode, all, _) = ProgramRunner.Run("read-diff-text", new { artifact = "comparison.zip", selectedObjectIds = Array.Empty<string>() }, directory);
        // With dependencies, v1 brings in Orders, which it reads, and Customer, which Orders
        // references.
        var (_, withDependencies, _) = ProgramRunner.Run("read-diff-text", new { artifact = "comparison.zip", selectedObjectIds = new[] { v1 }, includeObjectDependencies = true }, directory);
        var (_, alone, _) = ProgramRunner.Run("read-diff-text", new { artifact = "comparison.zip", selectedObjectIds = new[] { v1 }, includeObjectDependencies = false }, directory);

        Assert.Equal(0, exitCode);
        Assert.Equal(FolderDifferences, Listed(all));
        Assert.All(all!.AsArray(), d => Assert.NotNull((d!["source"] ?? d["target"])!["definition"]));
        Assert.Equal(["Table Customer Different", "Table Orders SourceOnly", "View v1 Different"], Listed(withDependencies));
        Assert.Equal(["View v1 Different"], Listed(alone));
    }

    [Fact]
    public void ASyntaxErrorNamesTheFileLineAndText()
    {
        var directory = Scripts.SchemaFolders();
        // The doubled comma makes the script unparsable.
        Scripts.Write(directory, "source/broken.sql", "CREATE TABLE dbo.Broken (Id int,, Name int)");

        var (exitCode, answer, _) = ProgramRunner.Run("compare", Scripts.Compare(), directory);

        Assert.Equal(1, exitCode);
        Assert.Equal(nameof(ComparisonError.Codes.ScriptParsingFailed), (string)answer!["code"]!);
        // The message gives the line within the file, the file name, and the failing line's text.
        Assert.Contains("Invalid Syntax found on line 1 in broken.sql", (string)answer["message"]!);
        Assert.Contains("Line Text: CREATE TABLE dbo.Broken (Id int,, Name int)", (string)answer["message"]!);
    }

    /// <summary>
    /// Compares the two folders with the engine directly, bypassing the program. The differences
    /// are then filtered in memory.
    /// </summary>
    private static Differences CompareFolders(string directory)
    {
        var source = new Database();
        source.Register(Path.Combine(directory, "source"), new ScriptDatabaseInformation(), Options.None);
        var target = new Database();
        target.Register(Path.Combine(directory, "target"), new ScriptDatabaseInformation(), Options.None);
        return source.CompareWith(target, Options.None);
    }

    [Fact]
    public void ExcludesIgnoreCaseUnlessCaseSensitiveAndSurviveTheirMemento()
    {
        var differences = CompareFolders(Scripts.SchemaFolders());
        // The type and schema are given in different case from the objects, and the anchored regex
        // matches only the whole name v1.
        FilterExpression[] excludes = [new("view", "DBO", "^V1$")];

        var ignoringCase = new RegexFilter(excludes, caseSensitive: false);
        // The memento is serialized by its declared type FilterMemento and read back before a
        // filter is rebuilt from it.
        var restored = JsonSerializer.Deserialize<FilterMemento>(JsonSerializer.Serialize<FilterMemento>(ignoringCase.CreateMemento()))!.CreateFilter();

        Assert.DoesNotContain(ignoringCase.FilterDifferences(differences), d => d.ObjectIn1?.Name == "v1");
        Assert.DoesNotContain(restored.FilterDifferences(differences), d => d.ObjectIn1?.Name == "v1");
        // With case sensitivity on, "view" and "DBO" no longer match, so v1 stays.
        Assert.Contains(new RegexFilter(excludes, caseSensitive: true).FilterDifferences(differences), d => d.ObjectIn1?.Name == "v1");
    }

    [Fact]
    public void FilterFilesIncludeOrExcludeWhatTheirExpressionsMatch()
    {
        var directory = Scripts.SchemaFolders();
        var differences = CompareFolders(directory);
        // The View section excludes dbo.v1. The Table section includes names starting with C or
        // equal to OldTable, since NOT with the XML-escaped <> means equals.
        File.WriteAllText(Path.Combine(directory, "filter.scpf"), """
            <NamedFilter><Filter><Filters>
            <View version="1"><Include>False</Include><Expression>((@SCHEMA = 'dbo') AND (@NAME = 'v1'))</Expression></View>
            <Table version="1"><Include>True</Include><Expression>(@NAME LIKE 'C%') OR NOT (@NAME &lt;&gt; 'OldTable')</Expression></Table>
            </Filters></Filter></NamedFilter>
            """);

        // The relative filter.scpf is resolved against the directory passed with it.
        var kept = new FilterFactory(new FilterFileFactory(new FileSystem())).CreateFilter("filter.scpf", directory).FilterDifferences(differences)
            .Select(d => (d.ObjectIn1 ?? d.ObjectIn2)!.Name).Order().ToArray();

        // Orders drops out because it misses the table include, and v1 through its exclude; types
        // without a section are all kept. Order uses the culture comparer, so "dbo" sorts between
        // "Customer" and "f1".
        Assert.Equal(["Customer", "dbo", "f1", "OldTable", "p1", "sales"], kept);
    }

    [Fact]
    public void OptionsTakeTheTableDefaultsForALeftOutSection()
    {
        var parser = new ComparisonOptionsParser();

        // A null settings object gives the defaults.
        var defaults = parser.ParseOptions(null!);
        // Of the twenty-two flags only the nineteenth is true, and the second section is null. The
        // assertions show this clears IncludeDependencies and sets CaseSensitiveObjectDefinition.
        var overridden = parser.ParseOptions(new SqlServerSchemaSettings(new SqlServerSchemaBehaviourSettings(
            false, false, false, false, false, false, false, false, false, false, false,
            false, false, false, false, false, false, false, true, false, false, false), null));

        Assert.True(defaults.IsOptionSet(nameof(Options.IncludeDependencies)));
        Assert.True(defaults.IsOptionSet(nameof(Options.IgnoreWhiteSpace)));
        Assert.False(defaults.IsOptionSet(nameof(Options.CaseSensitiveObjectDefinition)));
        Assert.True(defaults.IsOptionSet(nameof(Options.NoTransactions)));
        Assert.False(overridden.IsOptionSet(nameof(Options.IncludeDependencies)));
        Assert.True(overridden.IsOptionSet(nameof(Options.CaseSensitiveObjectDefinition)));
        // IgnoreWhiteSpace stays set even though every other flag passed here is false.
        Assert.True(overridden.IsOptionSet(nameof(Options.IgnoreWhiteSpace)));
    }

    [Fact]
    public void AnArtifactOfAnotherFormatVersionIsRefused()
    {
        var directory = Scripts.SchemaFolders();
        ProgramRunner.Run("compare", Scripts.Compare(output: "comparison.zip"), directory);
        // Update mode allows the comparison.json entry inside the artifact to be replaced in
        // place.
        using (var archive = ZipFile.Open(Path.Combine(directory, "comparison.zip"), ZipArchiveMode.Update))
        {
            var entry = archive.GetEntry("comparison.json")!;
            JsonNode json;
            // The reader is closed before Delete, because the entry cannot be deleted while a
            // stream on it is open.
            using (var reader = new StreamReader(entry.Open()))
            {
                json = JsonNode.Parse(reader.ReadToEnd())!;
            }
            json["formatVersion"] = 2;
            entry.Delete();
            // The writer is declared after the archive, so it is disposed and flushed before the
            // archive writes itself out.
            using var writer = new StreamWriter(archive.CreateEntry("comparison.json").Open());
            writer.Write(json.ToJsonString());
        }

        var (exitCode, answer, _) = ProgramRunner.Run("read-result", new { artifact = "comparison.zip" }, directory);

        Assert.Equal(1, exitCode);
        Assert.Equal(nameof(ComparisonError.Codes.ComparisonArtifactDeserializationFailed), (string)answer!["code"]!);
        // Any formatVersion other than the expected one makes read-result fail with
        // deserialization code and the version in the message.
        Assert.Contains("Unexpected version/format of comparison artifact: 2", (string)answer["message"]!);
    }
}
