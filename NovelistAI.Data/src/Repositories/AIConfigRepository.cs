/*
 * Keeps AI engine settings and task routings in SQLite through Dapper, opening a fresh connection
 * from the stored connection string on every call, so no connection is shared between methods.
 * Saving an engine first counts rows with its Id, then either inserts or updates. Enums are stored
 * as integers, the active flag as 0 or 1, and the creation time as a round-trip string. Loading
 * maps each untyped row back and substitutes defaults for null columns. Routings pair a task type
 * with an optional engine Id stored as text.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Services;

namespace NovelistAI.Data.Repositories;

public class AIConfigRepository : IAIConfigService
{
    /// <summary>
    /// Only the connection string is kept; each method opens and disposes its own connection.
    /// </summary>
    private readonly string _connStr;

    public AIConfigRepository(string connectionString)
    {
        _connStr = connectionString;
    }

    // ── IAIConfigService ────────────────────────────────────

    public async Task<AIEngineConfig> SaveEngineAsync(AIEngineConfig config)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();

        // Check if engine exists
        var count = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM AIEngineConfigs WHERE Id = @Id",
            new { Id = config.Id });

        // A zero count means a new engine, so it is inserted with its CreatedAt. The update branch
        // never writes CreatedAt, so an engine keeps its first creation time across later saves.
        if (count == 0)
        {
            // The "O" format writes a round-trip ISO 8601 string, which LoadEnginesAsync parses
            // back and also sorts by.
            await conn.ExecuteAsync(@"
                INSERT INTO AIEngineConfigs
                    (Id, Name, Type, Provider, ApiUrl, ApiKey, DefaultModel, IsActive,
                     MaxTokens, Temperature, TopP, FrequencyPenalty, PresencePenalty,
                     ReasoningEffort, TotalTokensUsed, CreatedAt)
                VALUES
                    (@Id, @Name, @Type, @Provider, @ApiUrl, @ApiKey, @DefaultModel, @IsActive,
                     @MaxTokens, @Temperature, @TopP, @FrequencyPenalty, @PresencePenalty,
                     @ReasoningEffort, @TotalTokensUsed, @CreatedAt)",
                new
                {
                    config.Id,
                    config.Name,
                    Type = (int)config.Type,
                    config.Provider,
                    config.ApiUrl,
                    config.ApiKey,
                    config.DefaultModel,
                    IsActive = config.IsActive ? 1 : 0,
                    config.MaxTokens,
                    config.Temperature,
                    config.TopP,
                    config.FrequencyPenalty,
                    config.PresencePenalty,
                    ReasoningEffort = (int)config.ReasoningEffort,
                    config.TotalTokensUsed,
                    CreatedAt = config.CreatedAt.ToString("O"),
                });
        }
        else
        {
            await conn.ExecuteAsync(@"
                UPDATE AIEngineConfigs SET
                    Name = @Name, Type = @Type, Provider = @Provider, ApiUrl = @ApiUrl,
                    ApiKey = @ApiKey, DefaultModel = @DefaultModel, IsActive = @IsActive,
                    MaxTokens = @MaxTokens, Temperature = @Temperature, TopP = @TopP,
                    FrequencyPenalty = @FrequencyPenalty, PresencePenalty = @PresencePenalty,
                    ReasoningEffort = @ReasoningEffort, TotalTokensUsed = @TotalTokensUsed
                WHERE Id = @Id",
                new
                {
                    config.Id,
                    config.Name,
                    Type = (int)config.Type,
                    config.Provider,
                    config.ApiUrl,
                    config.ApiKey,
                    config.DefaultModel,
                    IsActive = config.IsActive ? 1 : 0,
                    config.MaxTokens,
                    config.Temperature,
                    config.TopP,
                    config.FrequencyPenalty,
                    config.PresencePenalty,
                    ReasoningEffort = (int)config.ReasoningEffort,
                    config.TotalTokensUsed,
                });
        }

        // The same instance is returned unchanged, since the database assigns no values here.
        return config;
    }

    public async Task<List<AIEngineConfig>> LoadEnginesAsync()
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Rows come back as dynamic objects. SQLite integers arrive as Int64 and reals as double,
        // hence the explicit casts below. Ordering is by the stored CreatedAt text.
        var rows = await conn.QueryAsync("SELECT * FROM AIEngineConfigs ORDER BY CreatedAt");
        var engines = new List<AIEngineConfig>();

        foreach (var row in rows)
        {
            // Each null column falls back to a default. For example, a null Temperature loads as
            // 0.8, a null MaxTokens as 4096 and a null Provider as "openai". Only a stored
            // IsActive of exactly 1 reads as true.
            engines.Add(new AIEngineConfig
            {
                Id = Guid.Parse(row.Id),
                Name = (string?)row.Name ?? "",
                Type = (AIEngineType)(int)row.Type,
                Provider = (string?)row.Provider ?? "openai",
                ApiUrl = (string?)row.ApiUrl ?? "",
                ApiKey = (string?)row.ApiKey ?? "",
                DefaultModel = (string?)row.DefaultModel ?? "",
                IsActive = (long)row.IsActive == 1,
                MaxTokens = (int)(row.MaxTokens ?? 4096),
                Temperature = (double)(row.Temperature ?? 0.8),
                TopP = (double)(row.TopP ?? 1.0),
                FrequencyPenalty = (double)(row.FrequencyPenalty ?? 0.0),
                PresencePenalty = (double)(row.PresencePenalty ?? 0.0),
                ReasoningEffort = (ReasoningEffort)(int)(row.ReasoningEffort ?? 1),
                TotalTokensUsed = (long)(row.TotalTokensUsed ?? 0L),
                // Parse CreatedAt
                CreatedAt = DateTime.TryParse(row.CreatedAt?.ToString(), out DateTime createdAt) ? createdAt : DateTime.Now,
            });
        }

        // An empty table yields an empty list, not null.
        return engines;
    }

    public async Task DeleteEngineAsync(Guid id)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // Deleting an Id with no matching row changes nothing. The statement touches only
        // AIEngineConfigs, not TaskRoutings.
        await conn.ExecuteAsync(
            "DELETE FROM AIEngineConfigs WHERE Id = @Id",
            new { Id = id });
    }

    public async Task<List<TaskRouting>> LoadTaskRoutingsAsync()
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        var rows = await conn.QueryAsync("SELECT TaskType, EngineId FROM TaskRoutings");
        var routings = new List<TaskRouting>();

        foreach (var row in rows)
        {
            // An empty or whitespace EngineId is read as null, meaning no engine is assigned to
            // that task.
            var engineId = (string?)row.EngineId;
            routings.Add(new TaskRouting
            {
                TaskType = (string)row.TaskType ?? TaskTypes.Default,
                EngineId = string.IsNullOrWhiteSpace(engineId) ? null : Guid.Parse(engineId),
            });
        }

        return routings;
    }

    public async Task SaveTaskRoutingAsync(TaskRouting routing)
    {
        using var conn = new SqliteConnection(_connStr);
        await conn.OpenAsync();
        // A null EngineId is written as NULL through the null-conditional call, and
        // LoadTaskRoutingsAsync reads it back as null.
        await conn.ExecuteAsync(
            "INSERT OR REPLACE INTO TaskRoutings (TaskType, EngineId) VALUES (@TaskType, @EngineId)",
            new { TaskType = routing.TaskType, EngineId = routing.EngineId?.ToString() });
    }
}
