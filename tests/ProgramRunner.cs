/*
 * Runs Program.Main in process by swapping the console streams, so tests behave as a caller would.
 * The assembly attribute turns off parallel tests because Console.In, Out and Error are shared by
 * the whole process.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriLio.Flyway.Comparison.SqlServer.Tests;

/// <summary>
/// Runs the program as its users do: a verb, one JSON request on standard input, the answer on
/// standard output.
/// </summary>
internal static class ProgramRunner
{
    public static (int ExitCode, JsonNode? Answer, string Error) Run(string verb, object request, string workingDirectory, params string[] options)
    {
        // The request and working directory are wrapped in one object and serialized with web
        // defaults, which use camelCase property names.
        var input = JsonSerializer.Serialize(new { request, workingDirectory }, JsonSerializerOptions.Web);
        var (stdin, stdout, stderr) = (Console.In, Console.Out, Console.Error);
        var output = new StringWriter();
        var error = new StringWriter();
        try
        {
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            Console.SetError(error);
            var exitCode = Program.Main([verb, .. options]).GetAwaiter().GetResult();
            // Empty standard output yields a null answer; any other output must parse as JSON.
            return (exitCode, output.ToString().Length == 0 ? null : JsonNode.Parse(output.ToString()), error.ToString());
        }
        finally
        {
            // Restored in finally so that a throwing Main cannot leave later tests on swapped
            // streams.
            Console.SetIn(stdin);
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    public static string NewDirectory()
    {
        // A new GUID folder under the temp path keeps each test's files apart.
        var directory = Path.Combine(Path.GetTempPath(), "comparison-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }
}
