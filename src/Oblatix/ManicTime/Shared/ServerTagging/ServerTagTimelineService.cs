using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.ServerTagging;

/// <summary>
/// A user's server tag timeline is its timeline of the schema "ServerTags".
/// </summary>
public class ServerTagTimelineService(SqliteStore store)
{
    public const string SchemaName = "ServerTags";

    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await store.QueryAsync("SELECT timeline_key, user_id, schema_name FROM timelines WHERE user_id = $0 AND schema_name = $1",
            TimelineService.Read, ownerId, SchemaName).ConfigureAwait(false)).FirstOrDefault();
}
