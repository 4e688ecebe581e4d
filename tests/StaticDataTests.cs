/*
 * Tests static data comparison, in which tables named under staticDataTables have their rows
 * compared and the table is listed as a Data difference. That difference's definitions are CSV
 * text of the rows. The Country folders hold the same table on both sides with differing INSERT
 * rows in a Data script. Further tests call the CSV converter and the data options retriever
 * directly. The last test runs generate-scripts and apply on a data difference taken from a
 * snapshot-based artifact.
 */
using System.Text.Json.Nodes;
using Xunit;
using ZalriLio.Flyway.Comparison.SqlServer.Compare.StaticData;
using ZalriLio.Flyway.ComparisonCommandLine.Api.SqlServer;
using ZalriLio.SQLCompare.Engine;

namespace ZalriLio.Flyway.Comparison.SqlServer.Tests;

public sealed class StaticDataTests
{
    /// <summary>
    /// Code is the primary key, so rows are matched on it and the deploy statements below filter on
    /// it.
    /// </summary>
    private const string Table = "CREATE TABLE dbo.Country (Code char(2) NOT NULL PRIMARY KEY, Name nvarchar(50) NULL, Pop int NULL)";

    /// <summary>
    /// dbo.Country in both folders; rows: DE equal, FR changed, IT only in the source, ES only in
    /// the target.
    /// </summary>
    private static string CountryFolders(string sourceRows = "('DE', N'Germany', 83), ('FR', 'France', 68), ('IT', 'Italy', NULL)",
        string targetRows = "('DE', N'Germany', 83), ('FR', 'Francia', 68), ('ES', 'Spain', 47)")
    {
        var directory = ProgramRunner.NewDirectory();
        // Both folders get the same table script and differ only in their Data script.
        foreach (var (folder, rows) in new[] { ("source", sourceRows), ("target", targetRows) })
        {
            Scripts.Write(directory, $"{folder}/Tables/dbo.Country.sql", Table);
            // Rows are joined into one INSERT, so the default target rows give DE equal, FR with
            // another Name, and ES missing from the source.
            Scripts.Write(directory, $"{folder}/Data/dbo.Country.sql", $"INSERT INTO dbo.Country (Code, Name, Pop) VALUES {rows}");
        }
        return directory;
    }

    /// <summary>
    /// Returns only the answer. The source is treated as a Snapshot when its name ends with .snp,
    /// and excludedColumns defaults to empty.
    /// </summary>
    private static JsonNode? CompareCountry(string directory, bool fetchDiffText = false, string[]? excludedColumns = null, string? output = null, string source = "source") =>
        ProgramRunner.Run("compare", Scripts.Compare(source: source, fetchDiffText: fetchDiffText, output: output, sourceType: source.EndsWith(".snp") ? "Snapshot" : "ScriptsFolder",
            staticDataTables: new[] { new { schema = "dbo", table = "Country", excludedColumns = excludedColumns ?? [] } }), directory).Answer;

    [Fact]
    public void CompareListsAConfiguredTableWithDifferingRowsAsDataWithItsRows()
    {
        var directory = CountryFolders();

        var compared = CompareCountry(directory, fetchDiffText: true);
        // Without staticDataTables the table definitions match, so nothing is listed.
        var (_, notConfigured, _) = ProgramRunner.Run("compare", Scripts.Compare(), directory);

        Assert.Equal(["Data Country Different"], SchemaComparisonTests.Listed(compared));
        // The source rows appear in insert order under a header of column names. NULL is spelled
        // out and the N prefix is dropped, so N'Germany' shows as Germany.
        Assert.Equal($"Code, Name, Pop{Environment.NewLine}DE, Germany, 83{Environment.NewLine}FR, France, 68{Environment.NewLine}IT, Italy, NULL{Environment.NewLine}",
            (string)compared![0]!["source"]!["definition"]!);
        Assert.Equal($"Code, Name, Pop{Environment.NewLine}DE, Germany, 83{Environment.NewLine}FR, Francia, 68{Environment.NewLine}ES, Spain, 47{Environment.NewLine}",
            (string)compared[0]!["target"]!["definition"]!);
        Assert.Empty(notConfigured!.AsArray());
    }

    [Fact]
    public void ATableWhoseDifferingRowsAreAllOnOneSideIsOnlyOnThatSide()
    {
        // The target holds only the shared DE row, so every differing row is in the source: FR and
        // IT give SourceOnly.
        var sourceOnly = CompareCountry(CountryFolders(targetRows: "('DE', N'Germany', 83)"));
        var targetOnly = CompareCountry(CountryFolders(sourceRows: "('DE', N'Germany', 83)"));

        Assert.Equal(["Data Country SourceOnly"], SchemaComparisonTests.Listed(sourceOnly));
        Assert.Equal(["Data Country TargetOnly"], SchemaComparisonTests.Listed(targetOnly));
    }

    [Fact]
    public void AnExcludedColumnIsNeitherComparedNorShown()
    {
        // Only Name differs in FR, so excluding Name should leave no difference at all.
        var directory = CountryFolders(sourceRows: "('DE', N'Germany', 83), ('FR', 'France', 68)", targetRows: "('DE', N'Germany', 83), ('FR', 'Francia', 68)");

        var excluded = CompareCountry(directory, fetchDiffText: true, excludedColumns: ["Name"]);
        // Lowercase "name" still excludes the Name column, which also leaves the CSV header.
        var withoutNameShown = CompareCountry(CountryFolders(), fetchDiffText: true, excludedColumns: ["name"]);

        Assert.Empty(excluded!.AsArray());
        Assert.StartsWith($"Code, Pop{Environment.NewLine}", (string)withoutNameShown![0]!["source"]!["definition"]!);
    }

    [Fact]
    public void RowsBecomeCsvWithAHeaderAndNullsNamed()
    {
        // The trailing space in "DE " is trimmed, a null becomes NULL, and a row of nulls becomes
        // an empty line.
        var csv = new DifferenceRowToCsvConverter().ConvertRowsToString(["Code", "Name"], [["DE ", null], [null, null]]);

        Assert.Equal($"Code, Name{Environment.NewLine}DE, NULL{Environment.NewLine}{Environment.NewLine}", csv);
    }

    [Fact]
    public void DataOptionsTakeTheTableDefaultsForALeftOutSection()
    {
        var retriever = new DataComparisonOptionsRetriever();

        // A null settings object gives the defaults.
        var defaults = retriever.GetComparisonOptions(null);
        // The general section is left null. In the comparison section only the second flag is
        // true, giving IgnoreTrailingWhitespace, and the deployment flags are all false.
        var overridden = retriever.GetComparisonOptions(new SqlServerDataSettings(null,
            new SqlServerDataComparisonSettings(false, true, false, false, false, false),
            new SqlServerDataDeploymentSettings(false, false, false, false, false, false, false, false)));

        Assert.Equal(MappingOptions.CaseSensitiveObjectDefinition | MappingOptions.SchemaOverride, defaults.MappingOptions);
        Assert.Equal(ComparisonOptions.None, defaults.ComparisonOptions);
        Assert.True(defaults.SqlOptions.HasFlag(SqlOptions.DisableForeignKeys));
        Assert.True(defaults.SqlOptions.HasFlag(SqlOptions.SchemaIncludePermissions));
        Assert.True(defaults.SqlOptions.HasFlag(SqlOptions.DataIncludeComments));
        Assert.Equal(ComparisonOptions.IgnoreTrailingWhitespace, overridden.ComparisonOptions);
        Assert.False(overridden.SqlOptions.HasFlag(SqlOptions.DisableForeignKeys));
        // DataIncludeComments stays set even with every deployment flag false, whereas
        // DisableForeignKeys is cleared.
        Assert.True(overridden.SqlOptions.HasFlag(SqlOptions.DataIncludeComments));
    }

    [Fact]
    public void GenerateScriptsAndApplyMakeTheTargetsRowsTheSources()
    {
        var directory = CountryFolders();
        // The artifact compares a snapshot of the source with the target folder, and apply must
        // then make the target folder match.
        ProgramRunner.Run("snapshot", new { source = new { type = "ScriptsFolder", path = "source" }, outputPath = "source.snp", comparisonSettings = new { } }, directory);
        // The Country data is the only difference here, so index 0 is its id.
        var data = (string)CompareCountry(directory, output: "comparison.zip", source: "source.snp")![0]!["id"]!;
        var targetFile = Path.Combine(directory, "target", "Data", "dbo.Country.sql");
        var before = File.ReadAllText(targetFile);
        object Apply(bool dryRun) => new
        {
            artifactPath = "comparison.zip", changes = new[] { data }, dryRun, settings = new { },
            target = new { type = "ScriptsFolder", path = Path.Combine(directory, "target") },
        };

        ProgramRunner.Run("generate-scripts", new { artifactPath = "comparison.zip", changes = new[] { data }, objectDetailsChanges = Array.Empty<string>(),
            outputScriptPath = "deploy.sql", undoScriptPath = "undo.sql", settings = new { } }, directory);
        ProgramRunner.Run("apply", Apply(true), directory);
        var afterDryRun = File.ReadAllText(targetFile);
        var (exitCode, applied, _) = ProgramRunner.Run("apply", Apply(false), directory);

        var deploy = File.ReadAllText(Path.Combine(directory, "deploy.sql"));
        // Target-only ES is deleted, FR's row is updated to the source's values, and source-only
        // IT is inserted, each keyed on Code.
        Assert.Contains("DELETE FROM [dbo].[Country] WHERE [Code] = N'ES'", deploy);
        Assert.Contains("UPDATE [dbo].[Country] SET [Name] = N'France', [Pop] = 68 WHERE [Code] = N'FR'", deploy);
        Assert.Contains("INSERT INTO [dbo].[Country] ([Code], [Name], [Pop]) VALUES (N'IT', N'Italy', NULL)", deploy);
        // The undo script removes IT, the row the deployment inserts.
        Assert.Contains("DELETE FROM [dbo].[Country] WHERE [Code] = N'IT'", File.ReadAllText(Path.Combine(directory, "undo.sql")));
        Assert.Equal(before, afterDryRun);
        Assert.Equal(0, exitCode);
        // Only the target's Data script for Country is rewritten.
        Assert.Equal([targetFile], applied!["filesChanged"]!.AsArray().Select(f => (string)f!));
        // A fresh compare from the source folder now finds equal rows, so nothing is listed.
        Assert.Empty(CompareCountry(directory)!.AsArray());
    }
}
