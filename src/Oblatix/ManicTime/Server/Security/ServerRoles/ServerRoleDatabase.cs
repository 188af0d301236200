using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ServerRole
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsAdministrator { get; set; }
}

public class ServerRoleDatabase(SqliteStore store)
{
    private const string Columns = "SELECT id, name, is_administrator FROM roles";

    private static ServerRole Read(Microsoft.Data.Sqlite.SqliteDataReader r) =>
        new() { Id = r.GetInt32(0), Name = r.GetString(1), IsAdministrator = r.GetBoolean(2) };

    /// <summary>
    /// Any administrator role; one named "Administrators" is made when there is none.
    /// </summary>
    public async Task<ServerRole> GetRandomAdministratorRoleAsync(CancellationToken cancellationToken)
    {
        var role = (await store.QueryAsync(Columns + " WHERE is_administrator = 1 ORDER BY RANDOM() LIMIT 1", Read).ConfigureAwait(false))
            .SingleOrDefault();
        if (role != null)
        {
            return role;
        }
        var id = await store.InsertAsync("INSERT INTO roles(name, is_administrator) VALUES($0, 1)", "Administrators").ConfigureAwait(false);
        return new ServerRole { Id = (int)id, Name = "Administrators", IsAdministrator = true };
    }

    public async Task<ServerRole> GetServerRoleAsync(JToken? id, CancellationToken cancellationToken) =>
        (await store.QueryAsync(Columns + " WHERE id = $0", Read, id?.Value<int>()).ConfigureAwait(false)).Single();

    public async Task<Dictionary<int, List<ServerRole>>> GetServerRolesByUserIdsAsync(CancellationToken cancellationToken)
    {
        var rows = await store.QueryAsync("SELECT user_roles.user_id, roles.id, roles.name, roles.is_administrator FROM user_roles JOIN roles ON roles.id = user_roles.role_id",
            r => (UserId: r.GetInt32(0), Role: new ServerRole { Id = r.GetInt32(1), Name = r.GetString(2), IsAdministrator = r.GetBoolean(3) }))
            .ConfigureAwait(false);
        return rows.GroupBy(r => r.UserId).ToDictionary(g => g.Key, g => g.Select(r => r.Role).ToList());
    }
}
