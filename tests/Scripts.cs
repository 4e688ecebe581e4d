/*
 * Builds the scripts folders that the comparison tests start from, and the compare request they
 * send. SchemaFolders and Write place files under a new directory from ProgramRunner. Compare
 * returns an anonymous object that ProgramRunner serializes, with folder paths relative to that
 * directory.
 */
namespace ZalriLio.Flyway.Comparison.SqlServer.Tests;

/// <summary>
/// The scripts folders that the tests compare.
/// </summary>
internal static class Scripts
{
    /// <summary>
    /// source: schema sales, dbo.Customer, dbo.Orders (a foreign key to Customer), view dbo.v1
    /// reading Orders, dbo.p1, dbo.f1. target: dbo.Customer with one column less, dbo.OldTable, a
    /// dbo.v1 reading Customer.
    /// </summary>
    public static string SchemaFolders()
    {
        // Folders are fresh per call, so tests that add files here do not affect other tests.
        var directory = ProgramRunner.NewDirectory();
        Write(directory, "source/Schemas.sql", "CREATE SCHEMA sales");
        Write(directory, "source/Tables/dbo.Customer.sql", "CREATE TABLE dbo.Customer (Id int NOT NULL PRIMARY KEY, Name nvarchar(100) NOT NULL, Email nvarchar(200) NULL)");
        Write(directory, "source/Tables/dbo.Orders.sql", "CREATE TABLE dbo.Orders (Id int NOT NULL PRIMARY KEY, CustomerId int NOT NULL REFERENCES dbo.Customer (Id))");
        Write(directory, "source/Views/dbo.v1.sql", "CREATE VIEW dbo.v1 AS SELECT Id FROM dbo.Orders");
        Write(directory, "source/code.sql", "CREATE PROCEDURE dbo.p1 AS SELECT 1\nGO\nCREATE FUNCTION dbo.f1 () RETURNS int AS BEGIN RETURN 1 END");
        Write(directory, "target/Tables/dbo.Customer.sql", "CREATE TABLE dbo.Customer (Id int NOT NULL PRIMARY KEY, Name nvarchar(100) NOT NULL)");
        Write(directory, "target/Tables/dbo.OldTable.sql", "CREATE TABLE dbo.OldTable (Id int NOT NULL)");
        Write(directory, "target/Views/dbo.v1.sql", "CREATE VIEW dbo.v1 AS SELECT Id FROM dbo.Customer");
        return directory;
    }

    public static void Write(string directory, string file, string script)
    {
        var path = Path.Combine(directory, file);
        // Creates parent folders such as Tables and Views as needed.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Appends a GO batch separator after each script, so a file written here always ends with
        // a completed batch.
        File.WriteAllText(path, script + "\nGO\n");
    }

    /// <summary>
    /// By default compares ./source with ./target, and the target is always a ScriptsFolder. The
    /// fixed projectId reappears in DatabaseInformation.json after apply, and the note "kept" is
    /// read back by the read-result test.
    /// </summary>
    public static object Compare(string source = "source", string target = "target", string? output = null, bool fetchDiffText = false,
        object? excludes = null, object? sqlserver = null, object? staticDataTables = null, string sourceType = "ScriptsFolder") => new
    {
        projectId = "8f5bd3a8-58e4-4d4f-9d44-0d6f2f1e2c11",
        source = new { type = sourceType, path = source },
        target = new { type = "ScriptsFolder", path = target },
        comparisonSettings = new { sqlserver, staticDataTables },
        excludes = excludes ?? Array.Empty<object>(),
        fetchDiffText,
        outputComparisonPath = output,
        userData = new { note = "kept" },
    };
}
