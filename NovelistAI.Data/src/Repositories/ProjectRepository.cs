/*
 * Persists novel projects in SQLite with Dapper, opening a separate connection for each call from
 * the stored connection string. Creation and update write the full set of project columns from the
 * object's properties, and reads map rows straight back to NovelProject. The project list puts the
 * most recent update first. Deletion clears the project's rows from every related table before it
 * removes the project row itself.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.Data.Repositories;

public class ProjectRepository : IProjectService
{
    private readonly string _connStr;

    public ProjectRepository(string connectionString)
    {
        _connStr = connectionString;
    }

    public async Task<NovelProject> CreateProjectAsync(NovelProject project)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Every column, including UpdatedAt and CompletedAt, is taken as set on the object.
        // Nothing is stamped here, and the same instance is returned.
        await conn.ExecuteAsync(@"
            INSERT INTO Projects (Id, Title, Author, Description, Genre, Length, Mode, Status,
                TargetWordCount, TargetChapterCount, WordsPerChapter, CurrentWordCount,
                CurrentChapterCount, CreatedAt, UpdatedAt, CompletedAt, WorldViewId, StylePresetId,
                WritingPrompt, ContinuationContext, ReferenceSourcePath, ReferenceMemoryReady,
                HumanizationLevel)
            VALUES (@Id, @Title, @Author, @Description, @Genre, @Length, @Mode, @Status,
                @TargetWordCount, @TargetChapterCount, @WordsPerChapter, @CurrentWordCount,
                @CurrentChapterCount, @CreatedAt, @UpdatedAt, @CompletedAt, @WorldViewId, @StylePresetId,
                @WritingPrompt, @ContinuationContext, @ReferenceSourcePath, @ReferenceMemoryReady,
                @HumanizationLevel)", project);
        return project;
    }

    public async Task<NovelProject?> GetProjectAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Null when no project has this Id.
        return await conn.QueryFirstOrDefaultAsync<NovelProject>(
            "SELECT * FROM Projects WHERE Id = @Id", new { Id = id });
    }

    public async Task<List<NovelProject>> GetAllProjectsAsync()
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Sorted by UpdatedAt descending, and UpdateProjectAsync refreshes that value on every
        // save, so the most recently saved project comes first.
        return (await conn.QueryAsync<NovelProject>(
            "SELECT * FROM Projects ORDER BY UpdatedAt DESC")).ToList();
    }

    public async Task UpdateProjectAsync(NovelProject project)
    {
        // Stamped before the write so the row and the caller's object carry the same time, which
        // means this changes the passed object. Id and CreatedAt are the only columns the UPDATE
        // leaves alone.
        project.UpdatedAt = DateTime.Now;
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        await conn.ExecuteAsync(@"
            UPDATE Projects SET Title=@Title, Author=@Author, Description=@Description,
                Genre=@Genre, Length=@Length, Mode=@Mode, Status=@Status,
                TargetWordCount=@TargetWordCount, TargetChapterCount=@TargetChapterCount,
                WordsPerChapter=@WordsPerChapter, CurrentWordCount=@CurrentWordCount,
                CurrentChapterCount=@CurrentChapterCount, UpdatedAt=@UpdatedAt,
                CompletedAt=@CompletedAt, WorldViewId=@WorldViewId, StylePresetId=@StylePresetId,
                WritingPrompt=@WritingPrompt, ContinuationContext=@ContinuationContext,
                ReferenceSourcePath=@ReferenceSourcePath, ReferenceMemoryReady=@ReferenceMemoryReady,
                HumanizationLevel=@HumanizationLevel
            WHERE Id=@Id", project);
    }

    public async Task DeleteProjectAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Rows are removed from the child tables first and from Projects last, all on one open
        // connection. Each table is matched on ProjectId, so presets saved with a null ProjectId
        // survive. An unknown Id deletes nothing.
        await conn.ExecuteAsync("DELETE FROM Chapters WHERE ProjectId=@Id", new { Id = id });
        await conn.ExecuteAsync("DELETE FROM Characters WHERE ProjectId=@Id", new { Id = id });
        await conn.ExecuteAsync("DELETE FROM CharacterRelations WHERE ProjectId=@Id", new { Id = id });
        await conn.ExecuteAsync("DELETE FROM PlotNodes WHERE ProjectId=@Id", new { Id = id });
        await conn.ExecuteAsync("DELETE FROM Foreshadowings WHERE ProjectId=@Id", new { Id = id });
        await conn.ExecuteAsync("DELETE FROM WorldViews WHERE ProjectId=@Id", new { Id = id });
        await conn.ExecuteAsync("DELETE FROM StyleSettings WHERE ProjectId=@Id", new { Id = id });
        await conn.ExecuteAsync("DELETE FROM Projects WHERE Id=@Id", new { Id = id });
    }
}
