/*
 * World views against the rows of a stored project (characters and plot are tried through their
 * pages).
 */
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.World;
using NovelistAI.Data.Repositories;

namespace NovelistAI.Tests.Data;

public class StoryStoreTests(TestDb db) : IClassFixture<TestDb>
{
    /// <summary>
    /// Stores an otherwise empty project so the world view points at a real project row.
    /// </summary>
    private async Task<Guid> NewProjectAsync() =>
        (await new ProjectRepository(db.Cs).CreateProjectAsync(new NovelProject())).Id;

    [Fact]
    public async Task World_view_round_trips_by_id_and_by_project()
    {
        var repo = new WorldViewRepository(db.Cs);
        var w = new WorldView
        {
            ProjectId = await NewProjectAsync(), Name = "九州", Description = "d", Geography = "g", History = "h",
            PowerSystem = "p", Culture = "c", Religion = "r", Economy = "e", Politics = "po", Technology = "t", Calendar = "ca",
        };
        await repo.CreateWorldViewAsync(w);
        TestDb.AssertSame(w, await repo.GetWorldViewAsync(w.Id));

        // Renaming and setting Calendar to an empty string checks that the update writes both
        // fields.
        w.Name = "新九州"; w.Calendar = "";
        await repo.UpdateWorldViewAsync(w);
        // Read back through the project id this time, the updated values must match field by
        // field.
        TestDb.AssertSame(w, await repo.GetProjectWorldViewAsync(w.ProjectId));

        await repo.DeleteWorldViewAsync(w.Id);
        // After the delete, the lookup by id returns null rather than throwing.
        Assert.Null(await repo.GetWorldViewAsync(w.Id));
    }
}
