/*
 * The start-up ReferenceMemoryReady update of stored projects (the project and chapter round trips
 * are tried through the projects, chapters and writing pages).
 */
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Data;
using NovelistAI.Data.Repositories;

namespace NovelistAI.Tests.Data;

/// <summary>
/// With IClassFixture, one TestDb is shared by every fact in this class.
/// </summary>
public class ProjectStoreTests(TestDb db) : IClassFixture<TestDb>
{
    private readonly ProjectRepository _projects = new(db.Cs);

    private static NovelProject FullProject() => new()
    {
        Title = "长夜", Author = "某人", Description = "简介", Genre = NovelGenre.Wuxia,
        Length = NovelLength.Long, Mode = CreationMode.Continuation, Status = ProjectStatus.Writing,
        TargetWordCount = 900000, TargetChapterCount = 300, WordsPerChapter = 3000,
        CurrentWordCount = 12, CurrentChapterCount = 1, CreatedAt = new DateTime(2024, 5, 6, 7, 8, 9, 123),
        CompletedAt = DateTime.Now, WorldViewId = Guid.NewGuid(), StylePresetId = Guid.NewGuid(),
        WritingPrompt = "提示", ContinuationContext = "前文", ReferenceSourcePath = "/tmp/ref.txt",
        ReferenceMemoryReady = true, HumanizationLevel = HumanizationLevel.Moderate,
    };

    [Fact]
    public async Task Initialize_marks_projects_with_context_as_reference_ready()
    {
        var withContext = FullProject();
        // The project has ContinuationContext set but its flag cleared, so only the start-up
        // update can turn the flag back on.
        withContext.ReferenceMemoryReady = false;
        var bare = new NovelProject { Title = "空" };
        await _projects.CreateProjectAsync(withContext);
        await _projects.CreateProjectAsync(bare);

        // Initialize is run on the database that already holds both rows, so it updates stored
        // projects in place.
        new DatabaseInitializer(db.Cs).Initialize();

        Assert.True((await _projects.GetProjectAsync(withContext.Id))!.ReferenceMemoryReady);
        // The project without context must come back unchanged in every field, not just in its
        // flag.
        TestDb.AssertSame(bare, await _projects.GetProjectAsync(bare.Id));
    }
}
