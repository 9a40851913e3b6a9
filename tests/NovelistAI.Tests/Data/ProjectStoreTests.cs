/*
 * Projects and chapters through ProjectRepository and ChapterRepository, with the start-up
 * ReferenceMemoryReady update and chapter reordering.
 */
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Data;
using NovelistAI.Data.Repositories;

namespace NovelistAI.Tests.Data;

public class ProjectStoreTests(TestDb db) : IClassFixture<TestDb>
{
    private readonly ProjectRepository _projects = new(db.Cs);
    private readonly ChapterRepository _chapters = new(db.Cs);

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
    public async Task Project_round_trips_through_create_update_list_and_delete()
    {
        var p = await _projects.CreateProjectAsync(FullProject());
        TestDb.AssertSame(p, await _projects.GetProjectAsync(p.Id));

        p.Title = "长夜·改"; p.Status = ProjectStatus.Completed; p.WorldViewId = null;
        await _projects.UpdateProjectAsync(p);
        TestDb.AssertSame(p, await _projects.GetProjectAsync(p.Id));
        Assert.Equal(p.Id, (await _projects.GetAllProjectsAsync())[0].Id);

        await _chapters.CreateChapterAsync(new Chapter { ProjectId = p.Id });
        await _projects.DeleteProjectAsync(p.Id);
        Assert.Null(await _projects.GetProjectAsync(p.Id));
        Assert.Empty(await _chapters.GetProjectChaptersAsync(p.Id));
    }

    [Fact]
    public async Task Initialize_marks_projects_with_context_as_reference_ready()
    {
        var withContext = FullProject();
        withContext.ReferenceMemoryReady = false;
        var bare = new NovelProject { Title = "空" };
        await _projects.CreateProjectAsync(withContext);
        await _projects.CreateProjectAsync(bare);

        new DatabaseInitializer(db.Cs).Initialize();

        Assert.True((await _projects.GetProjectAsync(withContext.Id))!.ReferenceMemoryReady);
        TestDb.AssertSame(bare, await _projects.GetProjectAsync(bare.Id));
    }

    [Fact]
    public async Task Chapter_round_trips_and_update_counts_words_but_keeps_order()
    {
        var projectId = (await _projects.CreateProjectAsync(new NovelProject())).Id;
        var ch = new Chapter
        {
            ProjectId = projectId, Order = 2, Title = "重逢", Content = "正文", Synopsis = "梗概",
            WordCount = 2, Status = ChapterStatus.Completed, Notes = "备注", PlotNodeId = Guid.NewGuid(),
        };
        await _chapters.CreateChapterAsync(ch);
        await _chapters.CreateChapterAsync(new Chapter { ProjectId = projectId, Order = 1 });
        TestDb.AssertSame(ch, await _chapters.GetChapterAsync(ch.Id));
        Assert.Equal([1, 2], (await _chapters.GetProjectChaptersAsync(projectId)).Select(c => c.Order));

        ch.Content = "Hello world"; ch.Synopsis = null; ch.PlotNodeId = null; ch.Order = 9;
        await _chapters.UpdateChapterAsync(ch);
        var read = await _chapters.GetChapterAsync(ch.Id);
        Assert.Equal(11, read!.WordCount);
        Assert.Equal(2, read.Order);
        ch.Order = 2;
        TestDb.AssertSame(ch, read);

        await _chapters.DeleteChapterAsync(ch.Id);
        Assert.Null(await _chapters.GetChapterAsync(ch.Id));
    }

    [Fact]
    public async Task ReorderChapters_sets_each_order_to_its_list_index()
    {
        var projectId = (await _projects.CreateProjectAsync(new NovelProject())).Id;
        var (a, b, c) = (new Chapter { ProjectId = projectId, Order = 0 },
            new Chapter { ProjectId = projectId, Order = 1 }, new Chapter { ProjectId = projectId, Order = 2 });
        foreach (var ch in new[] { a, b, c }) await _chapters.CreateChapterAsync(ch);

        await _chapters.ReorderChaptersAsync(projectId, [c.Id, a.Id, b.Id]);

        Assert.Equal([c.Id, a.Id, b.Id], (await _chapters.GetProjectChaptersAsync(projectId)).Select(x => x.Id));
    }
}
