/*
 * Runs unattended novel writing: a background loop takes the chapter after the highest saved
 * Order, has GenerateChapterAsync write it, refreshes the project totals and repeats until the
 * target count is reached or the linked token is cancelled. Each chapter gets a draft, with staged
 * streaming and non-streaming fallbacks, then optional AI passes. Those passes go through
 * AIEngineManager by task name: "writing", "editing" or "analysis". Local parsing, synopsis
 * cleanup, saving and a memory update follow. Every step opens a fresh DI scope. The engine
 * instance keeps the running flag, the cancellation source and a streaming-reliability streak
 * shared by all chapters. Outcomes reach callers only through the events, which are raised from
 * the background task.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NovelistAI.AI.Management;
using NovelistAI.Core;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;
using NovelistAI.Data;

namespace NovelistAI.App.Services;

/// <summary>
/// 自动化写作引擎
/// 流程：每章AI生成 → 一致性内检 → 识别摘要 → 保存章节 + 更新记忆库 → 下一章
/// 章节摘要作为下一章上下文，确保每章都紧密衔接
/// </summary>
public class AutoWritingEngine : IAutoWritingEngine
{
    /// <summary>
    /// The root provider; each run, preparation step and chapter creates its own scope from it, so
    /// scoped services are resolved fresh for every unit of work.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<AutoWritingEngine> _logger;
    /// <summary>
    /// Linked to the caller's token in StartAutoWritingAsync, so either that token or
    /// StopAutoWritingAsync cancels the loop; a new source is created on each successful start.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Counts consecutive chapters whose draft needed the non-streaming fallback;
    /// MarkStreamReliable sets it back to zero after any successful streamed draft, and
    /// MarkStreamFallbackHappened raises it by one.
    /// </summary>
    private int _streamWritingFallbackStreak;
    /// <summary>
    /// With a threshold of 2, the first fallback chapter makes the streak 1 and a second one in a
    /// row makes it 2, which switches the engine to non-streaming drafts.
    /// </summary>
    private const int StreamFallbackThreshold = 2;
    /// <summary>
    /// Once true, GenerateChapterDraftAsync skips both streaming attempts for every later chapter;
    /// nothing in this class sets it back to false, and MarkStreamFallbackHappened stops counting
    /// after it is set.
    /// </summary>
    private bool _streamWritingMarkedUnreliable;

    /// <summary>
    /// Set under _lock when a run starts and cleared in the loop's finally block, so it stays true
    /// after a stop request until the loop has actually unwound.
    /// </summary>
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Raised with the chapter order, the normalized title and the character count from CountWords.
    /// </summary>
    public event Action<int, string, int>? ChapterGenerated;
    /// <summary>
    /// Arguments are the status text, a percent of the target chapter count (0 for informational
    /// steps) and the chapter number involved, or 0.
    /// </summary>
    public event Action<string, int, int>? ProgressChanged;
    public event Action<string>? ErrorOccurred;
    /// <summary>
    /// Raised with the chapter order and each streamed chunk, or each line when the draft came from
    /// a single non-streaming call.
    /// </summary>
    public event Action<int, string>? StreamingText;
    public event Action? WritingStopped;

    /// <summary>
    /// Guards only the check-and-set of IsRunning and the creation and cancelling of _cts.
    /// </summary>
    private readonly object _lock = new();

    public AutoWritingEngine(IServiceProvider services, ILogger<AutoWritingEngine> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>启动自动化写作（从当前进度继续到目标章数）</summary>
    public Task<bool> StartAutoWritingAsync(Guid projectId, CancellationToken ct = default)
    {
        // The check and the set of IsRunning happen under one lock, so two overlapping start calls
        // cannot both launch a loop; the second one logs a warning and returns false.
        lock (_lock)
        {
            if (IsRunning)
            {
                _logger.LogWarning("Auto-writing is already running for project {ProjectId}", projectId);
                return Task.FromResult(false);
            }

            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            IsRunning = true;
        }

        _logger.LogInformation("Starting auto-writing for project {ProjectId}", projectId);
        ProgressChanged?.Invoke("准备开始自动化写作...", 0, 0);

        // The loop runs fire-and-forget on the thread pool; the returned true only means it was
        // launched, and every later outcome arrives through the events.
        _ = Task.Run(() => RunWritingLoopAsync(projectId, _cts.Token));

        return Task.FromResult(true);
    }

    public Task StopAutoWritingAsync()
    {
        // Stopping only requests cancellation; the loop notices it at its next token check or
        // awaited call, and IsRunning and WritingStopped change only in the loop's finally block,
        // which can come after the current AI call ends.
        lock (_lock)
        {
            if (!IsRunning) return Task.CompletedTask;
            _cts?.Cancel();
        }

        _logger.LogInformation("Auto-writing stopped");
        ProgressChanged?.Invoke("写作已停止", 0, 0);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs one writing session: a numbering repair, the preparation steps, then one chapter per
    /// iteration. A failed chapter is not saved, so the next iteration computes the same chapter
    /// number again after a 10 second pause. Cancellation ends the loop quietly, whether it comes
    /// from the token or arrives during that pause. Any other exception outside the per-chapter try
    /// ends the session and raises ErrorOccurred.
    /// </summary>
    private async Task RunWritingLoopAsync(Guid projectId, CancellationToken ct)
    {
        try
        {
            // ═══ 每次启动续写时，重置记忆管理器（避免残留旧项目状态），并重新编号所有章节 Order（修复严重错误 Order 字段）═══
            using (var repairScope = _services.CreateScope())
            {
                var contextMgr = repairScope.ServiceProvider.GetRequiredService<IContextMemoryManager>();
                // Memory is reset at the start of every run, before any chapter is read, so the
                // memory manager's state is rebuilt for this project.
                contextMgr.ResetMemory(projectId);

                var chapterSvc = repairScope.ServiceProvider.GetRequiredService<IChapterService>();
                var projectSvc = repairScope.ServiceProvider.GetRequiredService<IProjectService>();
                // Chapters are sorted by stored Order and renumbered consecutively from 1;
                // example: stored orders 1, 2, 4, 7 become 1, 2, 3, 4, while a project already
                // numbered 1..n causes no writes at all.
                var allChapters = (await chapterSvc.GetProjectChaptersAsync(projectId)).OrderBy(c => c.Order).ToList();
                var needRenumber = false;
                for (var i = 0; i < allChapters.Count; i++)
                {
                    if (allChapters[i].Order != i + 1)
                    {
                        allChapters[i].Order = i + 1;
                        needRenumber = true;
                    }
                }
                if (needRenumber)
                {
                    // UpdateChapterAsync leaves Order alone; ReorderChaptersAsync writes each id's list index, Guid.Empty holding index 0.
                    await chapterSvc.ReorderChaptersAsync(projectId, allChapters.Select(c => c.Id).Prepend(Guid.Empty).ToList());
                    // Totals are refreshed only when renumbering happened: the chapter count
                    // becomes the number of chapters and the word count the sum of their WordCount
                    // values.
                    var project = await projectSvc.GetProjectAsync(projectId);
                    if (project != null)
                    {
                        project.CurrentChapterCount = allChapters.Count;
                        project.CurrentWordCount = allChapters.Sum(c => c.WordCount);
                        await projectSvc.UpdateProjectAsync(project);
                    }
                }
            }

            // 确保创作前置步骤完成：等待参考抽取 → 生成人物/情节 → 再检查数据
            await PrepareForWritingAsync(projectId, ct);

            // Each iteration reloads the project and the chapter list in a fresh scope, so
            // chapters added, removed or renumbered elsewhere between iterations are taken into
            // account.
            while (!ct.IsCancellationRequested)
            {
                using var scope = _services.CreateScope();
                var projectSvc = scope.ServiceProvider.GetRequiredService<IProjectService>();
                var chapterSvc = scope.ServiceProvider.GetRequiredService<IChapterService>();

                var project = await projectSvc.GetProjectAsync(projectId);
                if (project == null)
                {
                    ErrorOccurred?.Invoke("项目不存在");
                    return;
                }

                var chapters = await chapterSvc.GetProjectChaptersAsync(projectId);
                // The next chapter is always one past the highest Order, not the chapter count, so
                // a gap in numbering is not filled by the loop.
                var maxOrder = chapters.Count == 0 ? 0 : chapters.Max(c => c.Order);

                // With a target of 0 or less this holds at once because maxOrder is at least 0, so
                // the project is marked complete before the percent division below is ever
                // reached.
                if (maxOrder >= project.TargetChapterCount)
                {
                    project.Status = ProjectStatus.Completed;
                    project.CompletedAt = DateTime.Now;
                    project.CurrentChapterCount = maxOrder;
                    project.CurrentWordCount = chapters.Sum(c => c.WordCount);
                    await projectSvc.UpdateProjectAsync(project);
                    ProgressChanged?.Invoke("小说已完结！", 100, project.TargetChapterCount);
                    return;
                }

                var nextChapter = maxOrder + 1;
                // The percent counts chapters already finished: with a target of 100 and next
                // chapter 31, (31 - 1) / 100 * 100 = 30.
                var progress = (double)(nextChapter - 1) / project.TargetChapterCount * 100;
                ProgressChanged?.Invoke($"正在生成第 {nextChapter}/{project.TargetChapterCount} 章...", (int)progress, nextChapter);

                try
                {
                    var chapter = await GenerateChapterAsync(projectId, nextChapter, ct);
                    ChapterGenerated?.Invoke(nextChapter, chapter.Title, chapter.WordCount);
                    var updatedChapters = await chapterSvc.GetProjectChaptersAsync(projectId);
                    // Totals are recomputed from the saved chapters rather than incremented, so
                    // the chapter count equals the highest Order once this chapter is stored.
                    project.CurrentChapterCount = updatedChapters.Count == 0 ? 0 : updatedChapters.Max(ch => ch.Order);
                    project.CurrentWordCount = updatedChapters.Sum(ch => ch.WordCount);
                    project.Status = ProjectStatus.Writing;
                    await projectSvc.UpdateProjectAsync(project);
                    ProgressChanged?.Invoke($"第 {nextChapter} 章已完成（{chapter.WordCount}字）", (int)progress, nextChapter);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is passed up to the outer handler, so a stop is logged as a
                    // cancelled loop instead of being reported as a chapter failure.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to generate chapter {Chapter}", nextChapter);
                    ErrorOccurred?.Invoke($"第 {nextChapter} 章生成失败：{ex.Message}");
                    ProgressChanged?.Invoke($"第 {nextChapter} 章生成失败，等待重试...", (int)progress, nextChapter);
                    // The pause uses the token, so a stop during the wait throws
                    // OperationCanceledException and ends the loop instead of retrying the
                    // chapter.
                    await Task.Delay(TimeSpan.FromSeconds(10), ct);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Writing loop cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in writing loop");
            ErrorOccurred?.Invoke($"写作引擎发生严重错误：{ex.Message}");
        }
        finally
        {
            // IsRunning is cleared before WritingStopped fires, so a handler of that event can
            // call StartAutoWritingAsync and have it accepted.
            lock (_lock)
            {
                IsRunning = false;
            }
            WritingStopped?.Invoke();
        }
    }

    /// <summary>
    /// 确保创作前置步骤完成：等待参考抽取 → 生成人物图谱 → 生成情节架构
    /// </summary>
    private async Task PrepareForWritingAsync(Guid projectId, CancellationToken ct)
    {
        // 1. 等待参考原文角色抽取完成（仿写/续写模式）
        if (ViewModels.MainViewModel.IsCharacterExtractionRunning)
        {
            ProgressChanged?.Invoke("正在等待参考原文角色抽取完成（长篇小说可能需要几分钟）...", 0, 0);
            // The static flag is polled every 3 seconds with no time limit; the wait ends only
            // when the flag clears or the token is cancelled.
            while (ViewModels.MainViewModel.IsCharacterExtractionRunning)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Delay(3000, ct);
            }
            ProgressChanged?.Invoke("参考原文角色抽取已完成", 0, 0);
            await Task.Delay(500, ct);
        }

        using var scope = _services.CreateScope();
        var projectSvc = scope.ServiceProvider.GetRequiredService<IProjectService>();
        var charSvc = scope.ServiceProvider.GetRequiredService<ICharacterService>();
        var plotSvc = scope.ServiceProvider.GetRequiredService<IPlotService>();
        var outlineSvc = scope.ServiceProvider.GetRequiredService<IAIOutlineService>();

        var project = await projectSvc.GetProjectAsync(projectId)
            ?? throw new InvalidOperationException("项目不存在");
        ProgressChanged?.Invoke(BuildModeStatusMessage(project), 0, 0);
        // True only for Continuation projects that have reference memory or a non-blank
        // ContinuationContext; it stops new characters from being invented when none were
        // extracted, and for plot generation it only changes the progress text.
        var isPersistedContinuation = project.Mode == CreationMode.Continuation && (project.ReferenceMemoryReady || !string.IsNullOrWhiteSpace(project.ContinuationContext));

        // 2. 检查并自动生成人物图谱
        outlineSvc.ProgressChanged += msg => ProgressChanged?.Invoke(msg, 0, 0);

        var characters = await charSvc.GetProjectCharactersAsync(projectId);
        if (characters.Count == 0 && isPersistedContinuation)
        {
            ProgressChanged?.Invoke("续写参考记忆已加载；未提取到角色，禁止自动生成无关人物", 0, 0);
        }
        else if (characters.Count == 0)
        {
            ProgressChanged?.Invoke("正在生成人物图谱...", 0, 0);
            // Generation failures here are logged and reported but not rethrown, so writing goes
            // on without characters or plot nodes.
            try
            {
                await outlineSvc.GenerateCharactersAsync(projectId, ct);
                ProgressChanged?.Invoke("人物图谱生成完成", 0, 0);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to auto-generate characters");
                ErrorOccurred?.Invoke($"人物图谱自动生成失败：{ex.Message}");
                ProgressChanged?.Invoke("人物图谱生成失败，AI将自由发挥", 0, 0);
            }
        }
        else
        {
            ProgressChanged?.Invoke($"已有{characters.Count}个角色，跳过人物生成", 0, 0);
        }

        // 3. 检查并自动生成情节架构
        var plotNodes = await plotSvc.GetProjectPlotNodesAsync(projectId);
        // Plot nodes are generated only when the project has none; existing nodes are left as they
        // are.
        if (plotNodes.Count == 0)
        {
            ProgressChanged?.Invoke(isPersistedContinuation ? "正在基于原文结尾生成续写情节架构..." : "正在生成情节架构...", 0, 0);
            try
            {
                await outlineSvc.GeneratePlotAsync(projectId, ct);
                ProgressChanged?.Invoke("情节架构生成完成", 0, 0);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to auto-generate plot");
                ErrorOccurred?.Invoke($"情节架构自动生成失败：{ex.Message}");
                ProgressChanged?.Invoke("情节架构生成失败，AI将自由发挥", 0, 0);
            }
        }
        else
        {
            ProgressChanged?.Invoke($"已有{plotNodes.Count}个情节节点，跳过情节生成", 0, 0);
        }
    }

    /// <summary>
    /// Picks one of five status lines: Imitation and Continuation each have a text for present and
    /// for absent reference memory, and any other mode gets the original-writing text. Memory
    /// counts as present when ReferenceMemoryReady is set or ContinuationContext is not blank.
    /// </summary>
    private static string BuildModeStatusMessage(NovelProject project)
    {
        var hasReferenceMemory = project.ReferenceMemoryReady || !string.IsNullOrWhiteSpace(project.ContinuationContext);
        return project.Mode switch
        {
            CreationMode.Imitation => hasReferenceMemory
                ? "当前创作模式：仿写。已加载参考文风记忆；将学习文风、节奏和叙事习惯，但不沿用参考原文人物和剧情。"
                : "当前创作模式：仿写。但未检测到参考文风记忆；将按项目设定生成全新故事。",
            CreationMode.Continuation => hasReferenceMemory
                ? "当前创作模式：续写。已加载原文承接状态；将从原文结尾自然接续。"
                : "当前创作模式：续写。但未检测到原文承接状态；请确认参考原文记忆是否已生成。",
            _ => "当前创作模式：原创。将按项目设定生成全新故事。"
        };
    }

    /// <summary>
    /// 生成单章：上下文 → AI生成 → 一致性内检 → 识别摘要 → 保存章节库 → 更新记忆图谱
    /// </summary>
    public async Task<Chapter> GenerateChapterAsync(Guid projectId, int chapterOrder, CancellationToken ct = default)
    {
        // One scope serves the whole chapter pipeline and all its services; CheckConsistencyAsync
        // opens its own separate scope.
        using var scope = _services.CreateScope();
        var chapterSvc = scope.ServiceProvider.GetRequiredService<IChapterService>();
        var plotSvc = scope.ServiceProvider.GetRequiredService<IPlotService>();
        var styleSvc = scope.ServiceProvider.GetRequiredService<IStyleService>();
        var contextMgr = scope.ServiceProvider.GetRequiredService<IContextMemoryManager>();
        var aiEngineMgr = scope.ServiceProvider.GetRequiredService<AIEngineManager>();

        var project = await scope.ServiceProvider.GetRequiredService<IProjectService>()
                        .GetProjectAsync(projectId)
                    ?? throw new InvalidOperationException("项目不存在");

        // ═══ 构建核心创作上下文 ═══
        var context = await contextMgr.BuildContextAsync(projectId, chapterOrder);

        // 风格设定
        var styleSettings = await styleSvc.GetProjectStyleAsync(projectId);
        // When the project has no style settings, the style section is simply left out of the
        // system prompt.
        var stylePrompt = styleSettings is not null ? StylePromptBuilder.Build(styleSettings) : string.Empty;

        // ═══ 获取相关情节节点 ═══
        var plotOutline = await GetPlotOutlineForChapterAsync(plotSvc, projectId, chapterOrder);

        // ═══ 构建写作提示 ═══
        var writingContext = BuildWritingContextForModel(context);
        // The same system prompt is reused by the transition and consistency revisions, so those
        // edits see the same style, context and rules as the draft did.
        var systemPrompt = BuildSystemPrompt(stylePrompt, writingContext, project);
        var userPrompt = BuildChapterPrompt(project, chapterOrder, plotOutline);

        // ═══ 每章字数控制 ═══
        var wordsPerChapter = Math.Clamp(project.WordsPerChapter, 800, 3500);

        // ═══ 调用AI生成章节内容 ═══
        var writingEngine = aiEngineMgr.GetEngineConfigForTask("writing");
        // Higher reasoning effort multiplies the draft token budget; an engine without config, or
        // with effort below Medium, keeps a multiplier of 1.0.
        var writingTokenMultiplier = writingEngine?.ReasoningEffort switch
        {
            ReasoningEffort.Max => 4.0,
            ReasoningEffort.High => 3.5,
            ReasoningEffort.Medium => 3.0,
            _ => 1.0
        };
        // wordsPerChapter is the project value held to 800..3500 (500 becomes 800). Worked budget
        // for 3000 words: requested = clamp(6000, 1600, 8192) = 6000. At High, 6000 * 3.5 = 21000
        // is cut to 16384. At default effort the result stays 6000. At Medium with 800 words, 1600
        // * 3 = 4800 is raised to the 10000 floor.
        var requestedDraftTokens = Math.Clamp(wordsPerChapter * 2, 1600, 8192);
        var draftMinTokens = writingEngine?.ReasoningEffort switch
        {
            ReasoningEffort.Max => 16384,
            ReasoningEffort.High => 13000,
            ReasoningEffort.Medium => 10000,
            _ => 1600
        };
        // MaxTokens is the scaled request held between the effort floor and 16384; Fast pacing
        // raises the temperature from 0.8 to 0.9.
        var request = new ChatRequest
        {
            SystemPrompt = systemPrompt,
            UserPrompt = userPrompt,
            Config = new AIModelConfig
            {
                Model = string.Empty,
                Temperature = styleSettings?.Narrative.Pacing == NarrativePacing.Fast ? 0.9 : 0.8,
                MaxTokens = Math.Clamp((int)(requestedDraftTokens * writingTokenMultiplier), draftMinTokens, 16384)
            }
        };

        // ═══ 草稿生成失败时抛出，不保存占位草稿：写作循环报告失败并重试本章 ═══
        // A stop (cancelled token) is no generation failure and is not reported as one.
        string draft;
        try
        {
            draft = await GenerateChapterDraftAsync(aiEngineMgr, request, chapterOrder, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Chapter {Chapter} draft generation failed", chapterOrder);
            ErrorOccurred?.Invoke($"第 {chapterOrder} 章草稿生成失败：{ex.Message}");
            throw;
        }
        // The title is always built on chapterOrder, whatever chapter number the model wrote in
        // its first line.
        var (title, content) = ParseChapterContent(draft, chapterOrder);
        var wordCount = CountWords(content);
        // 草稿过短判断：低于 wordsPerChapter 的 20%（且至少150字）视为异常
        var minWordThreshold = Math.Max(150, wordsPerChapter / 5);
        // The threshold is max(150, wordsPerChapter / 5): 3000 words give 600, so a 450-character
        // body is too short, and 800 words give 160. A too-short draft skips every AI post-pass
        // and gets a local synopsis, but it is still saved as this chapter.
        var draftTooShort = wordCount < minWordThreshold;

        // ═══ 检查编辑/分析路由是否启用 ═══
        var editingEnabled = aiEngineMgr.IsTaskEnabled("editing");
        var analysisEnabled = aiEngineMgr.IsTaskEnabled("analysis");

        // The transition pass needs a previous chapter, so chapter 1 never gets it; any exception
        // from it is logged and the current content is kept.
        if (!draftTooShort && editingEnabled && chapterOrder > 1)
        {
            try
            {
                var transitionRevised = await ReviseChapterTransitionAsync(chapterSvc, aiEngineMgr, projectId, chapterOrder, systemPrompt, content, plotOutline, ct);
                if (!string.IsNullOrWhiteSpace(transitionRevised))
                {
                    // Revisions come back as full text, so they are normalized (fences, # marks
                    // and a leading title or note line removed) and the count is recomputed.
                    content = NormalizeRevisedContent(transitionRevised);
                    wordCount = CountWords(content);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Chapter {Chapter} transition revision skipped", chapterOrder);
                ProgressChanged?.Invoke($"第 {chapterOrder} 章衔接修订跳过（推理额度不足）", 0, chapterOrder);
            }
        }
        else if (!draftTooShort && !editingEnabled && chapterOrder > 1)
        {
            ProgressChanged?.Invoke($"第 {chapterOrder} 章衔接修订跳过（审查编辑路由设为不启用）", 0, chapterOrder);
        }

        // ═══ 一致性内检 ═══
        if (!draftTooShort && analysisEnabled)
        {
            try
            {
                // Consistency is judged on the analysis route, but a revision needs the editing
                // route; with editing off, an inconsistent chapter is kept as written.
                var (consistent, issues) = await CheckConsistencyAsync(projectId, chapterOrder, content, ct);
                if (!consistent && editingEnabled)
                {
                    _logger.LogWarning("Consistency check failed for chapter {Chapter}, attempting revision", chapterOrder);
                    // An empty result, which ReviseChapterAsync returns when its call fails,
                    // leaves the content unchanged.
                    var revised = await ReviseChapterAsync(aiEngineMgr, systemPrompt, content, writingContext, issues, ct);
                    if (!string.IsNullOrEmpty(revised))
                    {
                        content = NormalizeRevisedContent(revised);
                        wordCount = CountWords(content);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Chapter {Chapter} consistency check skipped", chapterOrder);
                ProgressChanged?.Invoke($"第 {chapterOrder} 章一致性检查跳过（推理额度不足）", 0, chapterOrder);
            }
        }
        else if (!draftTooShort && !analysisEnabled)
        {
            ProgressChanged?.Invoke($"第 {chapterOrder} 章一致性检查跳过（分析路由设为不启用）", 0, chapterOrder);
        }

        // ═══ 章节保存前做一次整体AI审查和修订 ═══
        // 草稿过短 / 审查编辑路由禁用时跳过AI审查
        bool reviewPatched = false;   // 本次审查是否实际打过补丁
        if (!draftTooShort && editingEnabled)
        {
            ProgressChanged?.Invoke($"正在AI审查第 {chapterOrder} 章AI痕迹并做补丁式修复...", 0, chapterOrder);
            var wordCountBeforeReview = wordCount;   // 记录修复前的字数
            try
            {
                // The review returns patched text, not a rewrite; reviewPatched becomes true
                // whenever a non-blank result comes back, even when no patch applied, which is why
                // the message reports separately whether the body changed.
                var reviewed = await ReviewAndPolishChapterAsync(aiEngineMgr, project, chapterOrder, content, context, plotOutline, ct);
                if (reviewed.Succeeded && !string.IsNullOrWhiteSpace(reviewed.Content))
                {
                    var normalizedReviewedContent = NormalizeRevisedContent(reviewed.Content);
                    var contentChanged = !TextEqualsForReview(content, normalizedReviewedContent);
                    content = normalizedReviewedContent;
                    wordCount = CountWords(content);
                    reviewPatched = true;
                    ProgressChanged?.Invoke($"第 {chapterOrder} 章AI审查完成：{reviewed.Report} 原{wordCountBeforeReview}字 -> 终稿{wordCount}字，{(contentChanged ? "已采用补丁修复后正文" : "正文未改动")}。", 0, chapterOrder);
                }
                else
                {
                    ProgressChanged?.Invoke($"第 {chapterOrder} 章AI审查未返回有效报告：{reviewed.Report} 已保留当前正文继续保存。", 0, chapterOrder);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Chapter {Chapter} AI review skipped", chapterOrder);
                ProgressChanged?.Invoke($"第 {chapterOrder} 章AI审查跳过（推理额度不足）", 0, chapterOrder);
            }
        }
        else if (!draftTooShort && !editingEnabled)
        {
            ProgressChanged?.Invoke($"第 {chapterOrder} 章AI审查跳过（审查编辑路由设为不启用）", 0, chapterOrder);
        }
        else
        {
            // Reached only for a too-short draft, since both other combinations are handled above.
            ProgressChanged?.Invoke($"第 {chapterOrder} 章草稿过短或生成失败，已跳过后续AI审查、修订和摘要生成。", 0, chapterOrder);
        }

        // ═══ 章节摘要（先内存存储，保存章节后再写入数据库）═══
        string synopsis;
        // AI审查修订后重新生成识别摘要（除非草稿太短 / editing 路由禁用），避免摘要与正文脱节
        if (!draftTooShort && editingEnabled)
        {
            // The AI synopsis is requested after all revisions, so it describes the final body;
            // any failure, including an unsuccessful response, falls back to BuildLocalSynopsis.
            try
            {
                synopsis = await GenerateSynopsisAsync(aiEngineMgr, content, ct);
            }
            catch
            {
                synopsis = BuildLocalSynopsis(title, content);
            }
        }
        else
        {
            // 草稿过短 / editing 路由禁用：直接用本地摘要，避免基于短草稿生成无意义摘要
            synopsis = BuildLocalSynopsis(title, content);
        }

        // ═══ 摘要过滤 Markdown 噪音（章节标题/场景/标签/代码块）═══
        synopsis = SanitizeSynopsis(synopsis);

        // ═══ 内存中准备章节（先不写数据库）═══
        var chapter = new Chapter
        {
            ProjectId = projectId,
            Order = chapterOrder,
            Title = title,
            Content = content,
            Synopsis = synopsis,
            Status = ChapterStatus.Writing,
            WordCount = wordCount
        };

        // ═══ 保存章节库 ═══
        ct.ThrowIfCancellationRequested();
        // The cancellation check just above keeps a stopped run from saving, so a stop during
        // review or synopsis discards the chapter and a later run writes the same number again;
        // the memory update then uses the saved content and synopsis.
        await chapterSvc.CreateChapterAsync(chapter);

        // ═══ 更新记忆图谱（摘要已过滤噪音）═══
        await contextMgr.UpdateMemoryAsync(projectId, chapterOrder, content, synopsis);

        ProgressChanged?.Invoke($"第 {chapterOrder} 章已写入章节库：正文、摘要和后续记忆使用{(reviewPatched ? "AI审查补丁后的正文" : "当前正文")}；导出TXT需在章节页手动导出。", 0, chapterOrder);
        return chapter;
    }

    /// <summary>
    /// 一致性内检：让 AI 检查新章节是否与已有上下文矛盾，返回是否一致
    /// </summary>
    public async Task<bool> CheckConsistencyAsync(Guid projectId, string chapterContent)
    {
        // The public overload checks against the context for the chapter after the highest Order
        // (1 for an empty project), cannot be cancelled, and returns only the verdict.
        using var scope = _services.CreateScope();
        // 获取最后一章的序号用于构建上下文
        var chapterSvc = scope.ServiceProvider.GetRequiredService<IChapterService>();
        var chapters = await chapterSvc.GetProjectChaptersAsync(projectId);
        var nextOrder = chapters.Count == 0 ? 1 : chapters.Max(c => c.Order) + 1;
        var result = await CheckConsistencyAsync(projectId, nextOrder, chapterContent, CancellationToken.None);
        return result.consistent;
    }

    /// <summary>
    /// Asks the analysis route for a JSON verdict on the chapter against the memory context built
    /// for currentChapter. Every failure counts as consistent and returns (true, empty). That
    /// covers an unsuccessful or empty response, text without a parsable object, a root without
    /// "consistent", or a value that is not a boolean. A broken checker therefore never blocks a
    /// chapter.
    /// </summary>
    private async Task<(bool consistent, string issues)> CheckConsistencyAsync(
        Guid projectId, int currentChapter, string chapterContent, CancellationToken ct)
    {
        using var scope = _services.CreateScope();
        var contextMgr = scope.ServiceProvider.GetRequiredService<IContextMemoryManager>();
        var aiEngineMgr = scope.ServiceProvider.GetRequiredService<AIEngineManager>();

        var context = await contextMgr.BuildContextAsync(projectId, currentChapter);

        var systemPrompt = "你是一位小说编辑，负责检查相邻章节衔接、全局一致性和硬事实延续。重点检查：本章开头是否准确承接上一章最后发生的动作、对话、地点、时间和人物情绪；人物名称、性格、关系、时间线是否矛盾；联系方式、物品归属、承诺、秘密、伤病、身份暴露、地点权限等已发生事实是否被否认或遗忘。只回答 JSON 格式：{\"consistent\": true/false, \"issues\": [\"问题描述\"]}";

        // Context is cut to 5000 characters, keeping its first third and last two thirds, and the
        // chapter to its first 3500 characters, so text beyond that point is not checked.
        var userPrompt = $"=== 已有上下文（含上一章全文） ===\n{LimitReviewText(context, 5000)}\n\n" +
                         $"=== 待检查章节 ===\n{chapterContent[..Math.Min(3500, chapterContent.Length)]}";

        var request = new ChatRequest
        {
            SystemPrompt = systemPrompt,
            UserPrompt = userPrompt,
            Config = new AIModelConfig { Temperature = 0.3, MaxTokens = 1000 }
        };

        var response = await aiEngineMgr.ChatAsync("analysis", request, ct);
        if (!response.Success || string.IsNullOrEmpty(response.Content))
            return (true, string.Empty);

        // 解析 JSON 回复
        try
        {
            var json = ExtractJson(response.Content);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("consistent", out var consistentProp))
            {
                var issues = new List<string>();
                if (doc.RootElement.TryGetProperty("issues", out var issuesProp) && issuesProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var item in issuesProp.EnumerateArray())
                    {
                        var str = item.GetString();
                        if (!string.IsNullOrWhiteSpace(str)) issues.Add(str);
                    }
                }
                // Issues are joined with newlines into the text later passed to
                // ReviseChapterAsync; blank and null entries are dropped, and a non-string entry
                // throws and falls through to the default pass.
                return (consistentProp.GetBoolean(), string.Join("\n", issues));
            }
        }
        catch { }

        return (true, string.Empty); // 解析失败时默认通过
    }

    /// <summary>
    /// Succeeded tells the caller whether Content and Report may be used; Report is the readable
    /// summary shown in progress messages.
    /// </summary>
    private sealed record AiTraceReviewResult(string Content, string Report, bool Succeeded);

    /// <summary>
    /// One exact-text replacement suggested by the reviewer; Find must occur verbatim in the
    /// chapter for ApplyAiTracePatches to use it.
    /// </summary>
    private sealed record AiTracePatch(string Find, string Replace, string Reason);

    /// <summary>
    /// Runs up to three review levels. First comes one whole-chapter patch request. If that reply
    /// is unusable, per-segment requests follow. Last is a local rule report that changes nothing.
    /// A parsable whole-chapter reply ends the process even when it holds no patches. The segment
    /// pass runs only when the call failed or its JSON did not parse. Every return has Succeeded
    /// true.
    /// </summary>
    private async Task<AiTraceReviewResult> ReviewAndPolishChapterAsync(
        AIEngineManager aiEngineMgr,
        NovelProject project,
        int chapterOrder,
        string content,
        string context,
        string plotOutline,
        CancellationToken ct)
    {
        var request = BuildAiTracePatchReviewRequest(project, chapterOrder, content, context, plotOutline);
        // 自动适配 reasoning 开销
        var reasoningBudgetOverhead = aiEngineMgr.GetEngineConfigForTask("editing")?.ReasoningEffort switch
        {
            ReasoningEffort.Max    => 12000,
            ReasoningEffort.High   => 10000,
            ReasoningEffort.Medium => 8000,
            _                      => 1600
        };
        // The token limit is raised to the effort floor but never lowered: default effort gives
        // max(1600, 1600) = 1600, and Medium gives 8000.
        request.Config.MaxTokens = Math.Max(request.Config.MaxTokens, reasoningBudgetOverhead);
        var response = await aiEngineMgr.ChatAsync("editing", request, ct);
        if (response.Success && !string.IsNullOrWhiteSpace(response.Content) &&
            TryParseAiTracePatchReview(response.Content, out var overallReport, out var overallPatches))
        {
            var (patchedContent, appliedReport) = ApplyAiTracePatches(content, overallPatches);
            // The report joins the model's issue summary with what was actually applied, or with a
            // fixed note when every patch was rejected.
            var combinedReport = overallReport + "；" + (string.IsNullOrWhiteSpace(appliedReport) ? "未找到可安全应用的补丁，正文未改动。" : appliedReport);
            return new AiTraceReviewResult(patchedContent, combinedReport, true);
        }

        // 整体审查调用失败或没解析出补丁：退化为分段逐段审查，再用本地规则兜底
        var overallReason = response.Success ? "AI整体审查返回非JSON：" + CompactReviewReport(response.Content) : CompactReviewReport(response.Error ?? "AI审查未返回内容");
        // The reason holds a compacted copy of the unparsable reply, or the error text when the
        // call itself failed.
        ProgressChanged?.Invoke($"第 {chapterOrder} 章整体审查未通过（{overallReason}），正在分段逐段审查...", 0, chapterOrder);

        // 分段逐段审查（每段单独调用，都能输出补丁）
        var segmentPatches = await ReviewChapterBySegmentsAsync(aiEngineMgr, project, chapterOrder, content, ct);
        if (segmentPatches.Count > 0)
        {
            var (segmentPatchedContent, segmentAppliedReport) = ApplyAiTracePatches(content, segmentPatches);
            // Segment patches count only if at least one of them applies; otherwise the local
            // check runs.
            if (!string.IsNullOrWhiteSpace(segmentAppliedReport))
            {
                return new AiTraceReviewResult(segmentPatchedContent, "分段审查成功，" + segmentAppliedReport, true);
            }
        }
        // The local report only describes suspected traces; the content passed in is returned
        // untouched.
        var localFallback = BuildLocalAiTraceReport(content, project.HumanizationLevel);
        return new AiTraceReviewResult(content, $"AI审查失败：{overallReason}；分段审查未取得可用补丁；已改用本地检查：{localFallback}；正文未改动。", true);
    }

    /// <summary>
    /// 分段逐段审查：把章节切成小段，每段单独 AI 审查，拿补丁
    /// </summary>
    private async Task<List<AiTracePatch>> ReviewChapterBySegmentsAsync(
        AIEngineManager aiEngineMgr,
        NovelProject project,
        int chapterOrder,
        string content,
        CancellationToken ct)
    {
        var patches = new List<AiTracePatch>();

        // 每段约1200字，把章节切成多段
        var segments = SplitChapterForReview(content, 1200);
        // An empty or whitespace chapter gives no segments and therefore no patches.
        if (segments.Count == 0) return patches;

        for (int i = 0; i < segments.Count; i++)
        {
            // Segments are reviewed one at a time, in order, each with its own editing call and
            // the same cancellation token.
            ct.ThrowIfCancellationRequested();
            var segment = segments[i];
            var request = BuildSegmentReviewRequest(project, chapterOrder, i + 1, segments.Count, segment);

            // 自动适配 reasoning 开销
            var reasoningBudgetOverhead = aiEngineMgr.GetEngineConfigForTask("editing")?.ReasoningEffort switch
            {
                ReasoningEffort.Max    => 10000,
                ReasoningEffort.High   => 8000,
                ReasoningEffort.Medium => 6000,
                _                      => 900
            };
            request.Config.MaxTokens = Math.Max(request.Config.MaxTokens, reasoningBudgetOverhead);

            // Failed or unparsable segment replies are skipped without a message, and the issue
            // text of good replies is not used.
            var response = await aiEngineMgr.ChatAsync("editing", request, ct);
            if (response.Success && !string.IsNullOrWhiteSpace(response.Content) &&
                TryParseAiTracePatchReview(response.Content, out _, out var segPatches))
            {
                patches.AddRange(segPatches);
            }

            // 如果已经拿到足够的补丁，就停止继续审查
            if (patches.Count >= 4) break;
        }

        // The loop stops once four or more patches are collected, so later segments may go
        // unreviewed; one reply can push the total well past four, and ApplyAiTracePatches then
        // uses at most the first twelve.
        return patches;
    }

    /// <summary>
    /// Packs trimmed, non-empty lines into segments and closes a segment once it reaches
    /// segmentSize characters, so a segment can run over by one line and the last may be short.
    /// Example with size 1200: lines of 500, 500 and 400 characters give one segment of 1403
    /// characters, three lines plus newlines. Blank lines and indentation are dropped, so a find
    /// that spans two paragraphs may not match the original chapter text.
    /// </summary>
    private static List<string> SplitChapterForReview(string content, int segmentSize)
    {
        var segments = new List<string>();
        if (string.IsNullOrWhiteSpace(content)) return segments;

        var paragraphs = content.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var current = new System.Text.StringBuilder();

        foreach (var p in paragraphs)
        {
            current.Append(p).Append('\n');
            if (current.Length >= segmentSize)
            {
                segments.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0) segments.Add(current.ToString());

        return segments;
    }

    /// <summary>
    /// Uses the same reviewer system prompt as the whole-chapter review but sends only the segment,
    /// without context or plot guidance, with a 900-token base limit the caller may raise.
    /// </summary>
    private static ChatRequest BuildSegmentReviewRequest(
        NovelProject project,
        int chapterOrder,
        int segIndex,
        int segTotal,
        string segment)
    {
        var systemPrompt = BuildAiTracePatchReviewSystemPrompt(project);
        var userPrompt = $"=== 第{chapterOrder}章 第{segIndex}/{segTotal}段 ===\n{segment}\n\n只输出JSON，只审查本段，补丁的find必须能在本段原文中逐字找到。";

        return new ChatRequest
        {
            SystemPrompt = systemPrompt,
            UserPrompt = userPrompt,
            Config = new AIModelConfig { Temperature = 0.2, MaxTokens = 900 }
        };
    }

    /// <summary>
    /// Context, plot and chapter are each trimmed by LimitReviewText, so a chapter over 4500
    /// characters is reviewed as its first 1500 and last 3000 characters, and no patch can target
    /// the omitted middle.
    /// </summary>
    private static ChatRequest BuildAiTracePatchReviewRequest(
        NovelProject project,
        int chapterOrder,
        string content,
        string context,
        string plotOutline)
    {
        // 不把正文往审查 prompt 里挤太多：审查只需要章节正文本身，摘要部分只传必要背景
        var contextForReview = LimitReviewText(context, 1200);
        var plotForReview = LimitReviewText(plotOutline, 500);
        var cappedContent = LimitReviewText(content, 4500);
        var systemPrompt = BuildAiTracePatchReviewSystemPrompt(project);
        var userPrompt = $"=== 必要上下文摘要 ===\n{contextForReview}\n\n=== 本章情节指引摘要 ===\n{plotForReview}\n\n=== 第{chapterOrder}章待审查正文 ===\n{cappedContent}\n\n只输出JSON，不要输出修订正文。";
        return new ChatRequest
        {
            SystemPrompt = systemPrompt,
            UserPrompt = userPrompt,
            Config = new AIModelConfig { Temperature = 0.2, MaxTokens = 1600 }
        };
    }

    /// <summary>
    /// Assembles the reviewer instructions in this order: fixed checks, a 16-item must-fix list, a
    /// tolerance list when HumanizationLevel is not None, the JSON format line, and an extra check
    /// for Imitation projects. The limits stated to the model are find up to 80, replace up to 120
    /// and 12 patches. ApplyAiTracePatches enforces looser ones: find 4..120, replace up to 180,
    /// the first 12 patches.
    /// </summary>
    private static string BuildAiTracePatchReviewSystemPrompt(NovelProject project)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("你是小说章节AI痕迹审查员。只审查并给出少量精确替换补丁，不重写整章，不输出完整正文。");
        sb.AppendLine("重点检查（按致命程度排序）：1.立意先行/金句驱动（整段为某句台词服务） 2.人物声音同质化（身份低角色说文绉绉的话） 3.中心思想句压轴收尾 4.对仗工整的前后呼应 5.细节功能性过强（缺乏无功能私人化细节） 6.空泛比喻/机械心理/排比悬念/解释性旁白/结构对称/网文式开场。");
        sb.AppendLine("补丁规则：只给能在原文中逐字找到的短片段替换；每个find不超过80字；replace不超过120字；最多12条；不能补写新剧情，不能改变事实。");
        sb.AppendLine();
        sb.AppendLine("【高优先级必改清单（一旦出现就必须给出补丁，不可放过）】");
        sb.AppendLine("1) 俗套比喻黑名单：像压在心底的石头 / 像石头一样沉 / 像烧红的炭 / 像一盆冷水浇下来 / 像一条看不见的丝线 / 像一头蛰伏的巨兽 / 像活过来一样 / 像卡住的关节被强行掰开 / 像命运…… / 像宿命……。必须替换为用具物/动作/身体感受表达的具体写法。");
        sb.AppendLine("2) 意象重复：同一章内出现两次及以上相同核心意象（石头/炭/线/巨兽/光/影/门/锁/钥匙/风暴等），保留更贴合动作的一处，另一处替换为不同的具体意象。");
        sb.AppendLine("3) 排比悬念清单：形如'关于……关于……关于……也关于……' / '他需要一个答案（或解释、真相、选择……）。关于……'的结尾段或段末句子。必须改写为动作/对白/物件特写收束，不可保留逐条点名。");
        sb.AppendLine("4) 全知串联句式：'这些碎片（或线索……）在他脑子里转了一圈，最后拼成了一幅完整的图' / '所有线索都指向同一个方向' / '一切都对上了' / '一切都串起来了'。必须改写为带不确定语气（也许/可能/暂时看）或留一处疑点没合拢的写法。");
        sb.AppendLine("5) 强行钩子短句：'明天，XX。' / '真正的XX才刚开始。' / '他们不知道的是……' / '命运……' / '宿命……'。改写成自然收束，不用旁白喊悬念。");
        sb.AppendLine("6) 机械总结心理：'他感到一阵紧张/愤怒/不安' / '那一刻，他明白了' / '此刻，他终于懂了' / '某种……在他心里……升起' / '空气中弥漫着……的氛围'。替换为身体具体感受+动作细节。");
        sb.AppendLine("7) 探索线索全恰好模式：如果某段发现了一个东西，前后没有任何障碍描写（撬不开/模糊/挪位/夹层/被干扰），就在报告里标记这一段，给出一个小补丁：增加一句描写障碍或增加'先判断错了'的细节，不能一次找到。");
        sb.AppendLine("8) 解释性旁白点破潜台词：写人物眼神/表情/动作后紧跟'——不是……像是在……'或'像是怕……'或'像是在确认……'这类解释性补充。必须删掉解释部分，只保留动作本身（如把'眼神里带着一种说不上来的东西——不是怜悯，像是在确认我还在不在'替换为'她看了我一眼，目光在我脸上停了两秒'）。");
        sb.AppendLine("9) 每段金句收尾：如果连续 3 个以上段落都用意象精美句收束（如'指尖的温度和杯身一样热''月光边缘毛茸茸的'），必须把其中至少 2 处替换为平淡的动作承接或直接切场景的句子。全章最多保留 2 个意象收尾段。");
        sb.AppendLine("10) 结构过于对称（排练感）：如果一章里多次关心/对话/事件每次都配一句工整台词（如'搬个屋子的事''欢迎回家''不够了跟哥说'三次关心三次金句），必须把其中一次替换为'没接住'的写法（关心被岔开、话没说完被打断、动作做了一半停了）。");
        sb.AppendLine("11) 网文培训班式开场：开头用通感/意象铺垫气氛（如'蝉鸣像被晒化了，黏在梧桐叶上拖不动''阳光像碎玻璃一样铺了一地'），必须替换为直接从动作或对白切入的开场（如'林尘推开院门的时候，屋里灯已经灭了。'）。");
        sb.AppendLine("12) 立意先行/金句驱动（最致命）：如果发现整段场景都在为某句'可截图台词'服务（如放风筝场景全程铺垫'线断了才知道能飞多远''我永远是你的阵脚'），必须把那句中心台词替换为人物不会说的朴素话（如'别老惦记''该走就走'），或直接删掉让动作本身承载意义。检测：删掉那句漂亮话后整段是否失去意义？如果是，必须重写该段让动作和物件自己说话。");
        sb.AppendLine("13) 对仗工整的前后呼应：如果前文一句台词和后文一句台词形成工整对仗（如前文'线断了哥再给你买'对后文'线断了才知道能飞远'），必须把后一句替换为不工整的、错位的回应（如'风筝飞了就飞了'或沉默不接话）。");
        sb.AppendLine("14) 人物声音同质化（最致命）：如果发现身份低、受教育少、粗粝环境的角色说出文绉绉的话（如车间少年说'阵脚''羁绊''舍不得走的时候''有些地方不是不想来'），必须替换为符合其身份的口语（如'别磨叽''跑远点''该走就走''别老惦记'）。审查时必须对照人物身份检查每句对白——这个人会这么说吗？");
        sb.AppendLine("15) 中心思想句压轴：如果结尾出现点题句（如'他不是不知道，他只是不肯先开口''原来有些路只能一个人走'），必须替换为未完成的动作、被打断的对白、或具体物件特写，让情绪悬在那里不点破。");
        sb.AppendLine("16) 细节功能性过强：如果发现全章所有细节都为伏笔或主线服务（每个细节都有功能），必须在报告里标记，并建议在某处增加 1 个无功能的私人化记忆质块（如鞋底粘的泥、被磨圆的硬币、一口没吃完的东西）。补丁形式：在某个过渡段插入一句无功能细节描写。");
        sb.AppendLine();
        if (project.HumanizationLevel != HumanizationLevel.None)
        {
            var levelName = project.HumanizationLevel switch
            {
                HumanizationLevel.Mild => "轻度",
                HumanizationLevel.Moderate => "明显",
                HumanizationLevel.Extreme => "极端",
                _ => ""
            };
            sb.AppendLine($"【人类模式已开启（强度：{levelName}）——以下特征视为正常不完美，不是 AI 痕迹，不要打补丁】：");
            sb.AppendLine("- 口语冗余：对白中重复、打断、语气词（嗯……/那个……/老实说/你知道吗）、说错一半改口、话没说完被打断 → 允许，不要改。");
            sb.AppendLine("- 节奏不平衡：有的场景写得啰嗦、有的场景草草带过，叙述密度不均匀 → 允许，不要改。");
            sb.AppendLine("- 场景跳跃省略：过渡没写、赶路过程没交代、从A直接跳到C → 允许，不要改。");
            sb.AppendLine("- 无意义闲笔：一段文字与主线无关（写自行车铃/鸟/烟味） → 允许，不要改。");
            sb.AppendLine("- 细节稀疏：有些段落只写动作对白不加描写 → 允许，不要改。");
            // Levels are compared numerically, so any value at or above Extreme adds the
            // grammar-slip tolerance.
            if (project.HumanizationLevel >= HumanizationLevel.Extreme)
            {
                sb.AppendLine("- 极端模式下，小语法瑕疵或细节轻微不一致 → 允许，不要打补丁。");
            }
            sb.AppendLine("人类模式下，你只需要纠真正的 AI 痕迹（金句驱动/人物声音同质/点题压轴/对仗呼应/俗套比喻），不要把人类故意的不完美当成问题。");
            sb.AppendLine();
        }
        sb.AppendLine("只输出JSON，不要Markdown，不要解释。格式：{\"issues\":[\"问题1\"],\"patches\":[{\"find\":\"原文短片段\",\"replace\":\"替换文本\",\"reason\":\"原因\"}]}");
        if (project.Mode == CreationMode.Imitation) sb.AppendLine("仿写模式下还需检查是否误用了参考原文人物姓名、具体剧情或结局方向。");
        return sb.ToString();
    }

    /// <summary>
    /// Returns true whenever the extracted text parses and reading it does not throw, even with no
    /// issues or patches. A root that is not an object, or a non-string field, throws and gives
    /// false. Patches with a blank find are dropped, and a missing replace becomes an empty string,
    /// so that patch deletes its find. The report is a fixed line when no issues are listed.
    /// </summary>
    private static bool TryParseAiTracePatchReview(string raw, out string report, out List<AiTracePatch> patches)
    {
        report = string.Empty;
        patches = new List<AiTracePatch>();
        try
        {
            var json = ExtractJson(raw);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var issues = new List<string>();
            if (doc.RootElement.TryGetProperty("issues", out var issuesProp) && issuesProp.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in issuesProp.EnumerateArray())
                {
                    var str = item.GetString();
                    if (!string.IsNullOrWhiteSpace(str)) issues.Add(str);
                }
            }
            if (doc.RootElement.TryGetProperty("patches", out var patchesProp) && patchesProp.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in patchesProp.EnumerateArray())
                {
                    var find = item.TryGetProperty("find", out var findProp) ? findProp.GetString() ?? string.Empty : string.Empty;
                    var replace = item.TryGetProperty("replace", out var replaceProp) ? replaceProp.GetString() ?? string.Empty : string.Empty;
                    var patchReason = item.TryGetProperty("reason", out var reasonProp) ? reasonProp.GetString() ?? string.Empty : string.Empty;
                    if (!string.IsNullOrWhiteSpace(find))
                        patches.Add(new AiTracePatch(find, replace, patchReason));
                }
            }
            report = issues.Count == 0 ? "AI审查完成，未列出具体问题。" : CompactReviewReport(string.Join("\n", issues));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Applies at most the first 12 patches in order, each to the text produced by the ones before.
    /// A patch is skipped when its trimmed find is under 4 or over 120 characters. It is also
    /// skipped when its replace is over 180, when find is absent under ordinal comparison, or when
    /// replace counts more than twice find plus 40. An applied patch replaces every occurrence.
    /// </summary>
    private static (string Content, string AppliedReport) ApplyAiTracePatches(string content, List<AiTracePatch> patches)
    {
        var patched = content;
        var applied = new List<string>();
        foreach (var patch in patches.Take(12))
        {
            var find = patch.Find.Trim();
            var replace = patch.Replace.Trim();
            if (find.Length < 4 || find.Length > 120 || replace.Length > 180) continue;
            if (!patched.Contains(find, StringComparison.Ordinal)) continue;
            if (CountWords(replace) > CountWords(find) * 2 + 40) continue;
            patched = patched.Replace(find, replace, StringComparison.Ordinal);
            applied.Add(string.IsNullOrWhiteSpace(patch.Reason) ? $"替换“{CompactReviewReport(find)}”" : patch.Reason.Trim());
        }

        if (applied.Count == 0) return (content, string.Empty);
        // A growth cap rejects all patches together: a 3000-character chapter may reach at most
        // 3000 * 1.15 + 120 = 3570 counted characters. An empty applied report tells callers that
        // nothing changed, and only the first six reasons are listed.
        if (CountWords(patched) > CountWords(content) * 1.15 + 120)
        {
            return (content, "AI补丁会导致正文扩写过多，已拒绝应用。");
        }

        return (patched, "已应用AI补丁式修复：" + string.Join("；", applied.Take(6)) + "。");
    }

    /// <summary>
    /// 获取章节对应的情节节点指引
    /// </summary>
    private async Task<string> GetPlotOutlineForChapterAsync(
        IPlotService plotSvc, Guid projectId, int chapterOrder)
    {
        var sb = new System.Text.StringBuilder();

        // 找到覆盖此章节的情节节点（Chapter或Scene）
        var allNodes = await plotSvc.GetProjectPlotNodesAsync(projectId);
        // Chapter and Scene nodes match when the chapter lies in their inclusive
        // StartChapter..EndChapter range and are listed by Order; chapter 12 matches a node
        // covering 10..12 but not one covering 13..15.
        var matchingNodes = allNodes
            .Where(n => (n.Type == PlotNodeType.Chapter || n.Type == PlotNodeType.Scene))
            .Where(n => n.StartChapter <= chapterOrder && n.EndChapter >= chapterOrder)
            .OrderBy(n => n.Order)
            .ToList();

        // Acts are used only when no Chapter or Scene node covers the chapter, and every covering
        // act is listed; no match at all gives an empty string, which BuildChapterPrompt replaces
        // with a mode-based default.
        if (matchingNodes.Count == 0)
        {
            // 没有精确匹配，找覆盖此章节的Act
            var acts = allNodes.Where(n => n.Type == PlotNodeType.Act).ToList();
            foreach (var act in acts.Where(n => n.StartChapter <= chapterOrder && n.EndChapter >= chapterOrder))
            {
                sb.AppendLine($"【当前幕】{act.Title}：{act.Summary}");
                if (!string.IsNullOrEmpty(act.EmotionalTone))
                    sb.AppendLine($"情感基调：{act.EmotionalTone}");
                if (!string.IsNullOrEmpty(act.ConflictType))
                    sb.AppendLine($"冲突类型：{act.ConflictType}");
            }
        }
        else
        {
            foreach (var node in matchingNodes)
            {
                sb.AppendLine($"【情节节点】{node.Title}：{node.Summary}");
                if (!string.IsNullOrEmpty(node.SceneSetting))
                    sb.AppendLine($"场景：{node.SceneSetting}");
                if (!string.IsNullOrEmpty(node.EmotionalTone))
                    sb.AppendLine($"情感基调：{node.EmotionalTone}");
                if (!string.IsNullOrEmpty(node.ConflictType))
                    sb.AppendLine($"冲突：{node.ConflictType}");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// 本地规则检查AI痕迹：高频修辞、提示式悬念、短句密度、文绉绉台词、点题句
    /// </summary>
    private static string BuildLocalAiTraceReport(string content, HumanizationLevel humanizationLevel)
    {
        var issues = new List<string>();
        var abstractTerms = new[] { "命运", "宿命", "深渊", "潮水", "星光", "齿轮", "巨手", "灵魂", "黑暗", "光影", "裂缝", "仿佛", "某种" };
        // Each word list reports at most a few hits (five, then three, then two) in list order,
        // found by ordinal substring search.
        var hits = abstractTerms.Where(term => content.Contains(term, StringComparison.Ordinal)).Take(5).ToList();
        if (hits.Count > 0) issues.Add("疑似高频AI化修辞：" + string.Join("、", hits) + "。");
        if (content.Contains("他们不知道", StringComparison.Ordinal) || content.Contains("才刚刚开始", StringComparison.Ordinal))
            issues.Add("章末可能存在提示读者式悬念句，建议改成具体动作、发现或人物选择。");
        var shortSentenceCount = humanizationLevel >= HumanizationLevel.Moderate ? 14 : 10;
        // The short-sentence check runs only when some line ends with a full stop; it splits on
        // full stops and counts pieces under 18 characters among the first 20. Example: 12 such
        // pieces exceed the limit of 10 below Moderate, but not the 14 allowed from Moderate up.
        if (content.Contains("。\n", StringComparison.Ordinal))
        {
            var paragraphs = content.Split('。', StringSplitOptions.RemoveEmptyEntries);
            if (paragraphs.Take(20).Count(s => s.Length < 18) > shortSentenceCount) issues.Add("前段短句密度偏高，可适当合并为有因果层次的长句。");
        }
        // 人物声音同质化检测（文绉绉台词）
        var flowerySpeech = new[] { "阵脚", "羁绊", "缱绻", "执念", "释然", "舍不得走的时候", "该往前走的时候", "不是不想来，是不能常来" };
        var flowerHits = flowerySpeech.Where(term => content.Contains(term, StringComparison.Ordinal)).Take(3).ToList();
        if (flowerHits.Count > 0) issues.Add("疑似人物声音同质化（文绉绉台词）：" + string.Join("、", flowerHits) + "。建议替换为符合人物身份的口语。");
        // 中心思想句压轴检测
        var centralThemePatterns = new[] { "他不是不知道", "他只是不肯", "原来有些路", "不是A，而是", "不是……而是" };
        var themeHits = centralThemePatterns.Where(p => content.Contains(p, StringComparison.Ordinal)).Take(2).ToList();
        if (themeHits.Count > 0) issues.Add("疑似中心思想句压轴收尾：" + string.Join("、", themeHits) + "。建议改为未完成的动作或物件特写。");
        return issues.Count == 0 ? (humanizationLevel != HumanizationLevel.None ? $"本地规则未发现明显AI痕迹（人类模式{humanizationLevel}：故意不完美视为正常）；已保留原正文。" : "本地规则未发现明显AI痕迹；已保留原正文。") : string.Join("；", issues);
    }

    /// <summary>
    /// Keeps the first four non-blank lines with leading dashes, bullets, spaces and tabs removed,
    /// joins them with a full-width semicolon, and cuts the result to 260 characters plus "...".
    /// </summary>
    private static string CompactReviewReport(string report)
    {
        var lines = report.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim().TrimStart('-', '•', ' ', '\t'))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Take(4);
        var compact = string.Join("；", lines);
        return compact.Length > 260 ? compact[..260] + "..." : compact;
    }

    /// <summary>
    /// Keeps the first third and the last two thirds of the budget around an omission marker; blank
    /// text or text within maxChars is returned unchanged. Example with 8000: head 2666, tail 5334.
    /// The marker makes the result slightly longer than maxChars.
    /// </summary>
    private static string LimitReviewText(string text, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length <= maxChars) return text;
        var head = maxChars / 3;
        var tail = maxChars - head;
        return text[..head] + "\n\n……（中段为精简上下文已省略）……\n\n" + text[^tail..];
    }

    /// <summary>
    /// Ignores carriage returns and outer whitespace, so a reply that differs only in line endings
    /// or trailing space counts as unchanged.
    /// </summary>
    private static bool TextEqualsForReview(string before, string after)
    {
        static string Normalize(string value) => value.Replace("\r", string.Empty).Trim();
        return string.Equals(Normalize(before), Normalize(after), StringComparison.Ordinal);
    }

    /// <summary>
    /// Tries up to three draft requests: the full request streamed, a lighter streamed retry, then
    /// that retry as one non-streaming call. Only errors whose message matches the reasoning or
    /// stream keyword checks move on to the next stage. Any other exception propagates and fails
    /// the chapter. Once streaming is marked unreliable, a single non-streaming call is made with
    /// the original request.
    /// </summary>
    private async Task<string> GenerateChapterDraftAsync(AIEngineManager aiEngineMgr, ChatRequest request, int chapterOrder, CancellationToken ct)
    {
        // 已知当前模型/网关流式不可靠：直接非流式，省掉前两次 Token 与时间浪费
        if (_streamWritingMarkedUnreliable)
        {
            ProgressChanged?.Invoke($"第 {chapterOrder} 章检测到当前模型/网关流式不可靠，直接使用非流式生成（省Token）...", 0, chapterOrder);
            return await DraftWithNonStreamAsync(aiEngineMgr, request, chapterOrder, ct, markAsFallback: false);
        }

        bool usedNonStreamFallback = false;
        try
        {
            LogEngineConfigForDiag(aiEngineMgr, chapterOrder, "草稿第1次流式");
            var draft = await StreamChapterDraftAsync(aiEngineMgr, request, chapterOrder, ct);
            // Any successful streamed draft resets the streak, so only consecutive fallback
            // chapters count toward the threshold.
            MarkStreamReliable();
            return draft;
        }
        catch (InvalidOperationException ex) when (IsRecoverableReasoningFailure(ex.Message))
        {
            ProgressChanged?.Invoke($"第 {chapterOrder} 章模型只返回推理或输出耗尽，正在使用低耗上下文重试...（{ExtractFirstDiag(ex.Message)}）", 0, chapterOrder);
        }
        catch (Exception ex) when (IsRecoverableStreamError(ex.Message))
        {
            ProgressChanged?.Invoke($"第 {chapterOrder} 章流式响应异常，正在使用低耗上下文重试...（{ExtractFirstDiag(ex.Message)}）", 0, chapterOrder);
        }

        // The retry trims the system prompt to 6000 characters, caps temperature at 0.6, and
        // halves the token limit with a floor of 2000: 16384 becomes 8192, and 3000 becomes 2000.
        // Model, history, TopP and penalties carry over.
        var retryRequest = new ChatRequest
        {
            SystemPrompt = LimitReviewText(request.SystemPrompt, 6000) + "\n\n重要：低耗重试。不要输出推理、提纲、分析或说明，只输出章节标题和正文。",
            UserPrompt = request.UserPrompt + "\n\n请直接输出最终章节正文，不要输出 Markdown 代码块，不要先列分析。",
            History = request.History,
            Config = new AIModelConfig
            {
                Model = request.Config.Model,
                Temperature = Math.Min(0.6, request.Config.Temperature),
                MaxTokens = Math.Clamp(request.Config.MaxTokens / 2, 2000, Math.Max(2000, request.Config.MaxTokens)),
                TopP = request.Config.TopP,
                FrequencyPenalty = request.Config.FrequencyPenalty,
                PresencePenalty = request.Config.PresencePenalty
            }
        };
        try
        {
            LogEngineConfigForDiag(aiEngineMgr, chapterOrder, "草稿第2次低耗流式");
            var draft = await StreamChapterDraftAsync(aiEngineMgr, retryRequest, chapterOrder, ct);
            MarkStreamReliable();
            return draft;
        }
        catch (InvalidOperationException ex) when (IsRecoverableReasoningFailure(ex.Message))
        {
            ProgressChanged?.Invoke($"第 {chapterOrder} 章流式两次仍只返回推理，正在改用非流式（一次性）请求兜底...（{ExtractFirstDiag(ex.Message)}）", 0, chapterOrder);
            usedNonStreamFallback = true;
        }
        catch (Exception ex) when (IsRecoverableStreamError(ex.Message))
        {
            ProgressChanged?.Invoke($"第 {chapterOrder} 章流式两次解析失败，正在改用非流式（一次性）请求兜底...（{ExtractFirstDiag(ex.Message)}）", 0, chapterOrder);
            usedNonStreamFallback = true;
        }

        // 流式路线前两次失败 -> 非流式兜底（不依赖 SSE chunk，使用单次完整响应）
        LogEngineConfigForDiag(aiEngineMgr, chapterOrder, "草稿第3次非流式兜底");
        // Reaching this point means the second streamed attempt hit a recoverable error, so the
        // chapter is counted toward the fallback streak just below rather than inside
        // DraftWithNonStreamAsync.
        var fallbackDraft = await DraftWithNonStreamAsync(aiEngineMgr, retryRequest, chapterOrder, ct, markAsFallback: false);
        if (usedNonStreamFallback)
        {
            MarkStreamFallbackHappened(chapterOrder);
        }
        return fallbackDraft;
    }

    /// <summary>
    /// Reports the writing engine's name, provider, default model, URL (first 64 characters plus
    /// "...") and token limit as a progress message; a missing config sends nothing, and any
    /// exception is swallowed.
    /// </summary>
    private void LogEngineConfigForDiag(AIEngineManager aiEngineMgr, int chapterOrder, string stage)
    {
        try
        {
            var config = aiEngineMgr.GetEngineConfigForTask("writing");
            if (config is null)
            {
                return;
            }

            var url = config.ApiUrl ?? "(空)";
            if (url.Length > 64)
            {
                url = url.Substring(0, 64) + "...";
            }

            ProgressChanged?.Invoke($"[诊断] 第{chapterOrder}章 {stage}｜引擎={config.Name}｜Provider={config.Provider ?? "(空)"}｜DefaultModel={config.DefaultModel ?? "(空)"}｜ApiUrl={url}｜MaxTokens={config.MaxTokens}", 0, chapterOrder);
        }
        catch
        {
            // 诊断输出绝不能影响正常流程
        }
    }

    /// <summary>
    /// Returns the text from the first full-width opening parenthesis, where error messages carry
    /// their diagnostic suffix, up to 320 characters; without one, it returns the first 220
    /// characters; blank input gives an empty string.
    /// </summary>
    private static string ExtractFirstDiag(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        var idx = message.IndexOf('（');
        if (idx < 0)
        {
            // 没有 （diag=...） 后缀时，截前若干字符避免过长日志
            return message.Length > 220 ? message[..220] + "..." : message;
        }

        // 从首个 "（" 起抓取诊断后缀
        return message.Length - idx > 320 ? message.Substring(idx, 320) + "..." : message[idx..];
    }

    /// <summary>
    /// Sends one non-streaming writing request built on baseRequest with the system prompt trimmed
    /// to 5000 characters, temperature 0.55, and the token limit held to 2400..7200, so 8192
    /// becomes 7200. A failed or blank reply throws InvalidOperationException carrying the response
    /// error.
    /// </summary>
    private async Task<string> DraftWithNonStreamAsync(AIEngineManager aiEngineMgr, ChatRequest baseRequest, int chapterOrder, CancellationToken ct, bool markAsFallback)
    {
        var request = new ChatRequest
        {
            SystemPrompt = LimitReviewText(baseRequest.SystemPrompt, 5000) + "\n\n直接输出章节正文，不要输出任何分析推理、解释或前置说明。",
            UserPrompt = baseRequest.UserPrompt + "\n\n请直接输出完整章节正文，不要先写提纲或思考。",
            History = baseRequest.History,
            Config = new AIModelConfig
            {
                Model = baseRequest.Config.Model,
                Temperature = 0.55,
                MaxTokens = Math.Clamp(baseRequest.Config.MaxTokens, 2400, 7200),
                TopP = baseRequest.Config.TopP,
                FrequencyPenalty = baseRequest.Config.FrequencyPenalty,
                PresencePenalty = baseRequest.Config.PresencePenalty
            }
        };

        var response = await aiEngineMgr.ChatAsync("writing", request, ct);
        if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
        {
            throw new InvalidOperationException(!string.IsNullOrWhiteSpace(response.Error) ? response.Error : "非流式（一次性）请求也未返回正文");
        }

        // 一次性把正文按行输出到流式委托，界面可以看到进度（不依赖 chunk）
        var lines = response.Content.Replace("\r", string.Empty).Split('\n');
        // The full reply is replayed line by line through StreamingText, so listeners receive text
        // the same way as with streaming; each line gets its newline back, and the joined result
        // is trimmed at the end.
        var builder = new System.Text.StringBuilder();
        foreach (var raw in lines)
        {
            var line = raw + "\n";
            builder.Append(line);
            StreamingText?.Invoke(chapterOrder, line);
        }
        if (markAsFallback)
        {
            MarkStreamFallbackHappened(chapterOrder);
        }
        return builder.ToString().TrimEnd();
    }

    private void MarkStreamReliable()
    {
        _streamWritingFallbackStreak = 0;
    }

    /// <summary>
    /// Counts a chapter that needed the fallback. On reaching StreamFallbackThreshold it sets the
    /// unreliable flag and announces it once, and after that it returns at the top without
    /// counting.
    /// </summary>
    private void MarkStreamFallbackHappened(int chapterOrder)
    {
        if (_streamWritingMarkedUnreliable)
        {
            return;
        }

        _streamWritingFallbackStreak++;
        if (_streamWritingFallbackStreak >= StreamFallbackThreshold)
        {
            _streamWritingMarkedUnreliable = true;
            ProgressChanged?.Invoke($"已检测到当前模型/网关连续 {StreamFallbackThreshold} 章需要非流式兜底：从下一章起将直接使用非流式生成，跳过前两次流式尝试以节省Token与时间。", 0, chapterOrder);
        }
    }

    private static bool IsRecoverableStreamError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return false;
        }

        return error.Contains("SSE", StringComparison.OrdinalIgnoreCase)
            || error.Contains("parse", StringComparison.OrdinalIgnoreCase)
            || error.Contains("格式", StringComparison.OrdinalIgnoreCase)
            || error.Contains("响应", StringComparison.OrdinalIgnoreCase)
            || error.Contains("没有正文", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accumulates chunks while forwarding each one as it arrives; chunks forwarded before an
    /// exception are not retracted, so listeners may receive a partial draft followed by the
    /// retry's text.
    /// </summary>
    private async Task<string> StreamChapterDraftAsync(AIEngineManager aiEngineMgr, ChatRequest request, int chapterOrder, CancellationToken ct)
    {
        var contentBuilder = new System.Text.StringBuilder();
        await foreach (var chunk in aiEngineMgr.StreamChatAsync("writing", request, ct))
        {
            contentBuilder.Append(chunk);
            StreamingText?.Invoke(chapterOrder, chunk);
        }
        return contentBuilder.ToString();
    }

    /// <summary>
    /// Matches messages naming reasoning_content, or the Chinese words for reasoning, deep
    /// thinking, output quota or no body; the no-body word also appears in
    /// IsRecoverableStreamError, so the InvalidOperationException filter, checked first, takes such
    /// messages.
    /// </summary>
    private static bool IsRecoverableReasoningFailure(string? error)
    {
        return !string.IsNullOrWhiteSpace(error) &&
               (error.Contains("reasoning_content", StringComparison.OrdinalIgnoreCase) ||
                error.Contains("推理", StringComparison.OrdinalIgnoreCase) ||
                error.Contains("深度思考", StringComparison.OrdinalIgnoreCase) ||
                error.Contains("输出额度", StringComparison.OrdinalIgnoreCase) ||
                error.Contains("没有正文", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Context up to 8000 characters passes whole; longer context keeps its first 2666 and last
    /// 5334 characters.
    /// </summary>
    private static string BuildWritingContextForModel(string context)
    {
        if (string.IsNullOrWhiteSpace(context) || context.Length <= 8000)
        {
            return context;
        }

        // 自动写作必须给模型完整上下文，只在极长上下文时限制重复内容膨胀，避免把“尾部原文”截掉。
        return LimitReviewText(context, 8000);
    }


    /// <summary>构建系统提示词</summary>
    private static string BuildSystemPrompt(string stylePrompt, string context, NovelProject project)
    {
        // Sections are appended in a fixed order: role line, style, project writing prompt, memory
        // context, general rules, three anti-AI rule groups, optional humanization rules, the
        // phrase blacklist, mode rules and the title format.
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("你是一位专业的小说作家，正在创作一部连载小说。");
        sb.AppendLine();

        // 风格设定
        if (!string.IsNullOrEmpty(stylePrompt))
        {
            sb.AppendLine(stylePrompt);
            sb.AppendLine();
        }

        // 创作要求
        if (!string.IsNullOrWhiteSpace(project.WritingPrompt))
        {
            sb.AppendLine("【创作要求】");
            sb.AppendLine(project.WritingPrompt);
            sb.AppendLine();
        }

        // ═══ 完整上下文（核心创作基础）═══
        sb.AppendLine(context);

        // ═══ 写作要求 ═══
        sb.AppendLine("【写作要求】");
        // The target shown to the model is the raw WordsPerChapter value, not the 800..3500 value
        // used for token budgets and the too-short test.
        sb.AppendLine($"- 本章目标字数：约{project.WordsPerChapter}字");
        sb.AppendLine("- 写作前先建立前文事实账本：人物是否互留联系方式、物品/线索在谁手里、承诺与约定、伤病状态、秘密暴露程度、时间地点和在场人物。正文不得否认这些已发生事实");
        sb.AppendLine("- 避免AI腔：不要把每个情绪都写成宏大隐喻，不要频繁使用'仿佛/像是/某种/命运/宿命/深处/光影/裂缝'一类空泛修辞，不要用总结式金句收束段落");
        sb.AppendLine("- 多写具体行动、可感知细节、人物真实反应和有信息量的对白；修辞只在关键处使用，宁可克制，不要堆叠");
        sb.AppendLine();
        sb.AppendLine("【反 AI 痕迹强制约束（必须逐条遵守，宁可少写也不要违反）】");
        sb.AppendLine("- 比喻与意象：全章使用'像/如/似/仿佛/宛如'的比喻不得超过 3 处；同一章内绝对不允许用两次相同意象（如同时写'像压在心底的石头'和'像石头一样沉'）；禁止以下俗套比喻组合：像烧红的炭/像压在心底的石头/像一块大石落地/像一盆冷水浇下来/像一条看不见的线/像一头蛰伏的巨兽/像卡住的关节被掰开/像活过来一样。如果需要比喻，用具物代替抽象氛围（例如：用'被褥吸了潮气变沉'代替'心像石头一样沉'）。");
        sb.AppendLine("- 探索与发现章节（找线索、找密室、读信件、对令牌）的'恰好'不得超过 2 处；必须让主角至少遇到 2 处障碍（例如：石板撬不动需要换工具、石板下有夹层需要先解机关、信件字迹被水浸模糊一半认不出、路线图缺一角需要和另一张对、令牌上的字被磨损需要慢慢辨认），主角不能一次尝试就全部收齐线索。");
        sb.AppendLine("- 章末收束绝对禁止'排比悬念清单'。不要写任何形如'他需要一个答案。关于A、关于B、关于C、也关于D。'或'关于……关于……关于……'的逐条点名式悬念结尾。章末必须停在一个具体的场景动作、人物对白的半句话、物件特写或未完成的身体动作上，让读者自己意识到悬念，而不是替他数一遍。");
        sb.AppendLine("- 结构禁止直线模板化（发现→探索→收获→串联→决断）。每章必须插入至少 1 处'插曲/意外/干扰'（例如：被人看到需要躲藏、中途有人闯入、线索被另一个角色碰过、物品位置比预想挪过、心里担心另一件事打断思考），用插曲破坏 AI 的'探索即收获'顺滑感。");
        sb.AppendLine("- 线索串联禁止'全知式拼图'。不要写'这些碎片在他脑子里转了一圈，最后拼成了一幅完整的图'或'所有线索都指向同一个方向'这类句式。主角串联线索时，至少必须出现 1 次'不确定/也许/可能/暂时不能断言'语气的判断，或者出现 1 次他的判断和实际线索对不上（例如他先以为是 A，后来发现其实是 B），或者留一个他也无法马上解释的疑点不强行合拢。");
        sb.AppendLine("- 心理描写禁止机械总结。不要写'他感到一阵紧张/愤怒/不安'这类总括式心理分析；把情绪翻译成身体具体感受（手握紧、肩紧、呼吸停半拍、喉咙发干、指甲掐进掌心）+ 具体动作（把东西放重了、转头慢了、说这句话时声音变了）。不要在结尾专门来一段'他需要答案'的总结。");
        sb.AppendLine("- 结尾绝对不要用短句子强行钩子。不要写：明天，青龙山。/他不知道的是……/真正的风暴才刚开始。/命运已经……/他们并不知道……。结尾的悬念要用动作、对白、物件呈现，不用旁白直接喊。");
        sb.AppendLine("- 对白、动作、场景永远优于心理分析。能用一句对白、一个小动作、一个细节说明的，就不用一段心理活动总结。");
        sb.AppendLine();
        sb.AppendLine("【反 AI 痕迹强制约束·第二组（潜台词与结构，极重要）】");
        sb.AppendLine("- 禁止解释性旁白点破潜台词。写人物眼神、表情、动作时，不要紧接着用旁白解释它的含义。例如不要写'眼神里带着一种说不上来的东西——不是怜悯，像是在确认我还在不在'，这种'说不上来又偏要说出来'的写法是典型 AI 腔。正确做法：只写动作本身（'她看了我一眼，目光在我脸上停了两秒'），让读者自己感受潜台词，不要替读者翻译。'像是怕我认不出来''像是在确认什么'这类'像是在……'的解释性补充一律删掉。");
        sb.AppendLine("- 禁止每段末句都打磨'金句收尾'。不要每个段落都用一个意象精美的句子收束（如'指尖的温度和杯身一样热''月光……边缘毛茸茸的'）。段落结尾可以是平淡的动作承接、未说完的话、一个中断的念头、甚至直接切到下一场景。全章允许最多 2 个段落用意象收尾，其余必须用朴素的动作或对白过渡。");
        sb.AppendLine("- 禁止结构过于对称（排练感）。如果一章里写了多次关心/对话/事件，不要每次都配一句可截图的台词、每次都工整呼应。真人写作至少有一次'没接住'——对话没接上、关心被岔开、情绪没到位、动作做了一半停了。故意写一次'不完美'的互动来打破对称。");
        sb.AppendLine("- 禁止'网文培训班式'开场。不要用通感/意象开篇（如'蝉鸣像被晒化了，黏在梧桐叶上拖不动''阳光像碎玻璃一样铺了一地'），这是 AI 训练语料里最常见的开法。开头应该直接从动作、对白或事件切入（如'林尘推开院门的时候，屋里灯已经灭了。'或'\"你来了。\"苏晴没回头。'），不要用意象铺垫气氛开场。");
        sb.AppendLine();
        sb.AppendLine("【反 AI 痕迹强制约束·第三组（金句驱动与人物声音，最致命，必须遵守）】");
        sb.AppendLine("- 禁止立意先行/金句驱动。不要先想好一句'可截图台词'（如'线断了才知道能飞多远''我永远是你的阵脚'），再让场景、道具、情节往这句话上靠。场景里的物件要有自己的生命，不是为某句台词做铺垫的道具。自检：如果删掉那段漂亮话，整段就没了意义，说明这段是'为中心思想服务'的 AI 骨架，必须重写让动作和物件本身承载意义。");
        sb.AppendLine("- 禁止对仗工整的前后呼应。不要让前文一句台词和后文一句台词形成工整对仗（如前文'线断了哥再给你买'对后文'线断了才知道能飞远'）。真人写作的前后呼应是模糊的、错位的、甚至是没呼应上的，不是修辞练习。");
        sb.AppendLine("- 人物声音必须异质化，这是最致命的 AI 指纹。每个角色说话的口吻必须严格符合其身份、教育、成长环境，绝对不能都是'有文化的抒情叙述者'。一个车间长大的少年不会说'阵脚''羁绊''舍不得走的时候''有些地方不是不想来'这类文绉绉的词，他只会说'跑远点''别老惦记''该走就走''别磨叽'。写每句对白前先问：这个人读过几年书？会把什么词挂嘴边？会不会用书面语？如果让叙述者替人物说出他不会说的漂亮话，就是 AI 味最浓的地方。");
        sb.AppendLine("- 禁止中心思想句压轴收尾。结尾绝对不要出现点题句（如'他不是不知道，他只是不肯先开口''原来有些路只能一个人走'）。结尾应该是未完成的动作、被打断的对白、一个具体物件的特写、或者人物做了一个没解释原因的决定，让情绪悬在那里，不要替读者总结中心思想。");
        sb.AppendLine("- 细节的功能性必须低于真实性。不要让每个细节都为情感主线或伏笔服务（如'许姗写过字'当伏笔、'夹层日记'当钩子，全都为主线服务）。全章至少要有 2 处无功能、私人化的记忆质块（如一口没吃的鸡蛋羹、卷边的作业本、被磨圆的硬币、鞋底粘的泥），这些细节不推动情节、不埋伏笔、不点题，只让人物有重量。当'细节为立意服务'的密度压倒'细节为真实服务'时，就是 AI 的领地。");
        sb.AppendLine("- 抒情高潮段要特别克制。AI 味最难压住的地方是情绪最浓的段落——写到亲情、离别、和解时，最容易手痒写金句、写对仗、写点题句。这些段落必须用具体动作和不完美对白承载，不要用修辞升华。越想抒情的地方，越要写具体物件和身体感受。");
        if (project.HumanizationLevel != HumanizationLevel.None)
        {
            var level = project.HumanizationLevel;
            var density = level switch
            {
                HumanizationLevel.Mild => "轻度：10-15% 段落带不完美痕迹",
                HumanizationLevel.Moderate => "明显：20-30% 段落带不完美痕迹",
                HumanizationLevel.Extreme => "极端：30-50% 段落带不完美痕迹",
                _ => string.Empty
            };
            // Skip-paragraph minimums are 2, 4, or 6 for Extreme and any other value. Several
            // other counts use the enum's numeric value directly. Levels from Moderate up raise
            // the pacing and viewpoint counts from 1 to 2.
            var minSkipParas = level switch
            {
                HumanizationLevel.Mild => 2,
                HumanizationLevel.Moderate => 4,
                _ => 6
            };
            sb.AppendLine();
            sb.AppendLine($"【人类模式·模拟真人写作不完美（当前强度：{density}）】");
            sb.AppendLine($"- 故意稀疏化细节密度：每章至少 {minSkipParas} 个段落只做最少交代（只写动作+对白），不要描写气氛、不要加意象、不要写比喻，像人类在赶着推进情节时懒得展开。这些段落要和饱满细节的段落交替出现，制造密度起伏，不可均匀。");
            sb.AppendLine($"- 故意场景跳跃/省略：全章至少 {(int)level} 处省略过渡描写，从动作A直接跳到动作C，不写中间过程B。例如：说完话，下一句直接到了街上；吃完午饭，下一句直接坐到了车站长椅。读者自己脑补中间赶路的过程，不要面面俱到。");
            sb.AppendLine($"- 故意口语啰嗦冗余：对白里至少 {(int)level + 1} 处加入真人式口语冗余——重复半句话（\"我是说……我是说你别多想\"）、被自己打断（\"这个……算了，不说了\"）、多余的语气词（\"嗯……那个……我走了啊\"）、没营养的口头语（\"说真的\"\"老实说\"\"你知道吗\"——不要每句都用，只在 {(int)level + 1} 处用就行）。");
            sb.AppendLine($"- 故意不完美对白：至少 {(int)level} 处人物对白说错一半改口、或者话没说完被打断、或者说完了才发现说错了补一句。不要让每句对白都准确、完整、到位。真人说话不会句句像台词。");
            sb.AppendLine($"- 故意叙事节奏不平衡：{(level >= HumanizationLevel.Moderate ? 2 : 1)} 个场景写得很啰嗦（重复描写同一件小事多次、或人物犹豫半天不动），同时另 {(level >= HumanizationLevel.Moderate ? 2 : 1)} 个应该展开的场景只草草几句带过。节奏不能平——AI最爱每段信息量均匀。");
            sb.AppendLine($"- 故意叙述视角小漂移：至少 {(level >= HumanizationLevel.Moderate ? 2 : 1)} 处，叙述者突然多说了一句主角不该知道的信息，或者漏写了一个主角应该知道的信息，让视角不是严丝合缝的第一/第三人称限制。真人写作经常控制不好视角边界。");
            if (level >= HumanizationLevel.Extreme)
            {
                sb.AppendLine("- 极端模式附加：允许 1-2 处小语法瑕疵（比如少一个主语、少一个时间状语、或者一句话没完就切场景），允许 1 处前后细节轻微不一致（比如上一段说桌上有 3 个茶杯，下一段说只有 2 个，不解释——真人初稿就是有这些小漏洞，最后改稿才会改过来）。");
                sb.AppendLine("- 极端模式附加：全章必须有 1 段完全没有意义的闲笔——比如突然写了半段楼下的自行车铃、窗外一只鸟、厨房飘来一股烟味，这段和本章情节主线没有任何关系。真人写作经常有'走笔'，想到什么随手写上。");
            }
        }
        sb.AppendLine();
        sb.AppendLine("【禁止句式黑名单（本章正文一处也不可出现）】");
        sb.AppendLine("- 悬念清单式：关于……关于……关于……也关于…… / 他需要一个答案（或解释、真相、选择……）。关于……");
        sb.AppendLine("- 全知拼图式：这些碎片（或线索……）在他脑子里转了一圈，最后拼成了一幅完整的图 / 所有线索都指向同一个方向 / 一切都对上了 / 一切都串起来了");
        sb.AppendLine("- 强钩子短句式：明天，XX。 / 真正的XX才刚开始。 / 他们不知道的是…… / 命运……");
        sb.AppendLine("- 俗套比喻式：像压在心底的石头 / 像石头一样沉 / 像烧红的炭 / 像一盆冷水 / 像一条看不见的丝线 / 像蛰伏的巨兽 / 像活过来一样");
        sb.AppendLine("- 机械总结式：那一刻，他明白了。 / 此刻，他终于懂了。 / 某种……在他心里……升起。 / 空气中弥漫着……的氛围。");
        sb.AppendLine("- 中心思想句压轴式：他不是不知道，他只是不肯先开口。 / 原来有些路只能一个人走。 / 不是不想来，是不能常来。 / 不是A，而是B。");
        sb.AppendLine("- 文绉绉台词式（身份不符）：阵脚 / 羁绊 / 释然 / 缱绻 / 执念 / 舍不得走的时候 / 该往前走的时候（这些词只适合叙述者用，不适合车间少年/底层角色/受教育少的人物的对白）。");

        // 仿写/续写模式的特殊指导
        if (project.Mode == CreationMode.Imitation)
        {
            // Only Imitation gets the new-story rules; Original and Continuation projects both get
            // the rules for picking up at the end of the previous chapter.
            sb.AppendLine("- 【最重要】使用上下文中【人物图谱】里的角色和【情节架构】中的剧情大纲来创作");
            sb.AppendLine("- 【最重要】严禁使用参考原文中的人物姓名、具体剧情或未完成事件，这是全新故事");
            sb.AppendLine("- 学习参考原文的文风、叙事节奏、对话习惯和情感表达方式，但内容是全新的");
        }
        else
        {
            sb.AppendLine("- 【最重要】先完整阅读上下文中的上一章全文，再从上一章最后一个动作、对话和未完成事件自然续写");
            sb.AppendLine("- 【最重要】本章发生的事情必须是上一章情节的自然延续，不可跳跃或另起炉灶");
        }

        sb.AppendLine("- 人物性格、说话方式、行为动机必须与已有章节保持一致");
        sb.AppendLine("- 如果前文已经发生过A给B发消息、交换电话/微信、拿到钥匙/文件/武器、知道某个秘密等事实，后文必须承认该事实，不能再写成不知道、没有、未发生");
        sb.AppendLine("- 每个场景都要推动情节发展，不可原地踏步或重复已发生的事");
        sb.AppendLine("- 章末要留下情节推进或未完成动作，但不要每章都硬塞一句显眼钩子；避免'他们不知道/命运已经/真正的风暴才刚开始'这类AI式悬念句");
        sb.AppendLine("- 必须模仿参考文风的句法长度：不要只写短句。每个重要场景至少安排2-4个有层次的长句，用逗号、顿号、分号承载观察、因果、转折和人物判断；长句必须有具体信息，不要写成空泛抒情");
        sb.AppendLine("- 长句写法示例方向：先写人物动作或场景物件，再接人物判断、利害关系或未说出口的顾虑，最后落到一个具体动作、物件或话语上；不要把复杂心理拆成一串同质短句");
        sb.AppendLine("- 如果有伏笔需要在本章回收，请务必呼应前文埋下的伏笔");
        sb.AppendLine("- 保持与已有章节完全一致的叙述风格和人称视角");

        // 输出格式指导
        sb.AppendLine("- 输出格式：第一行为章节标题，必须包含「章号 + 空格 + 标题名」三部分，标题名不可省略");
        // ParseChapterContent reads this first line; its regex also accepts Arabic numerals, the
        // units 节, 回, 卷 and 部, and a colon or dash after the number.
        sb.AppendLine("  格式：「第中文数字章 标题名」，不加书名号、不加##、不加『标题：』前缀");
        sb.AppendLine("  正确示例：第八十九章 未干的纸");
        sb.AppendLine("  正确示例：第九十五章 渗进绢里的蓝");
        sb.AppendLine("  错误示例（禁止）：第89章 第八十九章 第十七夜 / ## 第八十九章 / 标题：第十七夜 / 第89章 第十七夜");
        sb.AppendLine("  严重错误（禁止）：只写「第九十五章」不给标题名——每一章都必须有标题名，不能只写章号");
        sb.AppendLine("  严重错误（禁止）：只写「第95章 第九十五章」（阿拉伯章号+中文章号重复）不给标题名");
        sb.AppendLine("  严重错误（禁止）：把章号和标题名分两行写——必须写在同一行，用空格分隔");
        sb.AppendLine("  标题名要求：2~12个汉字，能概括本章核心场景/物件/情绪，不要用泛词（如『新的一天』『继续前进』）");

        return sb.ToString();
    }

    /// <summary>构建章节生成提示</summary>
    private static string BuildChapterPrompt(NovelProject project, int chapterOrder, string plotOutline)
    {
        // The chapter number appears both as ChineseNumber.ToChinese text and as the plain
        // integer.
        var chapterNoInChinese = ChineseNumber.ToChinese(chapterOrder);

        var sb = new System.Text.StringBuilder();

        sb.AppendLine($"请撰写《{project.Title}》第{chapterNoInChinese}章（第{chapterOrder}章，内部编号）。");
        sb.AppendLine();

        // 开头要求：强制自检
        sb.AppendLine("【开写前自检（内部执行，不输出）】");
        sb.AppendLine("- 先核对上下文中的事实账本和上一章结尾状态，再写正文");
        sb.AppendLine("- 若要改变联系方式、物品归属、关系状态、时间地点或人物认知，必须在正文中写出原因和过渡");
        sb.AppendLine("- 反AI自检：比喻≤3处且意象不重复；探索章节至少2处障碍不'恰好'全中；结尾不用排比悬念清单；结构至少1处插曲意外；线索串联至少1次不确定语气或错误判断；以上黑名单句式一条都不可出现");
        sb.AppendLine("- 不要输出自检过程，只输出最终章节");
        sb.AppendLine();

        // 情节指引
        sb.AppendLine("【本章情节指引】");
        // An empty outline is replaced by a default that asks Imitation projects to follow the
        // plot architecture and every other mode to continue the story.
        sb.AppendLine(string.IsNullOrEmpty(plotOutline)
            ? (project.Mode == CreationMode.Imitation
                ? "按照上下文中【情节架构】的大纲推进新故事。"
                : "根据上下文中已有的故事走向和人物状态，自然地延续剧情。")
            : plotOutline);
        sb.AppendLine();

        // 风格强调
        if (project.Mode == CreationMode.Imitation)
        {
            sb.AppendLine("【仿写要求】");
            sb.AppendLine("- 使用上下文【人物图谱】中的角色，严禁使用参考原文中的任何人物姓名");
            sb.AppendLine("- 按照【情节架构】中的大纲创作全新剧情，不要延续参考原文的剧情");
            sb.AppendLine("- 学习参考原文的文风和叙事节奏，但故事内容必须是全新的");
        }
        else
        {
            sb.AppendLine("【续写要求】");
            sb.AppendLine("- 仔细阅读上方上下文中的【上一章全文】，本章第一段必须接住上一章最后的动作、对话、地点、时间和人物情绪");
            sb.AppendLine("- 参考【近期记忆】中各章摘要，确保本章剧情是前文的自然延续");
            sb.AppendLine("- 如果上下文中有【待回收伏笔】，在合适的时机自然地呼应");
        }

        sb.AppendLine("- 保持与已有章节完全一致的叙述风格、人称视角和语言习惯");
        sb.AppendLine("- 章末收束要自然：可以停在行动、发现、对话余波或人物选择上，不要用模板化旁白强行制造悬念");
        sb.AppendLine("- 不要把正文写成均匀短句。每个主要场景至少写2-4个结构清晰的长句，用来呈现观察、因果、利益关系、心理转折和环境压力；短句只用于动作落点、对白停顿或节奏收束");
        sb.AppendLine("- 长句必须落在具体内容上：人物动作、物件状态、场景细节、对话潜台词、现实利害；禁止只用长句堆抽象情绪或漂亮比喻");
        sb.AppendLine();
        sb.AppendLine("请直接输出章节内容，不要加任何额外说明。");

        return sb.ToString();
    }

    /// <summary>
    /// 解析生成的章节内容，标题统一规范为"第N章 标题"：
    ///   1) 首行以「第N章/节/回/卷/部」开头 → 取其后的标题名；标题名缺失时从正文前几行找独立短标题，找不到则用正文首段生成
    ///   2) 首行为不含句末标点的短文本（不超过 40 字） → 视为 AI 遗漏前缀的纯标题
    ///   3) 首行为叙事段落 → 用正文首段前若干字生成标题，全文作为正文
    /// 解析后正文为空时保留清洗后的全文。
    /// </summary>
    private static (string Title, string Content) ParseChapterContent(string raw, int chapterOrder)
    {
        // A blank draft yields a prefix-only title and an empty body, which GenerateChapterAsync
        // then treats as too short.
        if (string.IsNullOrWhiteSpace(raw))
            return (BuildChapterTitle(chapterOrder, ""), string.Empty);

        // Every line is trimmed and loses its leading # marks, and runs of three or more newlines
        // shrink to two, so at most one blank line separates paragraphs.
        static string CleanParagraphs(string text)
        {
            // 统一换行，去除每行行首的 Markdown # 标题符号，并折叠连续空行
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                while (line.StartsWith('#')) line = line[1..].TrimStart();
                lines[i] = line;
            }
            text = string.Join("\n", lines);
            while (text.Contains("\n\n\n"))
                text = text.Replace("\n\n\n", "\n\n");
            return text.Trim();
        }

        // 本地回退标题生成：用首段正文首若干字符组成标题。
        // 规则：找首行之后第一段不少于 10 字的正文 → 截取前 12 个字母/数字字符 → 不足 8 字时只保留章号。
        static string BuildFallbackTitleFromContent(string[] allLines, int order)
        {
            // Example: the line "林尘推开院门的时候，屋里灯已经灭了。" yields 9 letters before the comma, which
            // meets the minimum of 8, so the title is the prefix plus those 9 characters; a clause
            // such as "他说" is too short and leaves the prefix alone.
            var candidate = allLines.Skip(1).FirstOrDefault(l => l.Trim().Length >= 10);
            if (!string.IsNullOrEmpty(candidate))
            {
                var sb = new System.Text.StringBuilder(16);
                var s = candidate.Trim();
                for (var i = 0; i < s.Length; i++)
                {
                    var ch = s[i];
                    if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-' && ch != ' ')
                        break;
                    if (ch != ' ') sb.Append(ch);
                    if (sb.Length >= 12) break;
                }
                var first = sb.ToString().Trim();
                if (first.Length >= 8)
                {
                    first = first.Substring(0, Math.Min(first.Length, 12));
                    if (first.Length >= 8)
                        return ChineseNumber.ToChapterPrefix(order, "章") + " " + first;
                }
            }
            return ChineseNumber.ToChapterPrefix(order, "章");
        }

        var normalized = CleanParagraphs(raw);
        if (string.IsNullOrEmpty(normalized))
            return (BuildChapterTitle(chapterOrder, ""), string.Empty);

        // Blank lines are dropped here, so the indices used below count non-blank lines only.
        var allLines = normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (allLines.Length == 0)
            return (BuildChapterTitle(chapterOrder, ""), normalized);

        var firstLine = allLines[0].Trim();
        // The number group accepts Chinese numerals and digits but is not used afterwards; for
        // chapter 90, a first line "第89章：雨夜" yields the tail "雨夜" and a title built on 90.
        var titleMatch = System.Text.RegularExpressions.Regex.Match(
            firstLine,
            @"^\s*第\s*(?<num>[一二三四五六七八九十百千万零〇两\d]+)\s*[章节回卷部]\s*[:：\-\s]*\s*(?<title>.*)$",
            System.Text.RegularExpressions.RegexOptions.Singleline);

        if (titleMatch.Success)
        {
            // 抽取原文标题行里的标题部分（去除"第N章"等前缀），规范化为 "第N章 标题"
            var rawTitleTail = titleMatch.Groups["title"].Value.Trim();
            // The tail counts as missing when it is empty, only the unit character, one character
            // long, or cut below two characters by ChineseNumber.StripChapterPrefix.
            var trimmedTail = ChineseNumber.StripChapterPrefix(rawTitleTail, "章节回卷部");

            // 首行 AI 只写了「第N章」编号、标题名为空或过短，说明 AI 漏写了标题名，
            // 从正文内抽取短标题行或自动生成候选
            if (string.IsNullOrEmpty(rawTitleTail)
                || rawTitleTail == "章"
                || rawTitleTail.Length < 2
                || string.IsNullOrEmpty(trimmedTail)
                || trimmedTail.Length < 2)
            {
                // 路径 A：从正文内抽取独立一行的短标题（位于首行后 1~3 行内）
                var tailDerivedTitle = TryExtractTitleFromBodyLine(allLines);
                // Example: lines "第九十五章", "未干的纸", "她推门进来，……" — the second line passes the length
                // and punctuation tests and, unless prefix stripping shortens it, becomes the
                // title, with the body starting at the third line.
                if (tailDerivedTitle.HasValue)
                {
                    var (tailTitle, contentStartIndex) = tailDerivedTitle.Value;
                    var chosenTitle = BuildChapterTitle(chapterOrder, tailTitle);
                    var contentAssemble = contentStartIndex >= allLines.Length
                        ? normalized
                        : CleanParagraphs(string.Join("\n", allLines.Skip(contentStartIndex)));
                    return (chosenTitle, string.IsNullOrWhiteSpace(contentAssemble) ? normalized : contentAssemble);
                }
                else
                {
                    // 路径 B：标题缺失，自动生成候选标题（正文首段首词），不输出空标题
                    var autoTitle = BuildFallbackTitleFromContent(allLines, chapterOrder);
                    // Without a usable title line, the body starts right after the number-only
                    // first line.
                    var contentStartIndex = 1;
                    var contentAssemble = allLines.Length <= contentStartIndex
                        ? normalized
                        : CleanParagraphs(string.Join("\n", allLines.Skip(contentStartIndex)));
                    return (autoTitle, string.IsNullOrWhiteSpace(contentAssemble) ? normalized : contentAssemble);
                }
            }

            // 首行有自己正常的标题（N章+一定长度的非空标题）
            var title = BuildChapterTitle(chapterOrder, rawTitleTail);
            // The unmodified tail goes to BuildChapterTitle, which strips prefixes again; every
            // branch falls back to the whole normalized text if the body would be blank.
            var contentLines = allLines.Skip(1).ToList();
            var contentText = contentLines.Count == 0 ? normalized : CleanParagraphs(string.Join("\n", contentLines));
            return (title, string.IsNullOrWhiteSpace(contentText) ? normalized : contentText);
        }
        else if (firstLine.Length <= 40 && !firstLine.Contains('。') && !firstLine.Contains('！') &&
                 !firstLine.Contains('？') && !firstLine.Contains('，'))
        {
            // 首行是短语且无标点，视为纯标题
            var title = BuildChapterTitle(chapterOrder, firstLine);
            // A first line of at most 40 characters without a full stop, exclamation mark,
            // question mark or comma counts as a bare title; a first line of dialogue ending in a
            // full stop is treated as prose.
            var contentLines = allLines.Skip(1).ToList();
            var contentText = contentLines.Count == 0 ? normalized : CleanParagraphs(string.Join("\n", contentLines));
            return (title, string.IsNullOrWhiteSpace(contentText) ? normalized : contentText);
        }

        // 首行不是标题格式（叙事段落或其他非标题形态）
        // → 用正文首段前若干字生成章节标题，全文作为正文
        var derivedTitle = BuildFallbackTitleFromContent(allLines, chapterOrder);
        // For a prose first line nothing is removed from the body; the title comes from the first
        // later line with at least 10 characters.
        return (derivedTitle, normalized);
    }

    /// <summary>统计字数：去除空白与换行后按字符计数</summary>
    private static int CountWords(string text)
    {
        // Only carriage returns, newlines and ASCII spaces are removed, so each Chinese character
        // and punctuation mark counts as one, while tabs and full-width spaces still count.
        if (string.IsNullOrEmpty(text)) return 0;
        return text.Replace("\r", "").Replace("\n", "").Replace(" ", "").Length;
    }

    /// <summary>从可能包含 Markdown 代码块或前言的文本中提取 JSON</summary>
    private static string ExtractJson(string text)
    {
        // Takes the span from the first '{' to the last '}', which drops code fences and
        // surrounding prose; without such a pair the text is returned as is, and the parse in the
        // caller's try block fails.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start >= 0 && end > start)
            return text[start..(end + 1)];
        return text;
    }

    /// <summary>生成章节摘要（Synopsis）：提取关键剧情、人物、对话，用于记忆图谱</summary>
    private async Task<string> GenerateSynopsisAsync(AIEngineManager aiEngineMgr, string content, CancellationToken ct)
    {
        // 取章节内容（过长时只取头尾）
        var textToSummarize = content.Length > 6000
            ? content[..2500] + "\n\n……（中段省略）……\n\n" + content[^3500..]
            : content;

        // Chapters over 6000 characters are summarized from their first 2500 and last 3500
        // characters, so the ending state that the prompt asks about is always included.
        var request = new ChatRequest
        {
            SystemPrompt = "你是一位小说编辑。请用3-5段纯文本（不含任何Markdown、#标题、【章头场景】标签）概括本章正文：\n1. 主要人物、关键事件、情节推进；\n2. 章末时的时间、地点、在场人物、最后动作、最后一句关键对话、未完成目标、人物情绪；\n3. 必须额外保留不可遗忘事实：联系方式/电话/地址、物品或线索归属、承诺与约定、伤病、秘密、身份暴露、关系变化、已获得的权限或信息。\n\n严格格式约束：\n- 禁止用 Markdown 标题符号（#、##、###），禁止用代码块、分隔线\n- 禁止输出「第X章 摘要」「第一章 摘要」「本章摘要」等章号-标题行——不要写章号\n- 禁止用分条/加粗符号（*、-、**），只写纯文本段落\n- 不要用【章头场景】【章末状态】等中括号标签\n- 直接写正文内容，无需任何前缀、无需重复章节标题",
            UserPrompt = textToSummarize,
            Config = new AIModelConfig { Temperature = 0.2, MaxTokens = 512 }
        };

        // 委托 AIEngineManager 的统一路由接口（editing 任务）
        var response = await aiEngineMgr.ChatAsync("editing", request, ct);
        // A failed response throws, which makes GenerateChapterAsync fall back to the local
        // synopsis; a successful one is only trimmed here and cleaned later by SanitizeSynopsis.
        return response.Success ? response.Content.Trim() : throw new InvalidOperationException(response.Error);
    }

    /// <summary>修订一致性问题</summary>
    private async Task<string> ReviseChapterAsync(AIEngineManager aiEngineMgr, string systemPrompt, string content, string context, string issues, CancellationToken ct)
    {
        // Sends the draft system prompt plus a revision instruction, with context trimmed to 4000
        // and the chapter to 5000 characters by LimitReviewText; the caller uses the reply as the
        // new body.
        var request = new ChatRequest
        {
            SystemPrompt = systemPrompt + "\n\n请修正以下章节中与上下文矛盾的内容，优先处理列出的具体问题。保留其余部分不变，减少空泛修辞和总结式表达，输出完整修订后的章节。",
            UserPrompt = $"=== 上下文 ===\n{LimitReviewText(context, 4000)}\n\n=== 已发现问题 ===\n{issues}\n\n=== 需修订的章节 ===\n{LimitReviewText(content, 5000)}",
            Config = new AIModelConfig { Temperature = 0.6, MaxTokens = 5000 }
        };

        var response = await aiEngineMgr.ChatAsync("editing", request, ct);
        // Failure returns an empty string, which the caller treats as no revision.
        return response.Success ? response.Content : string.Empty;
    }

    private async Task<string> ReviseChapterTransitionAsync(
        IChapterService chapterSvc,
        AIEngineManager aiEngineMgr,
        Guid projectId,
        int chapterOrder,
        string systemPrompt,
        string content,
        string plotOutline,
        CancellationToken ct)
    {
        // The predecessor is the saved chapter with the highest Order below this one, so a gap in
        // numbering still finds it.
        var previousChapter = (await chapterSvc.GetProjectChaptersAsync(projectId))
            .Where(c => c.Order < chapterOrder)
            .OrderByDescending(c => c.Order)
            .FirstOrDefault();
        // Without a predecessor, or with an empty one, the draft comes back unchanged and still
        // passes through NormalizeRevisedContent in the caller.
        if (previousChapter is null || string.IsNullOrWhiteSpace(previousChapter.Content)) return content;

        // 给模型看完整上一章：较短时全文，较长时首尾（开头+结尾）。
        // 章节结尾决定下一章第一场景必须接住的物理状态。
        var previousFull = previousChapter.Content.Length <= 4500
            ? previousChapter.Content
            : previousChapter.Content[..1500] + "\n\n……（中段为控制上下文长度已省略）……\n\n" + previousChapter.Content[^3000..];

        // A previous chapter over 4500 characters is sent as its first 1500 and last 3000
        // characters. The current draft appears twice: its first 1200 characters as the opening to
        // fix, and the whole draft trimmed to 4500.
        var request = new ChatRequest
        {
            SystemPrompt = systemPrompt + "\n\n你是一位长篇连载编辑，专门修正章节衔接。先从上一章全文提取结尾时的时间、地点、在场人物、最后动作、最后一句对话、未完成目标和情绪状态，再让本章第一场景从这些状态直接继续。禁止重复上一章已经完成的事件，禁止无解释地切换时间或地点，禁止让已离场人物突然出现。保留本章主要情节，只补足必要过渡，并输出完整修订后的本章正文，不要输出标题或说明。",
            UserPrompt = $"=== 上一章全文（实际第{previousChapter.Order}章） ===\n{previousFull}\n\n=== 本章情节指引 ===\n{LimitReviewText(plotOutline, 600)}\n\n=== 本章当前开头 ===\n{(content.Length > 1200 ? content[..1200] : content)}\n\n=== 本章完整草稿 ===\n{LimitReviewText(content, 4500)}",
            Config = new AIModelConfig { Temperature = 0.4, MaxTokens = 5500 }
        };

        var response = await aiEngineMgr.ChatAsync("editing", request, ct);
        // An unsuccessful or blank reply returns the original draft.
        return response.Success && !string.IsNullOrWhiteSpace(response.Content) ? response.Content : content;
    }

    /// <summary>
    /// 清洗 AI 返回的修订稿：去掉包裹它的代码栅栏、去掉行首 # 标题符号、删除开头的标题行/短说明行。
    /// </summary>
    private static string NormalizeRevisedContent(string revisedContent)
    {
        // A null reply becomes empty text.
        var text = revisedContent ?? string.Empty;
        text = text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();

        // 去掉包裹整章的代码栅栏（```text ... ``` 或纯 ```）
        if (text.StartsWith("```"))
        {
            // When the text starts with a fence, every fence marker anywhere in it is removed, not
            // only the outer pair.
            text = text.Replace("```text", string.Empty, StringComparison.OrdinalIgnoreCase)
                       .Replace("```markdown", string.Empty, StringComparison.OrdinalIgnoreCase)
                       .Replace("```", string.Empty)
                       .Trim();
        }

        // 去掉每行行首的 Markdown # 标题符号（# 标题 → 标题；## 场景 → 场景）
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            while (line.StartsWith('#')) line = line[1..].TrimStart();
            lines[i] = line;
        }
        text = string.Join("\n", lines);

        // 删除开头的「重复章节标题行」与「以下是修订版之类的短说明行」
        var split = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The first non-blank line is dropped only when another line follows. It must also either
        // start with 第, Arabic digits and 章, 节 or 回, or be a short phrase of up to 40 characters
        // without full stop, exclamation mark, question mark or comma. Chinese-numeral headings
        // are caught by the short-phrase rule.
        if (split.Length > 1)
        {
            var firstLine = split[0].Trim();
            // 匹配 "第N章/节/回" 开头（含编号）或无句末标点的短语形式
            var isTitleLine = System.Text.RegularExpressions.Regex.IsMatch(firstLine,
                @"^\s*第\s*\d+\s*[章节回]", System.Text.RegularExpressions.RegexOptions.Singleline);
            var isShortPhrase = firstLine.Length <= 40 && !firstLine.Contains('。') && !firstLine.Contains('！') &&
                                !firstLine.Contains('？') && !firstLine.Contains('，');

            if (isTitleLine || isShortPhrase)
            {
                // The cut uses the first occurrence of that line, which is where the text begins,
                // since blank lines are the only ones before it.
                text = text[(text.IndexOf(firstLine, StringComparison.Ordinal) + firstLine.Length)..].Trim();
            }
        }

        // 折叠连续空行（3+ 换行 -> 保留段落但去掉多余空行）
        while (text.Contains("\n\n\n"))
            text = text.Replace("\n\n\n", "\n\n");

        return text.Trim();
    }

    /// <summary>
    /// 摘要后处理，过滤 AI 产生的 Markdown 噪音与误加的"章头场景 / 章末状态"标签。
    /// 规则顺序：去头尾空白 → 去 ``` 栅栏及语言标识 → 去行首 # → 去加粗与分隔线 → 去「第N章 摘要」章标题行 → 去行首【章头场景】【章末状态】等标签 → 去列表前缀 → 折叠连续空行。
    /// </summary>
    private static string SanitizeSynopsis(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        var text = raw.Replace("\r\n", "\n").Replace("\r", "\n").Trim();

        // 去掉代码栅栏（```markdown / ``` 单独一行）
        if (text.StartsWith("```"))
        {
            // The regex runs with a 100 ms timeout; only a leading fence with an optional markdown
            // or text tag and a trailing fence are removed.
            text = System.Text.RegularExpressions.Regex.Replace(text, "^```(?:markdown|text)?\\s*\\n?", "", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(100)).Trim();
            if (text.EndsWith("```")) text = text[..^3].Trim();
        }

        var lines = text.Split('\n');
        var outLines = new List<string>(lines.Length);
        foreach (var rawLine in lines)
        {
            // After bold removal, lines made only of '=', box or em dashes, hyphens and spaces are
            // skipped as separators.
            var line = rawLine.Trim();
            // Blank lines are kept as empty entries, so paragraph breaks survive until the final
            // collapse.
            if (line.Length == 0) { outLines.Add(string.Empty); continue; }

            // 去行首 # 标题符号（任意层级）
            while (line.StartsWith('#')) line = line[1..].TrimStart();

            // 去 **粗体** 包裹（AI 喜欢对标题/场景用加粗）
            line = System.Text.RegularExpressions.Regex.Replace(line, @"\*\*(.+?)\*\*", "$1");

            // 跳过纯分隔线（=== / --- / ───）
            if (line.Replace("=", "").Replace("─", "").Replace("—", "").Replace("-", "").Replace(" ", "").Length == 0)
                continue;

            // 去整行的「第N章 摘要」等章标题行
            // 千变万化形式：
            //   第十八章 摘要
            //   第18章 摘要
            //   第十八章摘要
            var stripped = System.Text.RegularExpressions.Regex.Replace(
                line, "^\\s*第\\s*(?:\\d+|[一二三四五六七八九十百千万零两]+)\\s*[章节回卷部集篇]\\s*(?:摘要|概要|总结|概览|概括|简述|提要)\\s*$",
                "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // Example: "**第十八章 摘要**" loses its bold marks, matches the whole-line heading pattern
            // and is dropped; "第十八章 摘要：林尘……" survives that pattern, and the prefix regex below
            // cuts it to "林尘……".
            if (string.IsNullOrWhiteSpace(stripped)) continue;

            line = stripped.Trim();
            // 只剩「摘要」「本章摘要」之类裸词的行也一并去掉
            if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s*(?:本章)?(?:摘要|概要|总结|概览|概括|简述|提要)\s*[：:\-\s]*$")) continue;
            // 再检查简单写法：「第十八章 摘要：这一章……」→ 截掉章标题
            line = System.Text.RegularExpressions.Regex.Replace(
                line, @"^\s*第\s*(?:\d+|[一二三四五六七八九十百千万零两]+)\s*[章节回卷部集篇]\s*(?:的|之)?\s*(?:摘要|概要|总结|概览|概括|简述|提要|场景|内容|主要人物|关键事件|章末状态|硬事实|人物|对话|目标|事实)\s*[：:\-]",
                string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            // 去行首误加的【章头场景】【章节目标】【开篇段落内容】【章末状态】【本章目标】变体
            line = System.Text.RegularExpressions.Regex.Replace(line, @"^[【\[\(][^】\]\)]{2,20}[】\]\)]\s*[：:\-]\s*", "");

            // 去行首的「- 」或「* 」（AI 喜欢加的列表前缀）
            line = System.Text.RegularExpressions.Regex.Replace(line, @"^\s*(?:[\*\-]\s+)+", "");

            // Bracket labels are removed only when a colon or dash follows them, so labels such as
            // 【章末状态】 written by BuildLocalSynopsis without one stay in the synopsis.
            outLines.Add(line.Trim());
        }

        var filtered = string.Join("\n", outLines);

        // 折叠连续空行：3+ 行 → 2 行（段落）
        while (filtered.Contains("\n\n\n"))
            filtered = filtered.Replace("\n\n\n", "\n\n");

        return filtered.Trim();
    }

    /// <summary>
    /// 本地规则兜底摘要——AI 摘要失败或未启用时，用正文头尾段落 + 关键对白构造极简摘要。
    /// 保证记忆图谱永远有字可用，不会是空字符串。
    /// </summary>
    private static string BuildLocalSynopsis(string title, string content)
    {
        // A blank body still yields a non-empty line naming the title.
        if (string.IsNullOrWhiteSpace(content)) return $"{title}：（本章无正文摘要）";

        // 取首两段 + 末三段 + 至多两句关键对白，拼成简洁摘要
        var paragraphs = content.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.Length > 10).ToList();

        var sb = new System.Text.StringBuilder();
        // Only paragraphs longer than 10 characters count; when none qualify, the synopsis is the
        // title plus the first 200 characters of the body.
        if (paragraphs.Count == 0)
        {
            sb.Append(title).Append('：').Append(TruncateLocal(content, 200));
            return sb.ToString();
        }

        // 开场片段：首两段
        sb.AppendLine($"【章头场景】{TruncateLocal(string.Join(" ", paragraphs.Take(2)), 220)}");

        // 收尾片段
        if (paragraphs.Count > 3)
        {
            // The tail section appears only with more than three paragraphs and takes the last
            // three: with 5 qualifying paragraphs, the head uses 1-2 and the tail 3-5.
            var tail = string.Join(" ", paragraphs.Skip(Math.Max(0, paragraphs.Count - 3)).Take(3));
            sb.AppendLine($"【章末状态】{TruncateLocal(tail, 220)}");
        }

        // 提取关键对白（含引号的行）
        var dialogLines = new List<string>();
        // Up to two paragraphs containing an ASCII double quote, a left curly quote or a right
        // corner bracket are taken as dialogue, each cut to 80 characters.
        foreach (var p in paragraphs)
        {
            if (p.Contains('"') || p.Contains('“') || p.Contains('」'))
            {
                dialogLines.Add(TruncateLocal(p, 80));
            }
            if (dialogLines.Count >= 2) break;
        }
        if (dialogLines.Count > 0)
            sb.AppendLine($"【关键对白】{string.Join("；", dialogLines)}");

        // The summary line is inserted at the front last; its size figure is content.Length, not
        // CountWords, so line breaks and spaces are included.
        sb.Insert(0, $"{title}：本章共{paragraphs.Count}段落，约{content.Length}字。");
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Trims first; text over max characters is cut and gets a one-character ellipsis, so the
    /// result can be max + 1 long.
    /// </summary>
    private static string TruncateLocal(string value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var v = value.Trim();
        return v.Length <= max ? v : v[..max] + "…";
    }

    /// <summary>
    /// 构建本章最终章头标题（永远以「第{N}章[ 短语名]」规范化）。
    /// 传入的 extractedTail 可能包含章号或编号前缀，统一用 ChineseNumber.StripChapterPrefix 剥离，
    /// 再挂到当前章号上；剥离后的短语名少于 2 个字符时只保留章号。
    /// </summary>
    internal static string BuildChapterTitle(int order, string? extractedTail)
    {
        // 剥离 AI / 上游自填的旧章号/编号前缀
        var cleaned = ChineseNumber.StripChapterPrefix(extractedTail ?? string.Empty, "章节回卷部");

        // 短语名过短视为噪声
        if (string.IsNullOrEmpty(cleaned) || cleaned.Length < 2)
            return ChineseNumber.ToChapterPrefix(order, "章");

        // A cleaned tail of two or more characters is joined to the chapter prefix with one space:
        // order 12 with tail "雨夜" gives ChineseNumber's prefix for 12 followed by " 雨夜", while a
        // one-character tail gives the prefix alone.
        return ChineseNumber.ToChapterPrefix(order, "章") + " " + cleaned;
    }

    /// <summary>
    /// 标题名清洗——循环剥离尾部句末标点（。！？；.!?;）及尾部空白。
    /// </summary>
    internal static string SanitizeTitleTail(string s)
    {
        // Example: "雨夜。！" loses both marks and becomes "雨夜"; null or empty input is returned as
        // is.
        if (string.IsNullOrEmpty(s)) return s;
        var trimmed = s.TrimEnd();
        while (trimmed.Length > 0 && "。！？；.!?;".IndexOf(trimmed[^1]) >= 0)
            trimmed = trimmed[..^1];
        return trimmed.TrimEnd();
    }

    /// <summary>
    /// 当 AI 首行只写了「第N章」却没给标题名时，去首行之后的 1~3 行内
    /// 找独立成行且长度合规（2~30 字）的短标题，返回 (extractedTitle, contentStartIndex)，
    /// contentStartIndex 为正文开始的下标。找不到返回 null 交回调用方处理。
    /// 规则：① 行长度 2~30；② 剥离尾部标点后前 8 个字符内不含标点（否则视为正文句子）；
    ///       ③ 剥离「第N章」前缀后长度仍在 2~30；④ 找到即返回；不合①②的行是正文，遇到即停止，不跳过正文找标题。
    /// </summary>
    internal static (string Title, int ContentStartIndex)? TryExtractTitleFromBodyLine(string[] allLines)
    {
        // 从下标 1 开始是第 1 行之后，到下标 3 为止（最多看 3 行）
        var upperBound = Math.Min(allLines.Length - 1, 3);
        // upperBound is at most 3, and 0 when only the first line exists, so then the loop does
        // not run and null is returned.
        for (var i = 1; i <= upperBound; i++)
        {
            var line = allLines[i].Trim();
            // The first line that fails the length or punctuation test ends the search, so a title
            // below a line of prose is never picked.
            if (line.Length < 2 || line.Length > 30) break;

            // 剥离尾部标点后再验证合法性
            var cleaned = SanitizeTitleTail(line);
            if (cleaned.Length < 2) break;

            // 短标题不能含标点（否则是 AI 续写的第一句话）
            if (cleaned.IndexOfAny(new[] { '，', '。', '！', '？', '；', ',', '!', '?', '.', ';' }, 0, Math.Min(8, cleaned.Length)) >= 0)
                break;

            // Punctuation is checked only within the first 8 characters; a line that
            // StripChapterPrefix cuts below two characters, or leaves over 30, is skipped and the
            // next line tried.
            var stripped = ChineseNumber.StripChapterPrefix(cleaned, "章节回卷部");
            if (string.IsNullOrEmpty(stripped) || stripped.Length < 2 || stripped.Length > 30) continue;

            // The returned index points at the line after the title, where the body begins; the
            // caller uses the whole text when that index is past the end.
            return (stripped, i + 1);
        }
        return null;
    }

}
