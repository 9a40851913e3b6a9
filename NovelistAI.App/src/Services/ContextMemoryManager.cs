/*
 * Builds the text block handed to the writing assistant before a chapter is drafted, from project,
 * chapter, character and plot data read through scoped services on every call. BuildContextAsync
 * calls each Get* method in a fixed order and adds a headed section for every non-empty result.
 * Chapters with Order below currentChapter count as already written. The only state kept between
 * calls is a per-project list of chapter summaries. UpdateMemoryAsync fills that list, ResetMemory
 * drops it, and RetrieveRelevantAsync scores it against foreshadowing text using 4-character
 * n-grams.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.Characters;
using NovelistAI.Core.Models.Plot;
using NovelistAI.Core.Services;

namespace NovelistAI.App.Services;

public class ContextMemoryManager : IContextMemoryManager
{
    /// <summary>
    /// Used only to open a fresh DI scope inside each method, so every call resolves its own scoped
    /// services and disposes them when it returns.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Keyed by project id and held in memory only. UpdateMemoryAsync appends to it without
    /// checking for an existing chapter, so repeated updates of one chapter add duplicate entries.
    /// </summary>
    private readonly Dictionary<Guid, List<(int Chapter, string Summary)>> _chapterSummaries = new();

    public ContextMemoryManager(IServiceProvider services) { _services = services; }

    /// <summary>
    /// Sections come out in this order: global, recent, hard facts, character states, open
    /// foreshadowing, story progress, related history. The related-history section depends on the
    /// foreshadowing list fetched earlier, so that fetch must stay before it.
    /// </summary>
    public async Task<string> BuildContextAsync(Guid projectId, int currentChapter)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== 创作上下文 ===");
        sb.AppendLine();

        var globalMem = await GetGlobalMemoryAsync(projectId);
        if (!string.IsNullOrEmpty(globalMem))
        {
            sb.AppendLine("--- 全局记忆 ---");
            sb.AppendLine(globalMem);
            sb.AppendLine();
        }

        var recentMem = await GetRecentMemoryAsync(projectId, currentChapter);
        if (!string.IsNullOrEmpty(recentMem))
        {
            sb.AppendLine("--- 近期记忆 ---");
            sb.AppendLine(recentMem);
            sb.AppendLine();
        }

        var continuityFacts = await GetContinuityFactsAsync(projectId, currentChapter);
        if (!string.IsNullOrEmpty(continuityFacts))
        {
            sb.AppendLine("--- 硬事实账本（不得否认或遗忘） ---");
            sb.AppendLine(continuityFacts);
            sb.AppendLine();
        }

        var charStates = await GetCharacterStatesAsync(projectId);
        if (!string.IsNullOrEmpty(charStates))
        {
            sb.AppendLine("--- 人物状态 ---");
            sb.AppendLine(charStates);
            sb.AppendLine();
        }

        var foreshadowings = await GetUnresolvedForeshadowingsAsync(projectId);
        if (foreshadowings.Count > 0)
        {
            sb.AppendLine("--- 待回收伏笔 ---");
            foreach (var f in foreshadowings)
                sb.AppendLine($"- {f}");
            sb.AppendLine();
        }

        // Chapter 1 has no earlier chapters, so the progress outline is built only from chapter 2
        // on.
        if (currentChapter > 1)
        {
            using var scope = _services.CreateScope();
            var chapterSvc = scope.ServiceProvider.GetRequiredService<IChapterService>();
            var plotSvc = scope.ServiceProvider.GetRequiredService<IPlotService>();
            var allChapters = (await chapterSvc.GetProjectChaptersAsync(projectId))
                .Where(c => c.Order < currentChapter).OrderBy(c => c.Order).ToList();

            // 转折章节：主线剧情节点首个章节，标注为"剧情拐点"让Agent知道这是什么时候发生的
            var plotNodes = await plotSvc.GetProjectPlotNodesAsync(projectId);
            // Holds the start chapters of main-plot nodes. A StartChapter of zero or less is
            // ignored, so such nodes never mark a chapter as a turning point.
            var mainPlotStarts = new HashSet<int>();
            foreach (var n in plotNodes.Where(n => n.Type == Core.Enums.PlotNodeType.Act))
                if (n.StartChapter > 0) mainPlotStarts.Add(n.StartChapter);

            sb.AppendLine("--- 故事进度 ---");
            sb.AppendLine($"当前正在写第{currentChapter}章，已完成{allChapters.Count}章。");
            sb.AppendLine("故事线发展（每章一行，【转折】标记为剧情拐点章节）：");
            foreach (var ch in allChapters)
            {
                // Uses the synopsis if there is one, otherwise the content, cut to 80 characters
                // with "..." appended, so each chapter takes one short line.
                var syn = !string.IsNullOrEmpty(ch.Synopsis) ? TruncateContent(ch.Synopsis, 80) : TruncateContent(ch.Content, 80);
                var marker = mainPlotStarts.Contains(ch.Order) ? "【转折】" : "";
                sb.AppendLine($"  第{ch.Order}章{marker}：{syn}");
            }
            sb.AppendLine();
        }

        // The first three open foreshadowings are used as queries, with up to two summaries each.
        // The set removes lines returned by several queries. The result stays empty until
        // UpdateMemoryAsync has stored summaries for this project.
        var relevantSet = new HashSet<string>();
        foreach (var fw in foreshadowings.Take(3))
        {
            var rel = await RetrieveRelevantAsync(projectId, fw, 2);
            if (!string.IsNullOrEmpty(rel))
                foreach (var line in rel.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    relevantSet.Add(line.Trim());
        }
        if (relevantSet.Count > 0)
        {
            sb.AppendLine("--- 相关历史记忆 ---");
            foreach (var r in relevantSet)
                sb.AppendLine($"- {r}");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reads chapters oldest first and takes at most two facts per chapter, from the synopsis first
    /// and then from the content if still short, up to 30 in total. For example, 20 chapters
    /// yielding two facts each would fill the cap by chapter 15, and later chapters would add
    /// nothing.
    /// </summary>
    private async Task<string> GetContinuityFactsAsync(Guid projectId, int currentChapter)
    {
        using var scope = _services.CreateScope();
        var chapterSvc = scope.ServiceProvider.GetRequiredService<IChapterService>();
        var chapters = (await chapterSvc.GetProjectChaptersAsync(projectId))
            .Where(c => c.Order < currentChapter)
            .OrderBy(c => c.Order)
            .ToList();

        var facts = new List<string>();
        foreach (var chapter in chapters)
        {
            if (facts.Count >= 30) break;
            var hits = new List<string>();
            if (!string.IsNullOrWhiteSpace(chapter.Synopsis))
            {
                foreach (var fact in ExtractContinuityFacts(chapter.Synopsis))
                {
                    var formatted = $"第{chapter.Order}章：{fact}";
                    // The chapter prefix keeps the same sentence in two different chapters as two
                    // separate facts, while repeats inside one chapter collapse.
                    if (!hits.Contains(formatted, StringComparer.Ordinal)) hits.Add(formatted);
                    if (hits.Count >= 2) break;
                }
            }

            // Content is scanned only when the synopsis gave fewer than two facts.
            if (hits.Count < 2)
            {
                foreach (var fact in ExtractContinuityFacts(chapter.Content))
                {
                    var formatted = $"第{chapter.Order}章：{fact}";
                    if (!hits.Contains(formatted, StringComparer.Ordinal)) hits.Add(formatted);
                    if (hits.Count >= 2) break;
                }
            }

            foreach (var hit in hits)
            {
                if (!facts.Contains(hit, StringComparer.Ordinal)) facts.Add(hit);
                if (facts.Count >= 30) break;
            }
        }

        return string.Join("\n", facts.Select(f => "- " + f));
    }

    /// <summary>
    /// Returns an empty string when the project is not found, which makes BuildContextAsync skip
    /// the whole global section.
    /// </summary>
    public async Task<string> GetGlobalMemoryAsync(Guid projectId)
    {
        var sb = new StringBuilder();
        using var scope = _services.CreateScope();
        var projectSvc = scope.ServiceProvider.GetRequiredService<IProjectService>();
        var charSvc = scope.ServiceProvider.GetRequiredService<ICharacterService>();
        var plotSvc = scope.ServiceProvider.GetRequiredService<IPlotService>();
        var styleSvc = scope.ServiceProvider.GetRequiredService<IStyleService>();
        var project = await projectSvc.GetProjectAsync(projectId);
        if (project == null) return string.Empty;

        sb.AppendLine($"小说：《{project.Title}》");
        sb.AppendLine($"简介：{project.Description}");
        sb.AppendLine($"目标章节：{project.TargetChapterCount}章，每章约{project.WordsPerChapter}字");
        sb.AppendLine();

        if (project.ReferenceMemoryReady || !string.IsNullOrWhiteSpace(project.ContinuationContext))
        {
            if (!string.IsNullOrWhiteSpace(project.ContinuationContext))
            {
                var label = project.Mode == NovelistAI.Core.Enums.CreationMode.Continuation
                    ? "原作承接状态（续写必须从这里自然接续，不得重置人物关系、地点、时间或未完成事件）"
                    : "仿写风格参考（仅用于学习语言风格和叙事节奏，不要沿用原文人物和剧情）";
                sb.AppendLine($"{label}：");
                // Continuation mode gets 3000 characters of source context and any other mode gets
                // 1500. Both are trimmed through LimitFullChapter, which keeps the head and the
                // tail.
                var limit = project.Mode == NovelistAI.Core.Enums.CreationMode.Continuation ? 3000 : 1500;
                sb.AppendLine(LimitFullChapter(project.ContinuationContext, limit));
                sb.AppendLine();
            }
        }

        var characters = await charSvc.GetProjectCharactersAsync(projectId);
        if (characters.Count > 0)
        {
            sb.AppendLine("主要人物：");
            // Only roles up to Antagonist in enum order are listed. The same
            // filter is used in GetCharacterStatesAsync.
            foreach (var c in characters.Where(c => c.Role <= Core.Enums.CharacterRole.Antagonist))
            {
                sb.AppendLine($"  - {c.Name}（{c.Identity}）：{c.Personality}");
            }
        }

        var plotNodes = await plotSvc.GetProjectPlotNodesAsync(projectId);
        if (plotNodes.Count > 0)
        {
            sb.AppendLine("情节大纲：");
            foreach (var n in plotNodes.Where(n => n.Type == Core.Enums.PlotNodeType.Act))
            {
                sb.AppendLine($"  [{n.Title}] {n.Summary}");
            }
        }

        // Only the existence of a style record is reported. None of its settings are copied into
        // the text.
        var style = await styleSvc.GetProjectStyleAsync(projectId);
        if (style != null)
            sb.AppendLine("风格设定已配置，请遵循风格设定文件。");

        return sb.ToString();
    }

    /// <summary>
    /// Lists the last three earlier chapters in reading order, then adds the newest one in long
    /// form. For currentChapter 7 with chapters 1–6, the descending Take(3) gives 6, 5, 4, and
    /// Reverse turns that into 4, 5, 6.
    /// </summary>
    public async Task<string> GetRecentMemoryAsync(Guid projectId, int currentChapter)
    {
        var sb = new StringBuilder();
        using var scope = _services.CreateScope();
        var chapterSvc = scope.ServiceProvider.GetRequiredService<IChapterService>();
        var all = await chapterSvc.GetProjectChaptersAsync(projectId);
        var recent = all.Where(c => c.Order < currentChapter)
            .OrderByDescending(c => c.Order).Take(3).Reverse().ToList();

        foreach (var ch in recent)
        {
            var syn = !string.IsNullOrEmpty(ch.Synopsis) ? ch.Synopsis : TruncateContent(ch.Content, 200);
            sb.AppendLine($"第{ch.Order}章《{ch.Title}》：{syn}");
        }

        // 最后一章尽量直接拼接原文，减少摘要导致的信息损失
        if (recent.Count > 0)
        {
            // This is the same chapter as the last entry of recent. It is queried again from the
            // full list to get its content.
            var prev = all.Where(c => c.Order < currentChapter).OrderByDescending(c => c.Order).First();
            // Chapters longer than 4000 characters keep their opening third and closing two
            // thirds, so the text that leads into the new chapter survives.
            var fullText = LimitFullChapter(prev.Content, 4000);
            if (!string.IsNullOrEmpty(fullText))
            {
                sb.AppendLine();
                sb.AppendLine($"上一章全文（第{prev.Order}章《{prev.Title}》）：");
                sb.AppendLine(fullText);
            }
        }

        return sb.ToString();
    }

    public async Task<string> GetCharacterStatesAsync(Guid projectId)
    {
        var sb = new StringBuilder();
        using var scope = _services.CreateScope();
        var charSvc = scope.ServiceProvider.GetRequiredService<ICharacterService>();
        var relations = await charSvc.GetProjectRelationsAsync(projectId);
        var chars = await charSvc.GetProjectCharactersAsync(projectId);

        // Uses Motivation here, where the global section uses Personality for the same characters.
        foreach (var c in chars.Where(c => c.Role <= Core.Enums.CharacterRole.Antagonist))
        {
            sb.AppendLine($"- {c.Name}：{c.Identity}，{c.Motivation}");
        }

        if (relations.Count > 0)
        {
            sb.AppendLine("人物关系：");
            foreach (var r in relations)
            {
                var s = chars.FirstOrDefault(c => c.Id == r.SourceCharacterId);
                var t = chars.FirstOrDefault(c => c.Id == r.TargetCharacterId);
                // Relations are read for every character, but a relation is printed only when both
                // ends are found in the character list.
                if (s != null && t != null)
                    sb.AppendLine($"  - {s.Name} ←{r.Type}→ {t.Name}：{r.Description}");
            }
        }

        return sb.ToString();
    }

    public async Task<List<string>> GetUnresolvedForeshadowingsAsync(Guid projectId)
    {
        using var scope = _services.CreateScope();
        var plotSvc = scope.ServiceProvider.GetRequiredService<IPlotService>();
        var foreshadowings = await plotSvc.GetProjectForeshadowingsAsync(projectId);
        // Keeps only foreshadowing that is neither resolved nor abandoned, and passes on its
        // Content text alone.
        return foreshadowings.Where(f => !f.IsResolved && !f.IsAbandoned).Select(f => f.Content).ToList();
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The stored summary is the synopsis if it is
    /// not blank, otherwise the content, cut to 400 characters in either case.
    /// </summary>
    public Task UpdateMemoryAsync(Guid projectId, int chapter, string content, string synopsis)
    {
        if (!_chapterSummaries.ContainsKey(projectId))
            _chapterSummaries[projectId] = new List<(int, string)>();
        var s = !string.IsNullOrWhiteSpace(synopsis) ? TruncateContent(synopsis, 400)
            : TruncateContent(content, 400);
        _chapterSummaries[projectId].Add((chapter, s));
        return Task.CompletedTask;
    }

    public void ResetMemory(Guid projectId) => _chapterSummaries.Remove(projectId);

    /// <summary>
    /// Returns an empty string when the query is empty or the project has no stored summaries.
    /// </summary>
    public Task<string> RetrieveRelevantAsync(Guid projectId, string query, int maxResults = 3)
    {
        if (string.IsNullOrEmpty(query) || !_chapterSummaries.TryGetValue(projectId, out var all))
            return Task.FromResult(string.Empty);

        var ngrams = BuildNgrams(query, 4);
        // Queries shorter than four characters after stripping produce no n-grams. They fall back
        // to a plain case-insensitive substring match, in stored order.
        if (ngrams.Count == 0)
        {
            var fallback = all.Where(s => s.Summary.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Take(maxResults).Select(s => $"第{s.Chapter}章：{s.Summary}");
            return Task.FromResult(string.Join("\n", fallback));
        }

        // The score counts the distinct query 4-grams found in a summary. For the query "玉佩失踪了",
        // the grams are "玉佩失踪" and "佩失踪了". A summary containing only "玉佩失踪" scores 1, and ties
        // keep insertion order because OrderByDescending is stable.
        var results = all.Select(s =>
        {
            var score = 0;
            foreach (var ng in ngrams)
                if (s.Summary.Contains(ng, StringComparison.OrdinalIgnoreCase)) score++;
            return new { s.Chapter, s.Summary, Score = score };
        }).Where(x => x.Score > 0).OrderByDescending(x => x.Score).Take(maxResults)
          .Select(x => $"第{x.Chapter}章：{x.Summary}");
        return Task.FromResult(string.Join("\n", results));
    }

    /// <summary>
    /// Removes only spaces and line breaks and then slides a window one char at a time. This suits
    /// Chinese text, which has no word boundaries to split on.
    /// </summary>
    private static HashSet<string> BuildNgrams(string text, int n)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text)) return result;
        var clean = text.Replace(" ", "").Replace("\n", "").Replace("\r", "");
        if (clean.Length < n) return result;
        for (var i = 0; i + n <= clean.Length; i++)
            result.Add(clean.Substring(i, n));
        return result;
    }

    private static string TruncateContent(string content, int max)
    {
        if (string.IsNullOrEmpty(content)) return string.Empty;
        // When the text is cut, the result is max characters plus the three-character ellipsis.
        return content.Length > max ? content[..max] + "..." : content;
    }

    private static string LimitFullChapter(string content, int max)
    {
        if (string.IsNullOrWhiteSpace(content)) return string.Empty;
        if (content.Length <= max) return content;

        // With max 4000, the head is 1333 chars and the tail 2667. The returned string is longer
        // than max by the length of the omission marker.
        var headSize = max / 3;
        var tailSize = max - headSize;
        return content[..headSize]
            + "\n\n……（中段为控制上下文长度已省略）……\n\n"
            + content[^tailSize..];
    }

    /// <summary>
    /// Lazily yields sentence-like spans that contain a keyword, with bounded context on each side
    /// and ending at sentence-final punctuation. All matches of the first pattern come before any
    /// of the second.
    /// </summary>
    private static IEnumerable<string> ExtractContinuityFacts(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) yield break;
        // Line endings become spaces so that a sentence broken across lines can still match as one
        // span.
        var normalized = content.ReplaceLineEndings(" ");
        var patterns = new[]
        {
            @"[^。！？!?]{0,45}(?:电话|手机|号码|微信|联系方式|消息|短信|定位|地址|钥匙|证件|文件|照片|录音|账本|玉佩|信物|刀|剑|枪|药|伤|中毒|昏迷|约定|答应|承诺|秘密|身份|真相|密码|权限)[^。！？!?]{0,65}[。！？!?]",
            @"[^。！？!?]{0,35}(?:给|把|交给|递给|还给|拿走|带走|藏起|收好|保存|删除|拉黑|添加|拨通|发送|收到|看见|知道|发现|告诉|约好|决定)[^。！？!?]{0,75}[。！？!?]"
        };
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pattern in patterns)
        {
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(normalized, pattern))
            {
                var fact = match.Value.Trim();
                // Spans shorter than 12 or longer than 140 characters are dropped. Only distinct
                // spans are yielded, and output stops after 8.
                if (fact.Length < 12 || fact.Length > 140) continue;
                if (emitted.Add(fact)) yield return fact;
                if (emitted.Count >= 8) yield break;
            }
        }
    }
}
