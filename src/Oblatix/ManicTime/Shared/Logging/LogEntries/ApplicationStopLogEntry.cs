/*
 * Records the local time of construction and renders it as a stop message.
 */
namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
    public DateTime StoppedAt { get; } = DateTime.Now;

    public override string ToString() => $"Application stopped at {StoppedAt:yyyy-MM-dd HH:mm:ss}.";
}
