/*
 * Times named tasks by starting a stopwatch when a handle is created and adding the elapsed time
 * to a shared per-name count and total when it is disposed. ProfilerController logs the totals,
 * largest first, and then clears them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Counts how often each named task ran and how long it took in all.
/// </summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Tasks = new();

    public static IDisposable NewTask(string name) => Task(name);

    public static IDisposable Task(string name, object? context = null) => new ProfilerTask(name);

    private sealed class ProfilerTask(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Example: two disposals of "Load" after 10 ms and 30 ms leave (2, 40 ms).
        /// </summary>
        public void Dispose() =>
            Tasks.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + _stopwatch.Elapsed));
    }
}

public static class ProfilerController
{
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo($"Profiler: application time {getAppTime()}");
        foreach (var (name, (count, total)) in Profiler.Tasks.OrderByDescending(t => t.Value.Total))
        {
            ApplicationLog.WriteInfo($"Profiler: {name} ran {count} times, {total.TotalMilliseconds:F0} ms");
        }
        Profiler.Tasks.Clear();
    }
}
