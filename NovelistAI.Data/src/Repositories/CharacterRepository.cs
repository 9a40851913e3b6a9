/*
 * Stores activity log entries in AppLogs, and characters with the relations between them in
 * Characters and CharacterRelations. Each method opens a fresh SQLite connection from the string
 * given to its constructor and disposes it when the method returns, so neither class keeps state
 * beyond that string. Dapper binds each @Name parameter to the same-named property of the object
 * passed in and maps selected columns back onto the model types by name. Relations point at
 * characters by id, and deleting a character uses those ids to remove every relation it takes part
 * in.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.Characters;
using NovelistAI.Core.Services;

namespace NovelistAI.Data.Repositories;

public class AppLogRepository : IAppLogService
{
    private readonly string _connStr;

    public AppLogRepository(string connectionString)
    {
        _connStr = connectionString;
    }

    /// <summary>
    /// Every column value, Id and CreatedAt included, comes from the entry as given, so the caller
    /// fills them in before the call.
    /// </summary>
    public async Task AddLogAsync(AppLogEntry entry)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        await conn.ExecuteAsync(@"
            INSERT INTO AppLogs (Id, ProjectId, Scope, Level, Message, CreatedAt)
            VALUES (@Id, @ProjectId, @Scope, @Level, @Message, @CreatedAt)", entry);
    }

    public async Task<List<AppLogEntry>> GetLogsAsync(
        Guid? projectId = null,
        DateTime? from = null,
        DateTime? to = null)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Each filter is skipped when its argument is null, so a call with no arguments returns
        // every entry, while a non-null project id matches only rows with that ProjectId. Both
        // date bounds are inclusive: from and to set to the same instant keep the entries stamped
        // exactly then. Results come oldest first.
        var rows = await conn.QueryAsync<AppLogEntry>(@"
            SELECT * FROM AppLogs
            WHERE (@ProjectId IS NULL OR ProjectId = @ProjectId)
              AND (@From IS NULL OR CreatedAt >= @From)
              AND (@To IS NULL OR CreatedAt <= @To)
            ORDER BY CreatedAt",
            new { ProjectId = projectId, From = from, To = to });
        return rows.ToList();
    }

    public async Task ClearLogsAsync(Guid? projectId = null)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // A null projectId clears the logs of all projects, including entries that have no
        // project; otherwise only rows with that ProjectId are removed.
        if (projectId is null)
        {
            await conn.ExecuteAsync("DELETE FROM AppLogs");
            return;
        }

        await conn.ExecuteAsync(
            "DELETE FROM AppLogs WHERE ProjectId = @ProjectId",
            new { ProjectId = projectId });
    }
}

public class CharacterRepository : ICharacterService
{
    private readonly string _connStr;
    public CharacterRepository(string connectionString)
    {
        _connStr = connectionString;
    }

    public async Task<Character> CreateCharacterAsync(Character character)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        await conn.ExecuteAsync(@"
            INSERT INTO Characters (Id, ProjectId, Name, Role, Gender, Age, Identity,
                Appearance, Personality, MbtiType, PersonalityTags, Background,
                Motivation, Goal, Abilities, Arc, DialogueStyle, Catchphrase, Color, CreatedAt)
            VALUES (@Id, @ProjectId, @Name, @Role, @Gender, @Age, @Identity,
                @Appearance, @Personality, @MbtiType, @PersonalityTags, @Background,
                @Motivation, @Goal, @Abilities, @Arc, @DialogueStyle, @Catchphrase, @Color, @CreatedAt)", character);
        return character;
    }

    public async Task<Character?> GetCharacterAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<Character>(
            "SELECT * FROM Characters WHERE Id = @Id", new { Id = id });
    }

    public async Task<List<Character>> GetProjectCharactersAsync(Guid projectId)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Sorted by the stored Role value rather than by name, so characters sharing a role come
        // back in no set order.
        var rows = await conn.QueryAsync<Character>(
            "SELECT * FROM Characters WHERE ProjectId = @Id ORDER BY Role", new { Id = projectId });
        return rows.ToList();
    }

    public async Task UpdateCharacterAsync(Character character)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // ProjectId and CreatedAt are left out of the SET list, so this method cannot move a
        // character to another project.
        await conn.ExecuteAsync(@"
            UPDATE Characters SET Name=@Name, Role=@Role, Gender=@Gender, Age=@Age,
                Identity=@Identity, Appearance=@Appearance, Personality=@Personality,
                MbtiType=@MbtiType, PersonalityTags=@PersonalityTags, Background=@Background,
                Motivation=@Motivation, Goal=@Goal, Abilities=@Abilities, Arc=@Arc,
                DialogueStyle=@DialogueStyle, Catchphrase=@Catchphrase, Color=@Color
            WHERE Id=@Id", character);
    }

    public async Task DeleteCharacterAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // The character row goes first, then every relation naming it as either source or target,
        // as two separate statements on the same connection.
        await conn.ExecuteAsync("DELETE FROM Characters WHERE Id=@Id", new { Id = id });
        // Also delete relations
        await conn.ExecuteAsync(
            "DELETE FROM CharacterRelations WHERE SourceCharacterId=@Id OR TargetCharacterId=@Id",
            new { Id = id });
    }

    public async Task<CharacterRelation> CreateRelationAsync(CharacterRelation relation)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // A relation is stored as one row from source to target whatever IsBidirectional holds; no
        // mirror row is written for the reverse direction.
        await conn.ExecuteAsync(@"
            INSERT INTO CharacterRelations (Id, ProjectId, SourceCharacterId, TargetCharacterId,
                Type, Strength, Description, IsBidirectional, IsFlashback, RevealedInChapter, CreatedAt)
            VALUES (@Id, @ProjectId, @SourceCharacterId, @TargetCharacterId,
                @Type, @Strength, @Description, @IsBidirectional, @IsFlashback, @RevealedInChapter, @CreatedAt)", relation);
        return relation;
    }

    public async Task<List<CharacterRelation>> GetProjectRelationsAsync(Guid projectId)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Relations are picked by their own ProjectId column alone, without checking that both
        // linked characters still exist.
        var rows = await conn.QueryAsync<CharacterRelation>(
            "SELECT * FROM CharacterRelations WHERE ProjectId = @Id", new { Id = projectId });
        return rows.ToList();
    }

    public async Task DeleteRelationAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Only the one relation row is removed; the characters it linked are untouched.
        await conn.ExecuteAsync("DELETE FROM CharacterRelations WHERE Id=@Id", new { Id = id });
    }
}
