/*
 * Stores plot outline nodes and foreshadowing threads in SQLite through Dapper. Every method opens
 * a fresh connection from the string given at construction, runs one statement, and disposes the
 * connection when it returns, so calls share nothing but that string. Nodes form a tree through
 * ParentId and are read back sorted by their Order column. Foreshadowings are read back sorted by
 * the chapter they were set in.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using NovelistAI.Core.Models.Plot;
using NovelistAI.Core.Services;

namespace NovelistAI.Data.Repositories;

public class PlotRepository : IPlotService
{
    private readonly string _connStr;

    public PlotRepository(string connectionString)
    {
        _connStr = connectionString;
    }

    /// <summary>
    /// Inserts every column from the node as given, so the caller must already have filled in Id
    /// and CreatedAt, and the same instance is returned. Order is bracketed in the SQL because
    /// ORDER is a reserved word.
    /// </summary>
    public async Task<PlotNode> CreatePlotNodeAsync(PlotNode node)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        await conn.ExecuteAsync(@"
            INSERT INTO PlotNodes (Id, ProjectId, ParentId, Type, Title, Summary, [Order],
                StartChapter, EndChapter, TargetWordCount, InvolvedCharacters, SceneSetting,
                ConflictType, EmotionalTone, IsForeshadowing, ForeshadowingResolvedById,
                IsResolved, CreatedAt)
            VALUES (@Id, @ProjectId, @ParentId, @Type, @Title, @Summary, @Order,
                @StartChapter, @EndChapter, @TargetWordCount, @InvolvedCharacters, @SceneSetting,
                @ConflictType, @EmotionalTone, @IsForeshadowing, @ForeshadowingResolvedById,
                @IsResolved, @CreatedAt)", node);
        return node;
    }

    public async Task<PlotNode?> GetPlotNodeAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Yields null when no row has this Id.
        return await conn.QueryFirstOrDefaultAsync<PlotNode>("SELECT * FROM PlotNodes WHERE Id = @Id", new { Id = id });
    }

    public async Task<List<PlotNode>> GetProjectPlotNodesAsync(Guid projectId)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Returns the project's whole tree as one flat list sorted by Order. An unknown project
        // gives an empty list.
        return (await conn.QueryAsync<PlotNode>(
            "SELECT * FROM PlotNodes WHERE ProjectId = @Id ORDER BY [Order]", new { Id = projectId })).ToList();
    }

    public async Task<List<PlotNode>> GetChildNodesAsync(Guid parentId)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Only direct children come back; grandchildren need another call with each child's Id.
        return (await conn.QueryAsync<PlotNode>(
            "SELECT * FROM PlotNodes WHERE ParentId = @Id ORDER BY [Order]", new { Id = parentId })).ToList();
    }

    public async Task UpdatePlotNodeAsync(PlotNode node)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Only the listed columns change. ProjectId, ParentId, Type, Order,
        // ForeshadowingResolvedById and CreatedAt keep their stored values, so this method never
        // moves or re-orders a node. An unknown Id updates nothing and raises no error.
        await conn.ExecuteAsync(@"
            UPDATE PlotNodes SET Title=@Title, Summary=@Summary, StartChapter=@StartChapter,
                EndChapter=@EndChapter, TargetWordCount=@TargetWordCount,
                InvolvedCharacters=@InvolvedCharacters, SceneSetting=@SceneSetting,
                ConflictType=@ConflictType, EmotionalTone=@EmotionalTone,
                IsForeshadowing=@IsForeshadowing, IsResolved=@IsResolved WHERE Id=@Id", node);
    }

    public async Task DeletePlotNodeAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        await conn.ExecuteAsync("DELETE FROM PlotNodes WHERE Id=@Id", new { Id = id });
    }

    // --- Foreshadowing ---

    public async Task<Foreshadowing> CreateForeshadowingAsync(Foreshadowing foreshadowing)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // As with nodes, the caller supplies Id and CreatedAt, and the object is returned as
        // passed.
        await conn.ExecuteAsync(@"
            INSERT INTO Foreshadowings (Id, ProjectId, Content, SetInChapter,
                ExpectedResolutionChapter, ResolvedInChapter, IsResolved, IsAbandoned, CreatedAt)
            VALUES (@Id, @ProjectId, @Content, @SetInChapter,
                @ExpectedResolutionChapter, @ResolvedInChapter, @IsResolved, @IsAbandoned, @CreatedAt)", foreshadowing);
        return foreshadowing;
    }

    public async Task<List<Foreshadowing>> GetProjectForeshadowingsAsync(Guid projectId)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Sorted by SetInChapter, so threads appear in the order they were planted.
        return (await conn.QueryAsync<Foreshadowing>(
            "SELECT * FROM Foreshadowings WHERE ProjectId = @Id ORDER BY SetInChapter", new { Id = projectId })).ToList();
    }

    public async Task UpdateForeshadowingAsync(Foreshadowing foreshadowing)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // ProjectId and CreatedAt keep their stored values, while the chapter fields and the
        // resolved and abandoned flags are overwritten from the object.
        await conn.ExecuteAsync(@"
            UPDATE Foreshadowings SET Content=@Content, SetInChapter=@SetInChapter,
                ExpectedResolutionChapter=@ExpectedResolutionChapter,
                ResolvedInChapter=@ResolvedInChapter, IsResolved=@IsResolved,
                IsAbandoned=@IsAbandoned WHERE Id=@Id", foreshadowing);
    }
}
