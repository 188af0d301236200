/*
 * Callers write, insert or query by passing SQL text with $0, $1 … placeholders plus the values.
 * Each call opens its own unpooled connection, runs a single command and disposes both, so no
 * connection or transaction spans two calls. The constructor creates the file's folder and any
 * missing tables before the first call.
 */
using Microsoft.Data.Sqlite;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// The server's records in one SQLite file in the data folder. Values always go in as parameters.
/// </summary>
public class SqliteStore
{
    /// <summary>
    /// IF NOT EXISTS lets the schema run on every start against an existing file without error;
    /// existing tables stay unchanged, so column changes here do not reach files already created.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS users(id INTEGER PRIMARY KEY AUTOINCREMENT, user_type TEXT NOT NULL, user_key TEXT NOT NULL, data TEXT NOT NULL, updated TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS teams(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, marked_for_deletion INTEGER NOT NULL DEFAULT 0, updated TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS team_members(team_id INTEGER NOT NULL, user_id INTEGER NOT NULL, environment_id TEXT);
        CREATE TABLE IF NOT EXISTS roles(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, is_administrator INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS user_roles(user_id INTEGER NOT NULL, role_id INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS timelines(timeline_key TEXT PRIMARY KEY, user_id INTEGER NOT NULL, schema_name TEXT NOT NULL, updated TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS tags(timeline_key TEXT NOT NULL, start_time TEXT NOT NULL, end_time TEXT NOT NULL, name TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS reports(id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER NOT NULL, created_by TEXT NOT NULL, content TEXT NOT NULL);
        """;

    private readonly string _connectionString;

    public SqliteStore(string filePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // With pooling off, disposing a connection closes the file handle at once.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = filePath, Pooling = false }.ToString();
        // Runs synchronously inside the constructor, so creating the store blocks until the schema
        // exists and schema errors surface as constructor exceptions.
        ExecuteAsync(Schema).GetAwaiter().GetResult();
    }

    /// <summary>
    /// ISO 8601 round-trip text with a trailing Z and fixed width, so these strings sort in time
    /// order when compared as text.
    /// </summary>
    public static string Now() => DateTime.UtcNow.ToString("O");

    public async Task<int> ExecuteAsync(string sql, params object?[] parameters)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var command = CreateCommand(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task<long> InsertAsync(string sql, params object?[] parameters)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        // last_insert_rowid is per connection, so it must run in the same command, on the same
        // connection, as the insert; SQLite returns it as a 64-bit integer.
        await using var command = CreateCommand(connection, sql + "; SELECT last_insert_rowid();", parameters);
        return (long)(await command.ExecuteScalarAsync().ConfigureAwait(false))!;
    }

    public async Task<List<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> read, params object?[] parameters)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var command = CreateCommand(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        var rows = new List<T>();
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // Rows are mapped while the reader is open; the read function must copy values out
            // rather than keep the reader.
            rows.Add(read(reader));
        }
        return rows;
    }

    private async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Parameters are named $0, $1, … in the order given.
    /// </summary>
    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, object?[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < parameters.Length; i++)
        {
            // Example: ExecuteAsync("... WHERE id = $0", 5) binds $0 to 5; null becomes
            // DBNull.Value, stored as NULL.
            command.Parameters.AddWithValue("$" + i, parameters[i] ?? DBNull.Value);
        }
        return command;
    }
}
