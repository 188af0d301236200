using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// Imported tags are added even where equal ones exist; target tags that overlap an imported
    /// tag are removed first.
    /// </summary>
    NotUniqueAndForceReplace
}

public class TagImportService(SqliteStore store)
{
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        await store.ExecuteAsync("""
            DELETE FROM tags WHERE timeline_key = $0 AND EXISTS (SELECT 1 FROM tags s WHERE s.timeline_key = $1
                AND s.start_time < tags.end_time AND tags.start_time < s.end_time);
            INSERT INTO tags(timeline_key, start_time, end_time, name) SELECT $0, start_time, end_time, name FROM tags WHERE timeline_key = $1;
            UPDATE timelines SET updated = $2 WHERE timeline_key = $0;
            """, target.TimelineKey, source.TimelineKey, SqliteStore.Now()).ConfigureAwait(false);
    }
}
