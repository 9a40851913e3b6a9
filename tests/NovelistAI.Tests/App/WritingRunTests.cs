/*
 * Jobs 10 and 11 (write the next chapter, automatic writing) through IAutoWritingEngine as the
 * program's container builds it, the same singleton MainViewModel's commands use behind the
 * licence check.
 */
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.Characters;
using NovelistAI.Core.Models.Plot;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class WritingRunTests
{
    /// <summary>A project with a cast and an outline, so a run goes straight to its chapters.</summary>
    private static async Task<Guid> SeedProjectAsync(TestApp app, int target, int wordsPerChapter = 900)
    {
        var id = (await app.Get<IProjectService>().CreateProjectAsync(new NovelProject
        {
            Title = "雾港", Description = "港口悬疑", TargetChapterCount = target, WordsPerChapter = wordsPerChapter,
        })).Id;
        await app.Get<ICharacterService>().CreateCharacterAsync(new Character
            { ProjectId = id, Name = "林舟", Role = CharacterRole.Protagonist, Identity = "船工", Motivation = "找回父亲" });
        await app.Get<IPlotService>().CreatePlotNodeAsync(new PlotNode
            { ProjectId = id, Type = PlotNodeType.Act, Title = "暗潮", Summary = "林舟追查灯塔熄灭的原因。", StartChapter = 1, EndChapter = target });
        return id;
    }

    /// <summary>Starts a run and waits for WritingStopped; the run's events are recorded.</summary>
    private static async Task<List<string>> RunAsync(IAutoWritingEngine engine, Guid id, Action<IAutoWritingEngine>? onProgress = null)
    {
        var events = new List<string>();
        var stopped = new TaskCompletionSource();
        Action<int, string, int> generated = (n, title, words) => events.Add($"chapter {n} {title} {words}");
        Action<string, int, int> progress = (msg, _, _) => { lock (events) events.Add(msg); onProgress?.Invoke(engine); };
        Action done = () => stopped.TrySetResult();
        engine.ChapterGenerated += generated;
        engine.ProgressChanged += progress;
        engine.WritingStopped += done;
        try
        {
            Assert.True(await engine.StartAutoWritingAsync(id));
            await stopped.Task.WaitAsync(TimeSpan.FromMinutes(2));
        }
        finally
        {
            engine.ChapterGenerated -= generated;
            engine.ProgressChanged -= progress;
            engine.WritingStopped -= done;
        }
        Assert.False(engine.IsRunning);
        return events;
    }

    [Fact]
    public async Task A_run_first_closes_order_gaps_and_completes_a_project_at_its_target()
    {
        using var app = new TestApp();
        var id = await SeedProjectAsync(app, target: 2);
        var chapters = app.Get<IChapterService>();
        var second = await chapters.CreateChapterAsync(new Chapter { ProjectId = id, Order = 5, Content = "乙", WordCount = 400 });
        var first = await chapters.CreateChapterAsync(new Chapter { ProjectId = id, Order = 2, Content = "甲", WordCount = 300 });

        var events = await RunAsync(app.Get<IAutoWritingEngine>(), id);

        Assert.Equal([(first.Id, 1), (second.Id, 2)], (await chapters.GetProjectChaptersAsync(id)).Select(c => (c.Id, c.Order)));
        var project = (await app.Get<IProjectService>().GetProjectAsync(id))!;
        Assert.Equal((ProjectStatus.Completed, 2, 700), (project.Status, project.CurrentChapterCount, project.CurrentWordCount));
        Assert.NotNull(project.CompletedAt);
        Assert.Equal("小说已完结！", events[^1]);
    }
}
