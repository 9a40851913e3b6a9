/*
 * Jobs 10 and 11 (write the next chapter, automatic writing) through IAutoWritingEngine as the
 * program's container builds it, the same singleton MainViewModel's commands use behind the
 * licence check, with the program's engine on the LLM stand-in.
 */
using System.Text;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.Characters;
using NovelistAI.Core.Models.Plot;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class WritingRunTests
{
    /// <summary>
    /// Creates a bare project with no cast or outline, so a run has to prepare them itself.
    /// </summary>
    private static async Task<Guid> NewProjectAsync(TestApp app, int target, int wordsPerChapter = 900) =>
        (await app.Get<IProjectService>().CreateProjectAsync(new NovelProject
        {
            Title = "雾港", Description = "港口悬疑", TargetChapterCount = target, WordsPerChapter = wordsPerChapter,
        })).Id;

    /// <summary>A project with a cast and an outline, so writing goes straight to its chapters.</summary>
    private static async Task<Guid> SeedProjectAsync(TestApp app, int target, int wordsPerChapter = 900)
    {
        // The act spans chapter 1 to the target, so every chapter that gets written falls inside
        // it.
        var id = await NewProjectAsync(app, target, wordsPerChapter);
        await app.Get<ICharacterService>().CreateCharacterAsync(new Character
            { ProjectId = id, Name = "林舟", Role = CharacterRole.Protagonist, Identity = "船工", Motivation = "找回父亲" });
        await app.Get<IPlotService>().CreatePlotNodeAsync(new PlotNode
            { ProjectId = id, Type = PlotNodeType.Act, Title = "暗潮", Summary = "林舟追查灯塔熄灭的原因。", StartChapter = 1, EndChapter = target });
        return id;
    }

    /// <summary>
    /// Records the engine's events (chapters as "chapter N title words", errors as "错误 …") while
    /// `work` runs.
    /// </summary>
    private static async Task<(List<string> Events, string Streamed)> RecordAsync(IAutoWritingEngine engine, Func<Task> work, string? stopAt = null)
    {
        var events = new List<string>();
        var streamed = new StringBuilder();
        // Each handler locks the collection it appends to, so appends from different raisers
        // cannot interleave.
        Action<int, string, int> generated = (n, title, words) => { lock (events) events.Add($"chapter {n} {title} {words}"); };
        Action<string, int, int> progress = (msg, _, _) =>
        {
            lock (events) events.Add(msg);
            // The stop is requested from inside the progress callback, that is, while the engine
            // is still in the step that announced the matching message.
            if (stopAt != null && msg.StartsWith(stopAt)) engine.StopAutoWritingAsync();
        };
        Action<string> error = msg => { lock (events) events.Add("错误 " + msg); };
        Action<int, string> text = (_, chunk) => { lock (streamed) streamed.Append(chunk); };
        engine.ChapterGenerated += generated;
        engine.ProgressChanged += progress;
        engine.ErrorOccurred += error;
        engine.StreamingText += text;
        // The finally block unsubscribes every handler even when the work throws, because the
        // engine is a singleton and would otherwise keep recording into a later call.
        try { await work(); }
        finally
        {
            engine.ChapterGenerated -= generated;
            engine.ProgressChanged -= progress;
            engine.ErrorOccurred -= error;
            engine.StreamingText -= text;
        }
        return (events, streamed.ToString());
    }

    /// <summary>Starts a run and waits for WritingStopped.</summary>
    private static Task<(List<string> Events, string Streamed)> RunAsync(IAutoWritingEngine engine, Guid id, string? stopAt = null) =>
        RecordAsync(engine, async () =>
        {
            // The completion source finishes on WritingStopped. TrySetResult tolerates a second
            // raise, and WaitAsync throws a TimeoutException if no stop arrives within two
            // minutes.
            var stopped = new TaskCompletionSource();
            Action done = () => stopped.TrySetResult();
            engine.WritingStopped += done;
            try
            {
                // StartAutoWritingAsync must report true here, or there would be no run to wait
                // for.
                Assert.True(await engine.StartAutoWritingAsync(id));
                await stopped.Task.WaitAsync(TimeSpan.FromMinutes(2));
            }
            finally { engine.WritingStopped -= done; }
            // Once WritingStopped has fired, the engine must no longer report itself as running.
            Assert.False(engine.IsRunning);
        }, stopAt);

    [Fact]
    public async Task Next_chapter_is_streamed_reviewed_summarised_saved_and_remembered()
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        var id = await SeedProjectAsync(app, target: 2);
        var engine = app.Get<IAutoWritingEngine>();

        // GenerateChapterAsync writes one chapter directly, without starting a run.
        var (events, streamed) = await RecordAsync(engine, () => engine.GenerateChapterAsync(id, 1));

        var chapter = Assert.Single(await app.Get<IChapterService>().GetProjectChaptersAsync(id));
        // The title is the Chinese chapter prefix, a space, and 2 to 12 non-space characters.
        Assert.Matches(@"^第一章 \S{2,12}$", chapter.Title);
        // The title is streamed first, on its own line, ahead of the body.
        Assert.StartsWith(chapter.Title + "\n", streamed);
        Assert.Contains(chapter.Content[..40], streamed);
        // With 900 words per chapter, the accepted range is 800 to 1000.
        Assert.InRange(chapter.WordCount, 800, 1000);
        Assert.Equal((1, ChapterStatus.Writing), (chapter.Order, chapter.Status));
        Assert.False(string.IsNullOrWhiteSpace(chapter.Synopsis));
        // The 本章共 wording marks the local fallback synopsis, so its absence means the model's
        // synopsis was kept.
        Assert.DoesNotContain("本章共", chapter.Synopsis);
        Assert.Contains(events, e => e.StartsWith("第 1 章AI审查完成"));
        Assert.DoesNotContain(events, e => e.Contains("失败") || e.Contains("本地") || e.Contains("跳过"));
        // The first 12 characters of the synopsis, used as a query, must find chapter 1 in memory.
        Assert.StartsWith("第1章：", await app.Get<IContextMemoryManager>().RetrieveRelevantAsync(id, chapter.Synopsis![..12]));
    }

    [Fact]
    public async Task A_run_prepares_cast_and_outline_writes_to_the_target_and_completes_the_project()
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        var id = await NewProjectAsync(app, target: 2, wordsPerChapter: 800);

        var (events, _) = await RunAsync(app.Get<IAutoWritingEngine>(), id);

        // The project started bare, so these counts prove the run created a cast and an outline
        // before writing.
        Assert.NotEmpty(await app.Get<ICharacterService>().GetProjectCharactersAsync(id));
        Assert.NotEmpty(await app.Get<IPlotService>().GetProjectPlotNodesAsync(id));
        var chapters = await app.Get<IChapterService>().GetProjectChaptersAsync(id);
        // The ChapterGenerated events must match the stored chapters in order, title and word
        // count.
        Assert.Equal(chapters.Select(c => $"chapter {c.Order} {c.Title} {c.WordCount}"), events.Where(e => e.StartsWith("chapter ")));
        Assert.Equal([1, 2], chapters.Select(c => c.Order));
        // That is 800 words per chapter, give or take 100.
        Assert.All(chapters, c => Assert.InRange(c.WordCount, 700, 900));
        Assert.DoesNotContain(events, e => e.StartsWith("错误"));
        var project = (await app.Get<IProjectService>().GetProjectAsync(id))!;
        Assert.Equal((ProjectStatus.Completed, 2, chapters.Sum(c => c.WordCount)),
            (project.Status, project.CurrentChapterCount, project.CurrentWordCount));
        Assert.Equal("小说已完结！", events[^1]);
    }

    [Theory]
    [InlineData("正在生成第 1/3 章")]
    [InlineData("正在AI审查第 1 章")]
    public async Task A_stop_ends_the_run_without_saving_the_chapter_it_interrupted(string stopAt)
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        var id = await SeedProjectAsync(app, target: 3);
        var engine = app.Get<IAutoWritingEngine>();
        bool? restarted = null; // a start while the stopped run is still inside its step
        Action<string, int, int> restart = (msg, _, _) =>
        {
            // Only the first matching message acts. A start attempted right after the stop, while
            // the stopped run is still inside its step, must return false; the .Result waits for
            // that answer inside the callback.
            if (restarted == null && msg.StartsWith(stopAt)) { engine.StopAutoWritingAsync(); restarted = engine.StartAutoWritingAsync(id).Result; }
        };
        // Subscribed before RunAsync adds its own handlers, so this handler is invoked first,
        // ahead of the recorder's stop.
        engine.ProgressChanged += restart;

        var (events, _) = await RunAsync(engine, id, stopAt);

        engine.ProgressChanged -= restart;
        // False rather than null shows the handler actually fired and the restart was refused.
        Assert.False(restarted);
        Assert.Contains("写作已停止", events);
        // The interrupted chapter 1 is neither stored nor announced, and the project does not
        // complete.
        Assert.Empty(await app.Get<IChapterService>().GetProjectChaptersAsync(id));
        Assert.DoesNotContain(events, e => e.StartsWith("chapter "));
        Assert.NotEqual(ProjectStatus.Completed, (await app.Get<IProjectService>().GetProjectAsync(id))!.Status);
    }

    [Fact]
    public async Task A_run_first_closes_order_gaps_and_completes_a_project_at_its_target()
    {
        using var app = new TestApp();
        var id = await SeedProjectAsync(app, target: 2);
        var chapters = app.Get<IChapterService>();
        // The chapters are created out of order, with orders 5 and then 2, so the renumbering has
        // to follow Order and not insertion: order 2 becomes 1 and order 5 becomes 2.
        var second = await chapters.CreateChapterAsync(new Chapter { ProjectId = id, Order = 5, Content = "乙", WordCount = 400 });
        var first = await chapters.CreateChapterAsync(new Chapter { ProjectId = id, Order = 2, Content = "甲", WordCount = 300 });

        var (events, _) = await RunAsync(app.Get<IAutoWritingEngine>(), id);

        Assert.Equal([(first.Id, 1), (second.Id, 2)], (await chapters.GetProjectChaptersAsync(id)).Select(c => (c.Id, c.Order)));
        var project = (await app.Get<IProjectService>().GetProjectAsync(id))!;
        // 700 is 300 + 400 from the two stored chapters.
        Assert.Equal((ProjectStatus.Completed, 2, 700), (project.Status, project.CurrentChapterCount, project.CurrentWordCount));
        Assert.NotNull(project.CompletedAt);
        Assert.Equal("小说已完结！", events[^1]);
    }

    [Fact]
    public async Task A_short_draft_skips_the_editing_steps_and_gets_a_local_synopsis()
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        // 100 words per chapter yields a draft too short for the editing steps.
        var id = await SeedProjectAsync(app, target: 2, wordsPerChapter: 100);
        var engine = app.Get<IAutoWritingEngine>();

        var (events, _) = await RecordAsync(engine, () => engine.GenerateChapterAsync(id, 1));

        var chapter = Assert.Single(await app.Get<IChapterService>().GetProjectChaptersAsync(id));
        // The accepted range is 80 to 159 words for a target of 100.
        Assert.InRange(chapter.WordCount, 80, 159);
        Assert.StartsWith($"{chapter.Title}：本章共", chapter.Synopsis);
        Assert.Contains("第 1 章草稿过短或生成失败，已跳过后续AI审查、修订和摘要生成。", events);
        Assert.DoesNotContain(events, e => e.StartsWith("正在AI审查"));
    }

    [Fact]
    public async Task A_failed_draft_fails_the_chapter_and_stores_nothing()
    {
        using var app = new TestApp();
        // Only the drafting prompt is scripted, and it is answered with an empty reply.
        await ScriptedStandIn.InstallAsync(app, (_, user) => user.Contains("请撰写《") ? "" : null);
        var id = await SeedProjectAsync(app, target: 2);

        // Any exception type passes; what matters is that the failure surfaces and nothing is
        // stored.
        await Assert.ThrowsAnyAsync<Exception>(() => app.Get<IAutoWritingEngine>().GenerateChapterAsync(id, 1));

        Assert.Empty(await app.Get<IChapterService>().GetProjectChaptersAsync(id));
    }

    [Fact]
    public async Task A_body_paragraph_after_a_bare_chapter_number_stays_in_the_chapter()
    {
        using var app = new TestApp();
        const string paragraph = "林舟推开灯塔的铁门，锈屑簌簌落在肩上，楼梯尽头的灯罩已经裂了一道缝。";
        // The reply opens with a bare chapter-number line, so the next paragraph must not be taken
        // as the title.
        await ScriptedStandIn.InstallAsync(app, (_, user) => user.Contains("请撰写《") ? $"第一章\n{paragraph}\n雨停了\n老周没有回头。" : null);
        var id = await SeedProjectAsync(app, target: 2, wordsPerChapter: 100);

        await app.Get<IAutoWritingEngine>().GenerateChapterAsync(id, 1);

        Assert.StartsWith(paragraph, Assert.Single(await app.Get<IChapterService>().GetProjectChaptersAsync(id)).Content);
    }

    [Fact]
    public async Task Consistency_check_answers_from_the_models_json_and_counts_an_unreadable_reply_as_consistent()
    {
        using var app = new TestApp();
        var verdict = "{\"consistent\": false, \"issues\": [\"林舟的船工身份前后矛盾\"]}";
        // The lambda captures verdict, so each reassignment below changes the next consistency
        // reply. The synopsis prompt gets an empty reply.
        var model = await ScriptedStandIn.InstallAsync(app, (system, _) => system.Contains("全局一致性") ? verdict : system.Contains("概括本章正文") ? "" : null);
        var id = await SeedProjectAsync(app, target: 2);
        var engine = app.Get<IAutoWritingEngine>();
        const string chapter = "第一章 暗潮\n林舟是灯塔的守夜人，从没上过船。";

        // Each verdict is checked in turn: a JSON false gives false, a JSON true gives true, and
        // text that is not JSON counts as consistent.
        Assert.False(await engine.CheckConsistencyAsync(id, chapter));
        verdict = "{\"consistent\": true, \"issues\": []}";
        Assert.True(await engine.CheckConsistencyAsync(id, chapter));
        verdict = "前后一致，没有问题。";
        Assert.True(await engine.CheckConsistencyAsync(id, chapter));

        // While writing, an inconsistent verdict sends the chapter to revision with the issues found.
        verdict = "{\"consistent\": false, \"issues\": [\"林舟的船工身份前后矛盾\"]}";
        await engine.GenerateChapterAsync(id, 1);
        // model.Prompts records every prompt sent, so this finds the revision request that carries
        // the issue and the section heading.
        Assert.Contains(model.Prompts, p => p.User.Contains("林舟的船工身份前后矛盾") && p.User.Contains("=== 需修订的章节 ==="));
        var written = Assert.Single(await app.Get<IChapterService>().GetProjectChaptersAsync(id));
        Assert.StartsWith("第一章", written.Title);
        Assert.StartsWith($"{written.Title}：本章共", written.Synopsis); // an empty synopsis reply falls back to the local one
    }
}
