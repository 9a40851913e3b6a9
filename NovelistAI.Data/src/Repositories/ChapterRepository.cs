/*
 * Persists chapters in a Chapters table through Dapper, which binds each @Name in the SQL to the
 * property of the same name on the object passed in and maps result columns back onto Chapter by
 * name. Every method opens its own short-lived SQLite connection from the stored connection
 * string, so calls share no state beyond that string. Order is written on creation and afterwards
 * changed only by reordering, since the update statement leaves it alone.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.Data.Repositories;

public class ChapterRepository : IChapterService
{
    private readonly string _connStr;

    public ChapterRepository(string connectionString)
    {
        _connStr = connectionString;
    }

    public async Task<Chapter> CreateChapterAsync(Chapter chapter)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        await conn.ExecuteAsync(@"
            INSERT INTO Chapters (Id, ProjectId, [Order], Title, Synopsis, Content, Status,
                WordCount, Notes, CreatedAt, UpdatedAt, PlotNodeId)
            VALUES (@Id, @ProjectId, @Order, @Title, @Synopsis, @Content, @Status,
                @WordCount, @Notes, @CreatedAt, @UpdatedAt, @PlotNodeId)", chapter);
        return chapter;
    }

    public async Task<Chapter?> GetChapterAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<Chapter>(
            "SELECT * FROM Chapters WHERE Id = @Id", new { Id = id });
    }

    public async Task<List<Chapter>> GetProjectChaptersAsync(Guid projectId)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        var rows = await conn.QueryAsync<Chapter>(
            "SELECT * FROM Chapters WHERE ProjectId = @Id ORDER BY [Order]", new { Id = projectId });
        return rows.ToList();
    }

    public async Task UpdateChapterAsync(Chapter chapter)
    {
        chapter.UpdatedAt = DateTime.Now;
        // WordCount is taken from Content's length in characters, so "Hello world" gives 11 and a
        // null Content gives 0; both it and the local-time UpdatedAt are set on the object before
        // it is bound.
        chapter.WordCount = chapter.Content?.Length ?? 0;
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // ProjectId, Order and CreatedAt are not in the SET list, so they keep their stored
        // values.
        await conn.ExecuteAsync(@"
            UPDATE Chapters SET Title=@Title, Synopsis=@Synopsis, Content=@Content,
                Status=@Status, WordCount=@WordCount, Notes=@Notes, UpdatedAt=@UpdatedAt,
                PlotNodeId=@PlotNodeId WHERE Id=@Id", chapter);
    }

    public async Task DeleteChapterAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        await conn.ExecuteAsync("DELETE FROM Chapters WHERE Id=@Id", new { Id = id });
    }

    public async Task ReorderChaptersAsync(Guid projectId, List<Guid> orderedIds)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Each chapter's Order becomes its index in the list: for ids [C, A, B], C gets 0, A gets
        // 1 and B gets 2. Chapters not in the list keep their old Order, and ids that match no row
        // change nothing.
        for (int i = 0; i < orderedIds.Count; i++)
        {
            await conn.ExecuteAsync(
                "UPDATE Chapters SET [Order]=@Order WHERE Id=@Id",
                new { Order = i, Id = orderedIds[i] });
        }
    }
}
