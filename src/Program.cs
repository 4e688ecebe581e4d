/*
 * Starts the comparison command-line app: it takes its request I/O from
 * RequestIo.FromExclusiveConsole, registers ComparisonSqlServerModule with Autofac, maps eight
 * command names to request types, then runs the arguments and returns the exit code as a task.
 */
using ZalriLio.Flyway.Comparison.SqlServer.Container;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer;

public sealed class Program
{
    /// <summary>
    /// Each WithRequest call ties a command name, such as "compare" or "apply", to a request type
    /// wrapped in ComparisonRequest, the response type it yields, and ComparisonError as the error
    /// type for failures; Run comes last and takes the raw args.
    /// </summary>
    public static Task<int> Main(string[] args) =>
        new CommandLineCapabilityApp(RequestIo.FromExclusiveConsole())
            .WithAutofacModule<ComparisonSqlServerModule>()
                .WithRequest<ComparisonRequest<CompareRequest>,
                    IReadOnlyCollection<ComparisonDifference>,
                    ComparisonError>("compare")
                .WithRequest<ComparisonRequest<GenerateScriptsRequest>,
                    GenerateScriptsSummary,
                    ComparisonError>("generate-scripts")
                .WithRequest<ComparisonRequest<ApplyRequest>,
                    ComparisonApplySummary,
                    ComparisonError>("apply")
                .WithRequest<ComparisonRequest<ReadResultRequest>,
                    ReadResultResponse<object>,
                    ComparisonError>("read-result")
                .WithRequest<ComparisonRequest<ReadDiffTextRequest>,
                    IReadOnlyCollection<ComparisonDifference>,
                    ComparisonError>("read-diff-text")
                .WithRequest<ComparisonRequest<InvalidObjectsRequest>,
                    InvalidObjectsSummary,
                    ComparisonError>("find-invalid-objects")
                .WithRequest<ComparisonRequest<FilterObjectsRequest>,
                    FilterObjectsSummary,
                    ComparisonError>("filter-objects")
                .WithRequest<ComparisonRequest<SnapshotRequest>,
                    SnapshotSummary,
                    ComparisonError>("snapshot")
            .Run(args);
}
