/*
 * Writes timestamped lines to one log file, serializing appends with a lock and recreating the
 * folder when missing. The same writer backs ILogger output through a logger per category, which
 * prefixes the category and appends any exception.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends log lines to "server.log" in the logs folder; it is also the logger provider of the
/// server's ILogger output.
/// </summary>
public class FileLoggerWriter(string logsDir) : ILoggerProvider
{
    private readonly object _syncRoot = new();

    public string FilePath { get; } = Path.Combine(logsDir, "server.log");

    public void Write(string level, string message)
    {
        lock (_syncRoot)
        {
            Directory.CreateDirectory(logsDir);
            // Each line is local time with milliseconds, then the level in brackets and the
            // message; the file is opened and closed on every write.
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class FileLogger(FileLoggerWriter writer, string categoryName) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace and Debug entries are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                writer.Write(logLevel.ToString(), $"{categoryName}: {formatter(state, exception)}{(exception == null ? "" : Environment.NewLine + exception)}");
            }
        }
    }
}
