// Stand-in for the telemetry component: a reported exception is written to the log (verbose)
// under the component's name. Nothing leaves the machine.
using Autofac;
using ZalriLio.Flyway.ComparisonCommandLine;

namespace ZalriLio.Flyway.Dev.Telemetry;

public interface IExceptionReporter
{
    void ReportUnhandledError(Exception exception);
}

public static class TelemetryRegistration
{
    public static void RegisterAppInsights(this ContainerBuilder builder, string componentName) =>
        builder.Register(c => new LogExceptionReporter(c.Resolve<ILogger>(), componentName)).As<IExceptionReporter>();

    private sealed class LogExceptionReporter(ILogger logger, string componentName) : IExceptionReporter
    {
        public void ReportUnhandledError(Exception exception) =>
            logger.LogVerbose($"{componentName}: unhandled error {exception}");
    }
}
