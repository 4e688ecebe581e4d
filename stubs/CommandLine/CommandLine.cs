// Stand-in for the comparison command-line host: it reads one JSON request for a verb from
// standard input, resolves the verb's handler from an Autofac container and writes the answer, or
// the exception handler's error, as JSON to standard output. Progress and log lines go to
// standard error.
using System.Text.Json;
using System.Text.Json.Serialization;
using Autofac;
using Autofac.Core;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;

namespace ZalriLio.Flyway.ComparisonCommandLine;

public interface IRequestHandler<in TRequest, TResponse>
{
    Task<TResponse> HandleRequest(TRequest request, CancellationToken cancellationToken);
}

public interface IRequestExceptionHandler<out TError>
{
    TError HandleException(Exception exception);
}

public interface ILogger
{
    LogLevel LogLevel { get; }

    void LogImportantInfo(string message);

    void LogVerbose(string message);
}

public sealed record RequestIo(TextReader Input, TextWriter Output)
{
    /// <summary>
    /// Takes standard output for the answer alone: anything else written to the console goes to
    /// standard error.
    /// </summary>
    public static RequestIo FromExclusiveConsole()
    {
        var output = Console.Out;
        Console.SetOut(Console.Error);
        return new RequestIo(Console.In, output);
    }
}

public sealed class CommandLineCapabilityApp(RequestIo requestIo)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly List<IModule> _modules = [];
    private readonly Dictionary<string, Func<ILifetimeScope, string, CancellationToken, Task<int>>> _verbs = [];

    public CommandLineCapabilityApp WithAutofacModule<TModule>() where TModule : IModule, new()
    {
        _modules.Add(new TModule());
        return this;
    }

    public CommandLineCapabilityApp WithRequest<TRequest, TResponse, TError>(string verb) where TRequest : notnull
    {
        _verbs[verb] = Handle<TRequest, TResponse, TError>;
        return this;
    }

    public async Task<int> Run(string[] args)
    {
        if (args.Length == 0 || !_verbs.TryGetValue(args[0], out var handle))
        {
            await Console.Error.WriteLineAsync(
                $"Usage: flyway-dev-comparison-sqlserver <verb> [--verbose]{Environment.NewLine}Verbs: {string.Join(", ", _verbs.Keys)}");
            return 2;
        }

        var logger = new ConsoleLogger(args.Contains("--verbose") ? LogLevel.Verbose : LogLevel.Normal);
        var builder = new ContainerBuilder();
        _modules.ForEach(module => builder.RegisterModule(module));
        builder.RegisterInstance(logger).As<ILogger>();
        builder.RegisterInstance(new ConsoleProgress()).As<IProgress<ProgressMessage>>();
        builder.RegisterInstance(requestIo);

        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler cancel = (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += cancel;
        try
        {
            await using var container = builder.Build();
            await using var scope = container.BeginLifetimeScope();
            var input = await requestIo.Input.ReadToEndAsync();
            return await handle(scope, input, cancellation.Token);
        }
        finally
        {
            Console.CancelKeyPress -= cancel;
        }
    }

    private async Task<int> Handle<TRequest, TResponse, TError>(ILifetimeScope scope, string input, CancellationToken cancellationToken)
        where TRequest : notnull
    {
        try
        {
            var request = JsonSerializer.Deserialize<TRequest>(input, JsonOptions) ?? throw new JsonException("The request was empty");
            var response = await scope.Resolve<IRequestHandler<TRequest, TResponse>>().HandleRequest(request, cancellationToken);
            await Write(response);
            return 0;
        }
        catch (Exception exception)
        {
            await Write(scope.Resolve<IRequestExceptionHandler<TError>>().HandleException(exception));
            return 1;
        }
    }

    private async Task Write<T>(T value)
    {
        await requestIo.Output.WriteLineAsync(JsonSerializer.Serialize(value, JsonOptions));
        await requestIo.Output.FlushAsync();
    }

    private sealed class ConsoleLogger(LogLevel logLevel) : ILogger
    {
        public LogLevel LogLevel => logLevel;

        public void LogImportantInfo(string message) => Console.Error.WriteLine(message);

        public void LogVerbose(string message)
        {
            if (logLevel >= LogLevel.Verbose)
            {
                Console.Error.WriteLine(message);
            }
        }
    }

    private sealed class ConsoleProgress : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value) => Console.Error.WriteLine($"[{value.Percentage,3:0}%] {value.Message}");
    }
}
