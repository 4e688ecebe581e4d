/*
 * Turns any exception from a request into a ComparisonError, sending unexpected ones to telemetry
 * first.
 */
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.ComparisonCommandLine.Api;
using ZalriLio.Flyway.Dev.Telemetry;

namespace ZalriLio.Flyway.Comparison.SqlServer;

internal sealed class RequestExceptionHandler(IExceptionReporter exceptionReporter)
    : IRequestExceptionHandler<ComparisonError>
{
    public ComparisonError HandleException(Exception exception)
    {
        // Only ComparisonExceptions with a code other than UnknownError count as expected failures;
        // everything else, UnknownError included, is reported to telemetry.
        if (exception is not ComparisonException comparisonException || comparisonException.Code == ComparisonError.Codes.UnknownError)
        {
            exceptionReporter.ReportUnhandledError(exception);
        }

        return ToError(exception);
    }

    /// <summary>
    /// Builds the error chain to the same depth as the InnerException chain, with one nested error
    /// per level.
    /// </summary>
    private static ComparisonError ToError(Exception exception)
    {
        // Inner exceptions are converted first and recursively, so a ComparisonException wrapping
        // an IOException yields its own code with a nested UnknownError holding the IOException's
        // message and stack trace.
        var innerError = exception.InnerException != null ? ToError(exception.InnerException) : null;

        if (exception is ComparisonException comparisonException)
        {
            return new ComparisonError(comparisonException.Code, comparisonException.Message,
                comparisonException.StackTrace, innerError);
        }

        return new ComparisonError(ComparisonError.Codes.UnknownError, exception.Message, exception.StackTrace, innerError);
    }
}
