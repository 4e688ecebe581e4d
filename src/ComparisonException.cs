using ZalriLio.Flyway.ComparisonCommandLine.Api;

namespace ZalriLio.Flyway.Comparison.SqlServer;

/// <summary>
/// Carries a ComparisonError code; the code UnknownError makes RequestExceptionHandler report it
/// to telemetry.
/// </summary>
internal class ComparisonException : Exception
{
    public ComparisonError.Codes Code { get; }

    public ComparisonException(ComparisonError.Codes code, string message)
        : base(message)
    {
        Code = code;
    }

    public ComparisonException(
        ComparisonError.Codes code,
        string message,
        Exception innerException)
        : base(message, innerException)
    {
        Code = code;
    }
}
