/*
 * Exercises the generate-scripts and apply verbs end to end against a saved comparison artifact.
 * Each test builds the source and target folders from Scripts, runs compare so that comparison.zip
 * is written, and picks changes by the ids in that compare answer. It then runs generate-scripts
 * or apply on the artifact and checks the written scripts, the reported errors and warnings, or
 * the files left in the target folder. Every call goes through ProgramRunner, so requests are
 * serialized as JSON and answers come back as JsonNode trees. The artifact must exist first,
 * because both verbs read it by the relative path comparison.zip in the working directory.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer.Tests;

public sealed class DeploymentTests
{
    /// <summary>
    /// Builds fresh folders and runs compare with an output artifact. The returned directory is the
    /// working directory for later verbs, and the JsonNode is the difference list used to look up
    /// ids.
    /// </summary>
    private static (string Directory, JsonNode Compared) Compared(string target = "target")
    {
        var directory = Scripts.SchemaFolders();
        // Only the parsed answer is kept. The exit code and standard error are discarded here, so
        // a failed compare only shows up in later assertions.
        var (_, compared, _) = ProgramRunner.Run("compare", Scripts.Compare(target: target, output: "comparison.zip"), directory);
        return (directory, compared!);
    }

    /// <summary>
    /// Wraps generate-scripts with fixed artifact and deploy.sql paths. Details default to an empty
    /// array, while includeDependencies and encoding are written as null inside settings unless a
    /// test passes them.
    /// </summary>
    private static (int ExitCode, JsonNode? Answer) Generate(string directory, string[] changes, string[]? details = null, bool? includeDependencies = null, string? encoding = null, string? undo = "undo.sql")
    {
        var (exitCode, answer, _) = ProgramRunner.Run("generate-scripts", new
        {
            artifactPath = "comparison.zip", changes, objectDetailsChanges = details ?? [], outputScriptPath = "deploy.sql", undoScriptPath = undo,
            settings = new { includeDependencies, encoding },
        }, directory);
        return (exitCode, answer);
    }

    /// <summary>
    /// Maps an array of warning objects to their message texts. The cast yields null for an entry
    /// without a message, but a null list throws at AsArray.
    /// </summary>
    private static string[] Messages(JsonNode? list) => list!.AsArray().Select(w => (string)w!["message"]!).ToArray();

    [Fact]
    public void GenerateScriptsWritesTheDeploymentAndUndoScriptsAndTheObjectDetails()
    {
        var (directory, compared) = Compared();
        // Customer differs, Orders is source-only and OldTable is target-only, so these three
        // changes cover every difference type.
        string[] changes = [SchemaComparisonTests.IdOf(compared, "Orders"), SchemaComparisonTests.IdOf(compared, "Customer"), SchemaComparisonTests.IdOf(compared, "OldTable")];

        // The same ids are passed as objectDetailsChanges, so the answer also carries per-object
        // details for all three.
        var (exitCode, answer) = Generate(directory, changes, changes);

        Assert.Equal(0, exitCode);
        var deploy = File.ReadAllText(Path.Combine(directory, "deploy.sql"));
        // (?s) lets .* span line ends. Drops come first (OldTable, then the old Customer), then
        // creates, with Customer, which Orders references, created before Orders.
        Assert.Matches(@"(?s)^DROP TABLE \[dbo\]\.\[OldTable\]\s+GO\s+DROP TABLE \[dbo\]\.\[Customer\]\s+GO\s+CREATE TABLE dbo\.Customer .*GO\s+CREATE TABLE dbo\.Orders .*GO\s+$", deploy);
        var undo = File.ReadAllText(Path.Combine(directory, "undo.sql"));
        // The undo script reverses the deployment: it drops Orders and the new Customer, recreates
        // the target's two-column Customer exactly, then recreates OldTable.
        Assert.Matches(@"(?s)^DROP TABLE \[dbo\]\.\[Orders\]\s+GO\s+DROP TABLE \[dbo\]\.\[Customer\]\s+GO\s+CREATE TABLE dbo\.Customer \(Id int NOT NULL PRIMARY KEY, Name nvarchar\(100\) NOT NULL\)\s+GO\s+CREATE TABLE dbo\.OldTable .*GO\s+$", undo);
        // Adding Email forces a rebuild of Customer, and this is reported under errors with High
        // severity rather than under warnings.
        Assert.Contains(Messages(answer!["deployment"]!["errors"]), m => m.StartsWith("High: TableRebuild [dbo].[Customer]"));
        Assert.Contains(Messages(answer["deployment"]!["warnings"]), m => m.StartsWith("Medium: NoTransactionsAndNoBackup"));
        // Details come in the order Different, In1Only, In2Only. Orders (source only) is In1Only
        // and OldTable (target only) is In2Only, which ties In1 to the source.
        Assert.Equal(["[dbo].[Customer] Different", "[dbo].[Orders] In1Only", "[dbo].[OldTable] In2Only"],
            answer["objectDetails"]!["objects"]!.AsArray().Select(o => $"{o!["fullyQualifiedName"]} {o["changeType"]}"));
        // Index 2 is OldTable, and its script is the target file's text without the GO that
        // Scripts.Write appends.
        Assert.Equal("CREATE TABLE dbo.OldTable (Id int NOT NULL)", (string)answer["objectDetails"]!["objects"]![2]!["script"]!);
    }

    [Fact]
    public void DependenciesAreAddedOnlyWhenAsked()
    {
        var (directory, compared) = Compared();
        // In the source, v1 reads Orders, which references Customer. Both tables therefore count
        // as dependencies of v1.
        string[] v1 = [SchemaComparisonTests.IdOf(compared, "v1")];

        var (_, withDependencies) = Generate(directory, v1, includeDependencies: true);
        // Read now, because the next Generate overwrites deploy.sql.
        var withDependenciesScript = File.ReadAllText(Path.Combine(directory, "deploy.sql"));
        var (_, without) = Generate(directory, v1, includeDependencies: false);

        Assert.Equal(["[dbo].[Customer]", "[dbo].[Orders]"], withDependencies!["deployment"]!["dependencies"]!.AsArray().Select(d => (string)d!));
        Assert.Contains("CREATE TABLE dbo.Orders", withDependenciesScript);
        Assert.Empty(without!["deployment"]!["dependencies"]!.AsArray());
        // With dependencies off, the script must not create Orders even though v1 reads it.
        Assert.DoesNotContain("CREATE TABLE dbo.Orders", File.ReadAllText(Path.Combine(directory, "deploy.sql")));
    }

    [Fact]
    public void TheEncodingNamesTheScriptsEncodingAndAnUnknownOneIsAnError()
    {
        var (directory, compared) = Compared();
        string[] v1 = [SchemaComparisonTests.IdOf(compared, "v1")];

        // The exit code is not checked here; only the bytes of the script matter to this test.
        Generate(directory, v1, includeDependencies: false, encoding: "utf-16");
        var script = File.ReadAllBytes(Path.Combine(directory, "deploy.sql"));
        // The same request with an unknown encoding name must fail with exit code 1.
        var (exitCode, error) = Generate(directory, v1, encoding: "no-such-encoding");

        // Encoding.Unicode decodes UTF-16 little-endian, and TrimStart drops a byte order mark if
        // one was written.
        Assert.StartsWith("DROP VIEW [dbo].[v1]", Encoding.Unicode.GetString(script).TrimStart('\uFEFF'));
        Assert.Equal(1, exitCode);
        Assert.Equal(nameof(ComparisonError.Codes.InvalidConfiguration), (string)error!["code"]!);
    }

    [Fact]
    public void AMemoryOptimizedTableIsReportedAsRunningOutsideATransaction()
    {
        var directory = Scripts.SchemaFolders();
        // Adds a memory-optimized table to the source only, so it shows up as a source-only
        // difference.
        Scripts.Write(directory, "source/Tables/dbo.Memory.sql", "CREATE TABLE dbo.Memory (Id int NOT NULL PRIMARY KEY NONCLUSTERED) WITH (MEMORY_OPTIMIZED = ON)");
        var (_, compared, _) = ProgramRunner.Run("compare", Scripts.Compare(output: "comparison.zip"), directory);
        var memory = SchemaComparisonTests.IdOf(compared, "Memory");

        // p1 is deployed with Memory so the report shows that only the memory-optimized object is
        // named.
        var (_, answer) = Generate(directory, [memory, SchemaComparisonTests.IdOf(compared, "p1")]);

        // The report sits under errors, and Single requires it to be the only entry there.
        var warning = answer!["deployment"]!["errors"]!.AsArray().Single()!;
        Assert.Equal(nameof(ComparisonWarningType.OneOrMoreObjectsRunNonTransactionally), (string)warning["type"]!);
        // Only the Memory id is listed; p1 runs inside a transaction and is not named.
        Assert.Equal([memory], warning["objects"]!.AsArray().Select(o => (string)o!["id"]!));
    }

    [Fact]
    public void ApplyChangesTheFolderUnlessItIsADryRun()
    {
        var (directory, compared) = Compared();
        var target = Path.Combine(directory, "target");
        // Builds the apply request for the same three table changes. Passing null for
        // includeDependencies means only the chosen objects are applied.
        object Apply(bool dryRun) => new
        {
            artifactPath = "comparison.zip", dryRun, settings = new { includeDependencies = (bool?)null },
            changes = new[] { "Orders", "Customer", "OldTable" }.Select(n => SchemaComparisonTests.IdOf(compared, n)),
            target = new { type = "ScriptsFolder", path = target },
        };
        // Lists files relative to the target folder in sorted order, so snapshots taken before and
        // after a run compare element by element.
        string[] Files() => Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(target, f)).Order().ToArray();
        var before = Files();

        var (dryRunExitCode, dryRun, _) = ProgramRunner.Run("apply", Apply(true), directory);
        var afterDryRun = Files();
        var (exitCode, applied, _) = ProgramRunner.Run("apply", Apply(false), directory);
        // This compare runs after the real apply and without an artifact, to show which
        // differences remain.
        var (_, comparedAgain, _) = ProgramRunner.Run("compare", Scripts.Compare(), directory);

        Assert.Equal(0, dryRunExitCode);
        // The dry run still reports the Customer rebuild, but under normalWarnings.
        Assert.Contains(Messages(dryRun!["normalWarnings"]), m => m.StartsWith("High: TableRebuild [dbo].[Customer]"));
        // A dry run leaves the folder untouched.
        Assert.Equal(before, afterDryRun);
        Assert.Equal(0, exitCode);
        // filesChanged lists the deleted OldTable file, the two rewritten tables, then
        // DatabaseInformation.json.
        Assert.Equal([Path.Combine("Tables", "dbo.OldTable.sql"), Path.Combine("Tables", "dbo.Customer.sql"), Path.Combine("Tables", "dbo.Orders.sql"), "DatabaseInformation.json"],
            applied!["filesChanged"]!.AsArray().Select(f => Path.GetRelativePath(target, (string)f!)));
        Assert.Equal(["DatabaseInformation.json", Path.Combine("Tables", "dbo.Customer.sql"), Path.Combine("Tables", "dbo.Orders.sql"), Path.Combine("Views", "dbo.v1.sql")], Files());
        // The written DatabaseInformation.json contains the projectId from Scripts.Compare.
        Assert.Contains("8f5bd3a8-58e4-4d4f-9d44-0d6f2f1e2c11", File.ReadAllText(Path.Combine(target, "DatabaseInformation.json")));
        // The tables no longer differ. v1 still differs because it was not among the applied
        // changes, and the other source-only objects remain.
        Assert.Equal(["Schema sales SourceOnly", "View v1 Different", "StoredProcedure p1 SourceOnly", "Function f1 SourceOnly"], SchemaComparisonTests.Listed(comparedAgain));
    }

    [Fact]
    public void ApplyRefusesToChangeAFileThatHoldsAnotherObject()
    {
        var directory = Scripts.SchemaFolders();
        // The target's code.sql holds both p1 and f1, so rewriting it for p1 alone would also
        // touch f1.
        Scripts.Write(directory, "target/code.sql", "CREATE PROCEDURE dbo.p1 AS SELECT 2\nGO\nCREATE FUNCTION dbo.f1 () RETURNS int AS BEGIN RETURN 1 END");
        var (_, compared, _) = ProgramRunner.Run("compare", Scripts.Compare(output: "comparison.zip"), directory);
        var before = File.ReadAllText(Path.Combine(directory, "target/code.sql"));

        var (exitCode, error, _) = ProgramRunner.Run("apply", new
        {
            artifactPath = "comparison.zip", dryRun = false, settings = new { },
            changes = new[] { SchemaComparisonTests.IdOf(compared, "p1") },
            target = new { type = "ScriptsFolder", path = Path.Combine(directory, "target") },
        }, directory);

        Assert.Equal(1, exitCode);
        Assert.Equal(nameof(ComparisonError.Codes.FolderUpdateValidationError), (string)error!["code"]!);
        // The message names the file, the object being applied, and the other object the file
        // holds.
        Assert.Contains($"{Path.Combine(directory, "target", "code.sql")} for [dbo].[p1]: the file also holds [dbo].[f1]", (string)error["message"]!);
        // The refusal happens before anything is written, so the file is unchanged.
        Assert.Equal(before, File.ReadAllText(Path.Combine(directory, "target/code.sql")));
    }
}
