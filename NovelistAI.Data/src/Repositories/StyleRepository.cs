/*
 * Keeps writing-style profiles as JSON in SQLite: the whole StyleSettings object is serialized
 * into SettingsJson, and Id, ProjectId, Name and IsPreset are copied to columns only for
 * filtering. Every read selects just the JSON and deserializes it, so callers get the last
 * serialized state, not the column values. Presets are made from existing profiles by copying them
 * through a JSON round trip.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;

namespace NovelistAI.Data.Repositories;

public class StyleRepository : IStyleService
{
    private readonly string _connStr;

    public StyleRepository(string connectionString)
    {
        _connStr = connectionString;
    }

    public async Task<StyleSettings> CreateStyleAsync(StyleSettings style)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        var json = JsonSerializer.Serialize(style);
        await conn.ExecuteAsync(@"
            INSERT INTO StyleSettings (Id, ProjectId, Name, IsPreset, SettingsJson, CreatedAt)
            VALUES (@Id, @ProjectId, @Name, @IsPreset, @Json, @CreatedAt)",
            new { style.Id, style.ProjectId, style.Name, style.IsPreset, Json = json, style.CreatedAt });
        return style;
    }

    public async Task<StyleSettings?> GetStyleAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        var json = await conn.QueryFirstOrDefaultAsync<string>(
            "SELECT SettingsJson FROM StyleSettings WHERE Id = @Id", new { Id = id });
        // Null when no row matches. The columns are not read, so the result depends only on the
        // stored JSON.
        return json == null ? null : JsonSerializer.Deserialize<StyleSettings>(json);
    }

    public async Task<StyleSettings?> GetProjectStyleAsync(Guid projectId)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Only non-preset rows count. If a project has several, the first row SQLite yields is
        // returned.
        var json = await conn.QueryFirstOrDefaultAsync<string>(
            "SELECT SettingsJson FROM StyleSettings WHERE ProjectId = @Id AND IsPreset = 0",
            new { Id = projectId });
        return json == null ? null : JsonSerializer.Deserialize<StyleSettings>(json);
    }

    public async Task<List<StyleSettings>> GetProjectStylesAsync(Guid projectId)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        var jsons = await conn.QueryAsync<string>(
            "SELECT SettingsJson FROM StyleSettings WHERE ProjectId = @Id", new { Id = projectId });
        // Includes any preset rows that carry this ProjectId. Any JSON that deserializes to null
        // is dropped.
        return jsons.Select(j => JsonSerializer.Deserialize<StyleSettings>(j)!).Where(s => s != null).ToList();
    }

    public async Task UpdateStyleAsync(StyleSettings style)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Both Name and the JSON are rewritten, which keeps the Name column in step with the
        // document. The ProjectId and IsPreset columns keep their stored values.
        var json = JsonSerializer.Serialize(style);
        await conn.ExecuteAsync(
            "UPDATE StyleSettings SET Name=@Name, SettingsJson=@Json WHERE Id=@Id",
            new { style.Name, Json = json, style.Id });
    }

    public async Task DeleteStyleAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        await conn.ExecuteAsync("DELETE FROM StyleSettings WHERE Id=@Id", new { Id = id });
    }

    public async Task<List<StyleSettings>> GetPresetsAsync()
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        var jsons = await conn.QueryAsync<string>(
            "SELECT SettingsJson FROM StyleSettings WHERE IsPreset = 1");
        return jsons.Select(j => JsonSerializer.Deserialize<StyleSettings>(j)!).Where(s => s != null).ToList();
    }

    public async Task<StyleSettings> SaveAsPresetAsync(StyleSettings style, string name)
    {
        // Serializing and then deserializing gives a separate copy, so the edits below never touch
        // the caller's object.
        var preset = JsonSerializer.Deserialize<StyleSettings>(
            JsonSerializer.Serialize(style)) ?? throw new InvalidOperationException("无法复制文风设定。");
        preset.Id = Guid.NewGuid();
        preset.Name = name;
        preset.IsPreset = true;
        // A null ProjectId keeps the preset out of every per-project query and out of the project
        // delete in ProjectRepository, because an equality test against null never matches.
        preset.ProjectId = null;
        preset.CreatedAt = DateTime.Now;
        return await CreateStyleAsync(preset);
    }

    public string BuildSystemPrompt(StyleSettings style)
    {
        // Hands the work to StylePromptBuilder without touching the database.
        return StylePromptBuilder.Build(style);
    }
}
