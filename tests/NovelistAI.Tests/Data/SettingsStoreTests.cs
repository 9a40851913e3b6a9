/*
 * AIConfigRepository's default for an old row's ReasoningEffort and its one routing row per task,
 * and the run log through AppLogRepository with its project and date filters.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.AI;
using NovelistAI.Data.Repositories;

namespace NovelistAI.Tests.Data;

/// <summary>
/// Shares its TestDb across the facts in this class, so queries below pick rows out by id or by
/// task.
/// </summary>
public class AIConfigStoreTests(TestDb db) : IClassFixture<TestDb>
{
    private readonly AIConfigRepository _repo = new(db.Cs);

    [Fact]
    public async Task ReasoningEffort_column_defaults_to_low()
    {
        var id = Guid.NewGuid();
        // The raw insert leaves out ReasoningEffort so the column default applies, and it writes
        // the Id as text.
        using (var conn = new SqliteConnection(db.Cs))
            await conn.ExecuteAsync(
                "INSERT INTO AIEngineConfigs (Id, Name, Type, IsActive) VALUES (@Id, @Name, 0, 0)",
                new { Id = id.ToString(), Name = "旧行" });

        // Single by id, because the shared database may already hold other engine rows.
        Assert.Equal(ReasoningEffort.Low, (await _repo.LoadEnginesAsync()).Single(e => e.Id == id).ReasoningEffort);
    }

    [Fact]
    public async Task Task_routing_keeps_a_null_engine_as_disabled_and_replaces_by_task()
    {
        var engineId = Guid.NewGuid();
        // A second save for the Writing task replaces the first, so only engineId remains.
        await _repo.SaveTaskRoutingAsync(new TaskRouting { TaskType = TaskTypes.Writing, EngineId = Guid.NewGuid() });
        await _repo.SaveTaskRoutingAsync(new TaskRouting { TaskType = TaskTypes.Writing, EngineId = engineId });
        // A null engine is stored and read back as null, which keeps the task in place as disabled
        // rather than dropping its row.
        await _repo.SaveTaskRoutingAsync(new TaskRouting { TaskType = TaskTypes.Editing, EngineId = null });

        var routes = (await _repo.LoadTaskRoutingsAsync()).ToDictionary(r => r.TaskType, r => r.EngineId);

        // Two rows in total: one per task, not one per save.
        Assert.Equal(2, routes.Count);
        Assert.Equal(engineId, routes[TaskTypes.Writing]);
        Assert.Null(routes[TaskTypes.Editing]);
    }
}

public class AppLogStoreTests(TestDb db) : IClassFixture<TestDb>
{
    [Fact]
    public async Task Logs_filter_by_project_and_inclusive_dates_and_clear()
    {
        var repo = new AppLogRepository(db.Cs);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        // day2 and day3 are one and two days after day1.
        DateTime day1 = new(2024, 1, 1, 10, 0, 0), day2 = day1.AddDays(1), day3 = day1.AddDays(2);
        var first = new AppLogEntry { ProjectId = a, Scope = "Writer", Level = "Error", Message = "一", CreatedAt = day1 };
        AppLogEntry aLater = new() { ProjectId = a, Message = "二", CreatedAt = day2 },
            global = new() { Message = "全局", CreatedAt = day2 }, other = new() { ProjectId = b, Message = "三", CreatedAt = day3 };
        // The entries are inserted out of date order, so any ordering seen below comes from the
        // repository.
        foreach (var e in new[] { other, aLater, global, first }) await repo.AddLogAsync(e);

        // The earliest entry of project a comes back first with every field intact.
        TestDb.AssertSame(first, (await repo.GetLogsAsync(a))[0]);
        Assert.Equal([first.Id, aLater.Id], (await repo.GetLogsAsync(a)).Select(e => e.Id));
        // With from and to both set to day2, the range is inclusive at both ends. A null project
        // covers all projects, including the global entry, and the ids are sorted before comparing
        // because the two entries share a timestamp.
        Assert.Equal(new[] { aLater.Id, global.Id }.Order(), (await repo.GetLogsAsync(null, day2, day2)).Select(e => e.Id).Order());
        Assert.Equal([aLater.Id], (await repo.GetLogsAsync(a, from: day2)).Select(e => e.Id));
        // This class has its own fixture database, so exactly the four entries added here exist.
        Assert.Equal(4, (await repo.GetLogsAsync()).Count);

        // Clearing project a removes its two entries and leaves the global and project b ones, so
        // 4 becomes 2.
        await repo.ClearLogsAsync(a);
        Assert.Equal(2, (await repo.GetLogsAsync()).Count);
        // With no project, every entry is cleared, including global ones.
        await repo.ClearLogsAsync();
        Assert.Empty(await repo.GetLogsAsync());
    }
}
