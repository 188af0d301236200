/*
 * Exposes the update times of stored users, teams and timelines as metadata, read with one SQLite
 * query.
 */
namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentQuery
{
    public static DocumentQuery All { get; } = new();
}

public class DocumentMetadata(DateTime updatedUtcTime)
{
    public DateTime UpdatedUtcTime { get; } = updatedUtcTime;
}

/// <summary>
/// Reads the change times of the stored records: users, teams and timelines.
/// </summary>
public class DocumentDatabase(SqliteStore store)
{
    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string database, DocumentQuery query)
    {
        // Every row is read into a list before the first item is yielded; RoundtripKind keeps the
        // UTC kind of the round-trip strings that SqliteStore.Now writes.
        var updates = await store.QueryAsync(
            "SELECT updated FROM users UNION ALL SELECT updated FROM teams UNION ALL SELECT updated FROM timelines",
            r => DateTime.Parse(r.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind)).ConfigureAwait(false);
        foreach (var updated in updates)
        {
            yield return new DocumentMetadata(updated);
        }
    }
}
