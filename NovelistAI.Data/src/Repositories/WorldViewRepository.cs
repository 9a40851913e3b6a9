/*
 * Saves, reads, updates and deletes fictional world settings in SQLite with Dapper, opening a new
 * connection in each method from the string held since construction. A world setting is one row of
 * free-text fields tied to a project, and it is looked up either by its own Id or by that
 * ProjectId.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using NovelistAI.Core.Models.World;
using NovelistAI.Core.Services;

namespace NovelistAI.Data.Repositories;

public class WorldViewRepository : IWorldViewService
{
    private readonly string _connStr;

    public WorldViewRepository(string connectionString)
    {
        _connStr = connectionString;
    }

    public async Task<WorldView> CreateWorldViewAsync(WorldView worldView)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Id, ProjectId and CreatedAt are written exactly as the caller set them, and the same
        // object is returned.
        await conn.ExecuteAsync(@"
            INSERT INTO WorldViews (Id, ProjectId, Name, Description, Geography, History,
                PowerSystem, Culture, Religion, Economy, Politics, Technology, Calendar, CreatedAt)
            VALUES (@Id, @ProjectId, @Name, @Description, @Geography, @History,
                @PowerSystem, @Culture, @Religion, @Economy, @Politics, @Technology, @Calendar, @CreatedAt)", worldView);
        return worldView;
    }

    public async Task<WorldView?> GetWorldViewAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<WorldView>("SELECT * FROM WorldViews WHERE Id = @Id", new { Id = id });
    }

    public async Task<WorldView?> GetProjectWorldViewAsync(Guid projectId)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // There is no ORDER BY, so if a project has several rows, the first one SQLite yields is
        // returned. The result is null when the project has none.
        return await conn.QueryFirstOrDefaultAsync<WorldView>("SELECT * FROM WorldViews WHERE ProjectId = @Id", new { Id = projectId });
    }

    public async Task UpdateWorldViewAsync(WorldView worldView)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // ProjectId and CreatedAt are never changed here, so this method cannot move a world
        // setting to another project.
        await conn.ExecuteAsync(@"
            UPDATE WorldViews SET Name=@Name, Description=@Description, Geography=@Geography,
                History=@History, PowerSystem=@PowerSystem, Culture=@Culture, Religion=@Religion,
                Economy=@Economy, Politics=@Politics, Technology=@Technology, Calendar=@Calendar
            WHERE Id=@Id", worldView);
    }

    public async Task DeleteWorldViewAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        await conn.ExecuteAsync("DELETE FROM WorldViews WHERE Id=@Id", new { Id = id });
    }
}
