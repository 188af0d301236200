using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.UiLoginLogging;

public static class PerformanceLogger
{
    public static IDisposable DebugLog(string name) => new Entry(name);

    private sealed class Entry(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose() => ApplicationLog.WriteInfo($"{name} took {_stopwatch.ElapsedMilliseconds} ms");
    }
}
