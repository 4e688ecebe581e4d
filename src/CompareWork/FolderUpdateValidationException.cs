/*
 * Wraps a failure raised while validating a folder update in a comparison exception that carries
 * the folder-update validation error code, and turns an AggregateException's inner messages into
 * one multi-line message.
 */
using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer.CompareWork;

internal sealed class FolderUpdateValidationException : ComparisonException
{
    private FolderUpdateValidationException(string message, Exception? innerException = null)
        : base(ComparisonError.Codes.FolderUpdateValidationError, message, innerException)
    {
    }

    public static FolderUpdateValidationException FromException(Exception exception)
    {
        // Only the direct inner exceptions are joined, one message per line; any other exception
        // supplies its own single message.
        var messageWithAllErrors = exception is AggregateException aggregateException
            ? string.Join(Environment.NewLine,
                aggregateException.InnerExceptions.Select(x => x.Message))
            : exception.Message;

        return new FolderUpdateValidationException(
            $"Errors encountered validating folder update action:{Environment.NewLine}{messageWithAllErrors}");
    }
}
