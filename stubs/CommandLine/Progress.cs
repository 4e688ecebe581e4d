// Stand-in for the comparison command line's progress API: messages with a rough percentage,
// and children that map their 0-100 into a part of their parent's range.
namespace ZalriLio.Flyway.ComparisonCommandLine.Api.Progress;

public sealed record ProgressMessage(string Message, float Percentage);

public static class ProgressExtensions
{
    public static void Report(this IProgress<ProgressMessage> progress, string message, float roughPercentage) =>
        progress.Report(new ProgressMessage(message, roughPercentage));

    /// <summary>
    /// A child whose 0-100 maps into from-to of the parent.
    /// </summary>
    public static IProgress<ProgressMessage> Partition(this IProgress<ProgressMessage> progress, float from, float to) =>
        new Progress(m => progress.Report(m with { Percentage = from + (to - from) * m.Percentage / 100 }));

    /// <summary>
    /// Count children; the parent shows the mean of the children's latest percentages.
    /// </summary>
    public static IProgress<ProgressMessage>[] Parallel(this IProgress<ProgressMessage> progress, int count)
    {
        var latest = new float[count];
        return Enumerable.Range(0, count).Select(index => (IProgress<ProgressMessage>)new Progress(m =>
        {
            float mean;
            lock (latest)
            {
                latest[index] = m.Percentage;
                mean = latest.Average();
            }
            progress.Report(m with { Percentage = mean });
        })).ToArray();
    }

    private sealed class Progress(Action<ProgressMessage> report) : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value) => report(value);
    }
}
