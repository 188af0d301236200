/*
 * Reads and deletes timeline rows in the SQLite store. Every row becomes a Timeline record through
 * the shared Read mapper, which expects columns in the order key, user id, schema name. Deleting a
 * timeline also removes its tags in the same batch and then writes an info line to the application
 * log. The cancellation tokens are accepted but are not passed to the store calls.
 */
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Timelines;

public record Timeline(string TimelineKey, int UserId, string SchemaName);

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
    Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment? environment, CancellationToken cancellationToken);
    Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);
}

public class TimelineService(SqliteStore store) : ITimelineService
{
    /// <summary>
    /// The column indexes must match the SELECT lists below: 0 key, 1 user id, 2 schema name.
    /// </summary>
    internal static Timeline Read(Microsoft.Data.Sqlite.SqliteDataReader r) => new(r.GetString(0), r.GetInt32(1), r.GetString(2));

    /// <summary>
    /// SingleOrDefault gives null when no row has the key and throws if more than one does.
    /// </summary>
    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        (await store.QueryAsync("SELECT timeline_key, user_id, schema_name FROM timelines WHERE timeline_key = $0", Read, timelineKey)
            .ConfigureAwait(false)).SingleOrDefault();

    public async Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment? environment, CancellationToken cancellationToken)
    {
        // Both statements bind the same $0, so one call removes the timeline's tags and the
        // timeline row.
        await store.ExecuteAsync("DELETE FROM tags WHERE timeline_key = $0; DELETE FROM timelines WHERE timeline_key = $0", timelineKey)
            .ConfigureAwait(false);
        // Without an environment, a new SystemEnvironment supplies the machine name for the log
        // line.
        ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}) on {(environment ?? new SystemEnvironment()).MachineName}.");
    }

    /// <summary>
    /// The list is sorted by key, so callers get a stable order.
    /// </summary>
    public async Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken) =>
        await store.QueryAsync("SELECT timeline_key, user_id, schema_name FROM timelines ORDER BY timeline_key", Read).ConfigureAwait(false);
}
