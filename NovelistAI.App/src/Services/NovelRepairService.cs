/*
 * Repairs a whole novel by cutting it into segments of at most 9000 characters and sending each
 * through three "editing" model calls in order: a continuity and style repair, a review-and-polish
 * pass, and a ledger update. The segmenter prefers chapter headings and falls back to blank-line
 * paragraphs, with hard cuts only for oversized paragraphs. The only state carried between
 * segments is the continuity ledger text, which the model rewrites after each segment and which
 * goes into the next segment's prompts. Each finished segment is appended to the result and also
 * reported through progress, so a caller can show output before the run ends.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.AI.Management;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Services;

namespace NovelistAI.App.Services;

/// <summary>
/// 修复已写成的小说：按章节/长度分段，逐段先修逻辑，再做AI审查和去AI化终修，拼接进度是终稿内容。
/// </summary>
public class NovelRepairService : INovelRepairService
{
    /// <summary>
    /// Kept so that each repair run can open its own scope and resolve the engine manager inside
    /// it.
    /// </summary>
    private readonly IServiceProvider _services;

    public NovelRepairService(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// A failed first-pass repair throws and ends the whole run with no partial text returned; a
    /// failed review or ledger update only falls back and continues.
    /// </summary>
    public async Task<string> RepairNovelAsync(
        string content,
        IProgress<NovelRepairProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }

        // The scope and the engine manager resolved from it live for the whole run and are
        // disposed when the method returns.
        using var scope = _services.CreateScope();
        var aiEngine = scope.ServiceProvider.GetRequiredService<AIEngineManager>();
        // With the editing route disabled, one final 100% progress report is sent and the input
        // comes back unchanged rather than throwing.
        if (!aiEngine.IsTaskEnabled("editing"))
        {
            progress?.Report(new NovelRepairProgress
            {
                CurrentSegment = 1,
                TotalSegments = 1,
                Percent = 100,
                Message = "审查编辑路由已设为不启用：旧稿修复功能需要调用 Editing 模型，已取消本次操作。请在AI设置→任务路由里给“审查编辑”选择一个模型后重试。",
            });
            return content;
        }

        var segments = SplitIntoSegments(content, maxChars: 9000);
        var repaired = new StringBuilder();
        // Starts empty, so the first segment's prompts carry no ledger section.
        var continuityLedger = string.Empty;

        for (var i = 0; i < segments.Count; i++)
        {
            // Cancellation is checked here once per segment and once after the last; the model
            // calls in the loop also receive the token.
            ct.ThrowIfCancellationRequested();
            var segmentNumber = i + 1;
            progress?.Report(new NovelRepairProgress
            {
                CurrentSegment = segmentNumber,
                TotalSegments = segments.Count,
                Percent = CalculatePercent(i, segments.Count),
                Message = $"正在修复第 {segmentNumber}/{segments.Count} 段...",
            });

            // Trailing ledger argument is built only from segments already finished, never from
            // the current one.
            var fixedSegment = await RepairSegmentAsync(aiEngine, segments[i], continuityLedger, segmentNumber, segments.Count, ct);
            // Normalizing here gives the reviewer text without code fences, and uses the original
            // segment if the model returned nothing.
            fixedSegment = NormalizeRepairedSegment(fixedSegment, segments[i]);

            var reviewReport = string.Empty;
            progress?.Report(new NovelRepairProgress
            {
                CurrentSegment = segmentNumber,
                TotalSegments = segments.Count,
                Percent = CalculatePercent(i, segments.Count),
                Message = $"正在审查第 {segmentNumber}/{segments.Count} 段AI痕迹并二次润色...",
            });

            // The review sees the first-pass text, so its edits build on the continuity fixes
            // rather than on the raw segment.
            var review = await ReviewAndPolishSegmentAsync(aiEngine, fixedSegment, continuityLedger, segmentNumber, segments.Count, ct);
            if (review.Succeeded && !string.IsNullOrWhiteSpace(review.Content))
            {
                fixedSegment = review.Content;
                reviewReport = review.Report;
                progress?.Report(new NovelRepairProgress
                {
                    CurrentSegment = segmentNumber,
                    TotalSegments = segments.Count,
                    Percent = CalculatePercent(i, segments.Count),
                    Message = $"第 {segmentNumber}/{segments.Count} 段AI审查完成：{review.Report}",
                });
            }
            else
            {
                progress?.Report(new NovelRepairProgress
                {
                    CurrentSegment = segmentNumber,
                    TotalSegments = segments.Count,
                    Percent = CalculatePercent(i, segments.Count),
                    Message = $"第 {segmentNumber}/{segments.Count} 段AI审查未返回有效内容，已保留初修稿。",
                });
            }

            // The review output is normalized again to strip fences; its fallback is the original
            // segment, not the first-pass repair.
            fixedSegment = NormalizeRepairedSegment(fixedSegment, segments[i]);
            // Segments are separated by a blank line; the TrimEnd on return removes the one after
            // the last segment.
            repaired.Append(fixedSegment.Trim());
            repaired.AppendLine();
            repaired.AppendLine();

            // The ledger is built from the final polished text, so the next segment is checked
            // against what readers will actually see.
            continuityLedger = await UpdateContinuityLedgerAsync(aiEngine, continuityLedger, fixedSegment, ct);
            progress?.Report(new NovelRepairProgress
            {
                CurrentSegment = segmentNumber,
                TotalSegments = segments.Count,
                Percent = CalculatePercent(segmentNumber, segments.Count),
                Message = string.IsNullOrWhiteSpace(reviewReport)
                    ? $"第 {segmentNumber}/{segments.Count} 段修复完成，终稿已加入修复结果。"
                    : $"第 {segmentNumber}/{segments.Count} 段修复完成，终稿已加入修复结果；AI审查：{reviewReport}",
                RepairedSegment = fixedSegment.Trim(),
            });
        }

        ct.ThrowIfCancellationRequested();
        return repaired.ToString().TrimEnd();
    }

    /// <summary>
    /// The percent is rounded to the nearest integer and clamped to 0–100; with 2 of 3 done, 66.67
    /// becomes 67, and a zero or negative total gives 0.
    /// </summary>
    private static int CalculatePercent(int completed, int total)
    {
        if (total <= 0)
        {
            return 0;
        }

        return Math.Clamp((int)Math.Round(completed * 100.0 / total), 0, 100);
    }

    /// <summary>
    /// 按章节标题或固定长度分段，每段交给长上下文模型修，尽量保留原结构。
    /// </summary>
    private static List<string> SplitIntoSegments(string content, int maxChars)
    {
        // Line endings are unified to \n first so that the heading regex and the paragraph split
        // only have to handle one form.
        var normalized = content.ReplaceLineEndings("\n").Trim();
        if (normalized.Length <= maxChars)
        {
            // Text within the limit is returned as one segment without looking for headings.
            return [normalized];
        }

        // Multiline mode lets ^ and $ match each line, so only whole lines count as headings: a
        // 第…章/节/卷/回/部 heading with Chinese or Arabic numerals, or "Chapter" followed by a number.
        var chapterMatches = Regex.Matches(
            normalized,
            @"(?m)^(?:第\s*[一二三四五六七八九十百千万零〇两\d]+\s*[章节卷回部].*|Chapter\s+\d+.*)$");
        // At least two headings are needed; with one or none, the text is split by paragraphs
        // instead.
        if (chapterMatches.Count > 1)
        {
            return SplitByChapterHeadings(normalized, chapterMatches, maxChars);
        }

        return SplitByParagraphs(normalized, maxChars);
    }

    private static List<string> SplitByChapterHeadings(string content, MatchCollection matches, int maxChars)
    {
        var chapterBlocks = new List<string>();
        for (var i = 0; i < matches.Count; i++)
        {
            var start = i == 0 ? 0 : matches[i].Index;
            // Each block runs from its own heading to the next heading, or to the end of the text
            // for the last one; the first starts at the text's start, so a title or preface before
            // the first heading stays in the first block.
            var end = i + 1 < matches.Count ? matches[i + 1].Index : content.Length;
            chapterBlocks.Add(content[start..end].Trim());
        }

        var segments = new List<string>();
        var current = new StringBuilder();
        foreach (var block in chapterBlocks)
        {
            // Whole chapters are packed together until adding the next one would exceed the limit;
            // the 2 reserves room for the blank-line separator.
            if (current.Length > 0 && current.Length + block.Length + 2 > maxChars)
            {
                segments.Add(current.ToString().Trim());
                current.Clear();
            }

            // An oversized chapter is never merged with its neighbours: the pending buffer is
            // flushed and the chapter becomes its own paragraph-split segments.
            if (block.Length > maxChars)
            {
                if (current.Length > 0)
                {
                    segments.Add(current.ToString().Trim());
                    current.Clear();
                }

                segments.AddRange(SplitByParagraphs(block, maxChars));
                continue;
            }

            current.AppendLine(block);
            current.AppendLine();
        }

        if (current.Length > 0)
        {
            segments.Add(current.ToString().Trim());
        }

        return segments;
    }

    private static List<string> SplitByParagraphs(string content, int maxChars)
    {
        var segments = new List<string>();
        var current = new StringBuilder();
        // Paragraphs are separated by blank lines, including lines that hold only whitespace;
        // blank pieces are dropped.
        var paragraphs = Regex.Split(content, @"\n\s*\n").Where(p => !string.IsNullOrWhiteSpace(p)).ToList();

        foreach (var paragraph in paragraphs)
        {
            if (current.Length > 0 && current.Length + paragraph.Length + 2 > maxChars)
            {
                segments.Add(current.ToString().Trim());
                current.Clear();
            }

            if (paragraph.Length > maxChars)
            {
                if (current.Length > 0)
                {
                    segments.Add(current.ToString().Trim());
                    current.Clear();
                }

                // A single paragraph over the limit is hard-cut into untrimmed pieces, so 20000
                // characters become 9000, 9000 and 2000.
                for (var i = 0; i < paragraph.Length; i += maxChars)
                {
                    var length = Math.Min(maxChars, paragraph.Length - i);
                    segments.Add(paragraph.Substring(i, length));
                }
                continue;
            }

            current.AppendLine(paragraph.Trim());
            current.AppendLine();
        }

        if (current.Length > 0)
        {
            segments.Add(current.ToString().Trim());
        }

        return segments;
    }

    private static async Task<string> RepairSegmentAsync(
        AIEngineManager aiEngine,
        string segment,
        string continuityLedger,
        int segmentNumber,
        int totalSegments,
        CancellationToken ct)
    {
        var request = new ChatRequest
        {
            SystemPrompt = BuildRepairSystemPrompt(),
            UserPrompt = BuildRepairUserPrompt(segment, continuityLedger, segmentNumber, totalSegments),
            Config = new AIModelConfig
            {
                Temperature = 0.45,
                MaxTokens = Math.Max(4096, segment.Length * 2),
            },
        };

        var response = await aiEngine.ChatAsync("editing", request, ct);
        if (!response.Success)
        {
            // The engine reports a cancelled call as a failure; it ends the run as cancelled.
            ct.ThrowIfCancellationRequested();
            // Throwing here is what stops the run; the caller does not catch it.
            throw new InvalidOperationException($"小说修复失败：{response.Error}");
        }

        return response.Content;
    }

    private static async Task<AiTraceReviewResult> ReviewAndPolishSegmentAsync(
        AIEngineManager aiEngine,
        string fixedSegment,
        string continuityLedger,
        int segmentNumber,
        int totalSegments,
        CancellationToken ct)
    {
        var request = new ChatRequest
        {
            SystemPrompt = BuildAiTraceReviewSystemPrompt(),
            UserPrompt = BuildAiTraceReviewUserPrompt(fixedSegment, continuityLedger, segmentNumber, totalSegments),
            Config = new AIModelConfig
            {
                Temperature = 0.42,
                MaxTokens = Math.Max(4096, fixedSegment.Length * 2),
            },
        };

        var response = await aiEngine.ChatAsync("editing", request, ct);
        // A failed or blank reply is reported as not succeeded, and the caller keeps the
        // first-pass text; a cancelled call ends the run as cancelled.
        if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
        {
            ct.ThrowIfCancellationRequested();
            return new AiTraceReviewResult(string.Empty, response.Error ?? "审查调用失败", false);
        }

        return ParseAiTraceReviewResponse(response.Content, fixedSegment);
    }

    private static string BuildRepairSystemPrompt()
    {
        var sb = new StringBuilder();
        sb.AppendLine("/no_think");
        sb.AppendLine("你是一位资深小说责任编辑，任务是修复AI生成小说的AI腔和连续性错误。");
        sb.AppendLine("必须遵守：");
        sb.AppendLine("- 保留原有人物、主线情节、章节顺序、核心冲突和结局方向，不做大幅改写");
        sb.AppendLine("- 可以修正明显错误：时间线矛盾、人物关系矛盾、称谓前后不一、地点跳跃、联系方式/物品/线索/秘密被遗忘、动机断裂、重复桥段");
        sb.AppendLine("- 去AI化：删减空泛比喻和宏大抽象词，降低修辞密度，减少总结式金句、模板化心理描写和过度解释");
        sb.AppendLine("- 改成更像成熟作者的写法：具体动作、真实对白、细节选择、场面推进优先；情绪从人物行为里显出来");
        sb.AppendLine("- 不要输出修复说明、不要列问题、不要加Markdown代码块，只输出修复后的小说正文");
        return sb.ToString();
    }

    private static string BuildRepairUserPrompt(string segment, string continuityLedger, int segmentNumber, int totalSegments)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"这是整部小说的第 {segmentNumber}/{totalSegments} 个待修复片段。请在保持主体内容不大变的前提下修复。");
        sb.AppendLine();
        // The ledger block is left out entirely while the ledger is empty.
        if (!string.IsNullOrWhiteSpace(continuityLedger))
        {
            sb.AppendLine("【前文硬事实账本】");
            sb.AppendLine(continuityLedger);
            sb.AppendLine();
        }
        sb.AppendLine("【本段修复重点】");
        sb.AppendLine("1. 检查并修正时间线、地点、人物状态、联系方式、物品归属、承诺、秘密、称谓、关系和因果逻辑错误。");
        sb.AppendLine("2. 去掉明显AI腔：过度修辞、空洞抽象、重复排比、强行升华、解释性旁白。");
        sb.AppendLine("3. 保留原段主要事件、人物、信息点和章节结构；只有矛盾处才改动事实。");
        // Asking for output close to the original length protects against the model returning a
        // summary in place of the segment.
        sb.AppendLine("4. 输出长度尽量接近原文，不要缩写成摘要。");
        sb.AppendLine();
        sb.AppendLine("【待修复正文】");
        sb.AppendLine(segment);
        return sb.ToString();
    }
    private static string BuildAiTraceReviewSystemPrompt()
    {
        var sb = new StringBuilder();
        sb.AppendLine("/no_think");
        sb.AppendLine("你是一位小说终审编辑，负责审查修复稿中的AI痕迹并做最终去AI化润色。");
        sb.AppendLine("必须遵守：");
        sb.AppendLine("- 保留修复稿的主要事件、人物、章节结构、硬事实和连续性修正，不得改写成新的剧情");
        sb.AppendLine("- 删除或改写AI腔：空洞抽象、万能隐喻、重复排比、模板化心理描写、强行升华、解释性旁白和相似句式堆叠");
        sb.AppendLine("- 专门检查刻意、俗套、与人物视角或场景不贴合的漂亮比喻，尤其是命运、深渊、潮水、星光、齿轮、巨手、灵魂、黑暗、光影、裂缝等高频AI化意象");
        sb.AppendLine("- 保留少量真正贴合场景物件、人物经验和叙事视角的比喻；其余改成具体动作、对白停顿、环境细节或朴素叙述");
        sb.AppendLine("- 专门检查章末钩子是否太刻意：删掉'他们不知道/命运已经/真正的风暴才刚开始'等提示读者的旁白，让悬念落在具体事件、未完成动作或人物选择里");
        sb.AppendLine("- 检查句式节奏是否过度短句化；在符合原文风格时，把连续短句合并为有逻辑层次的长句，让叙述出现自然的长短变化");
        sb.AppendLine("- 用具体动作、真实对白、可感知细节和场面推进替代表态式情绪说明");
        sb.AppendLine("- 若与前文硬事实账本冲突，只做必要纠正，不新增后文必须承担的新设定");
        // The two bracketed markers written below must stay identical to the constants in
        // ParseAiTraceReviewResponse, or the reply will be taken whole as the body.
        sb.AppendLine("- 必须按以下格式输出，不要使用Markdown代码块：");
        sb.AppendLine("【审查结果】");
        sb.AppendLine("用2-4条短句说明发现的AI痕迹和已处理的问题；如果无需明显修改，也要说明原因。");
        sb.AppendLine("【修订正文】");
        sb.AppendLine("最终正文。");
        return sb.ToString();
    }

    private static string BuildAiTraceReviewUserPrompt(string fixedSegment, string continuityLedger, int segmentNumber, int totalSegments)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"这是整部小说第 {segmentNumber}/{totalSegments} 个片段的修复稿。请作为终审编辑进行AI痕迹审查和二次润色。");
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(continuityLedger))
        {
            sb.AppendLine("【前文硬事实账本】");
            sb.AppendLine(continuityLedger);
            sb.AppendLine();
        }
        sb.AppendLine("【待终审修复稿】");
        sb.AppendLine(fixedSegment);
        return sb.ToString();
    }

    private static AiTraceReviewResult ParseAiTraceReviewResponse(string raw, string fallbackContent)
    {
        const string bodyMarker = "【修订正文】";
        const string reportMarker = "【审查结果】";
        var normalized = raw.Trim();
        var bodyIndex = normalized.IndexOf(bodyMarker, StringComparison.Ordinal);
        // Without the body marker, the whole trimmed reply is used as the body and still counts as
        // success, with a fixed note as the report.
        if (bodyIndex < 0)
        {
            return new AiTraceReviewResult(normalized, "AI已返回修订正文，但未按格式提供审查结果。", true);
        }

        // The report is everything before the body marker with the report marker removed, so text
        // the model adds ahead of it lands in the report.
        var reportPart = normalized[..bodyIndex]
            .Replace(reportMarker, string.Empty, StringComparison.Ordinal)
            .Trim();
        var bodyPart = normalized[(bodyIndex + bodyMarker.Length)..].Trim();
        // A reply with markers but an empty body falls back to the first-pass text.
        if (string.IsNullOrWhiteSpace(bodyPart))
        {
            bodyPart = fallbackContent;
        }

        if (string.IsNullOrWhiteSpace(reportPart))
        {
            reportPart = "AI审查完成，未给出具体问题说明。";
        }

        reportPart = CompactReviewReport(reportPart);
        return new AiTraceReviewResult(bodyPart, reportPart, true);
    }

    private static string CompactReviewReport(string report)
    {
        // At most four non-empty lines are kept, with leading dashes, bullets, spaces and tabs
        // removed, then joined with full-width semicolons.
        var lines = report
            .Replace("\r", string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim().TrimStart('-', '•', ' ', '\t'))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Take(4);
        var compact = string.Join("；", lines);
        // Long reports are cut to 260 characters and given "..." so progress messages stay short.
        return compact.Length <= 260 ? compact : compact[..260] + "...";
    }

    private static async Task<string> UpdateContinuityLedgerAsync(
        AIEngineManager aiEngine,
        string currentLedger,
        string fixedSegment,
        CancellationToken ct)
    {
        // Segments over 6000 characters are sampled as their first 2500 and last 3500 characters;
        // for 9000 characters, positions 0–2499 and 5500–8999 are kept.
        var sample = fixedSegment.Length <= 6000
            ? fixedSegment
            : fixedSegment[..2500] + "\n\n...\n\n" + fixedSegment[^3500..];
        var request = new ChatRequest
        {
            SystemPrompt =
                "你是小说连续性记录员。请更新硬事实账本，只保留后文必须遵守的事实。"
                + "关注：时间线、地点、人物关系、联系方式、物品/线索归属、承诺约定、伤病状态、秘密和身份暴露、未解决目标。"
                + "输出20条以内短句列表，不要解释。",
            UserPrompt = "【已有账本】\n" + currentLedger + "\n\n【新修复片段】\n" + sample,
            Config = new AIModelConfig { Temperature = 0.2, MaxTokens = 1200 },
        };

        // The model's answer replaces the whole ledger rather than being appended, so the ledger
        // stays bounded by the 20-item request and the 1200-token cap.
        var response = await aiEngine.ChatAsync("editing", request, ct);
        if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
        {
            // On failure or an empty answer the previous ledger is kept, so one bad call does not
            // erase earlier facts.
            return currentLedger;
        }

        return response.Content.Trim();
    }

    /// <summary>
    /// Succeeded separates a usable review from a failed call; on failure Content is empty and
    /// Report holds the error text.
    /// </summary>
    private sealed record AiTraceReviewResult(string Content, string Report, bool Succeeded);

    /// <summary>
    /// Null or blank input yields the trimmed-or-raw fallback; fences are stripped only when the
    /// text starts with three backticks, and then every fence in the text is removed.
    /// </summary>
    private static string NormalizeRepairedSegment(string? repaired, string fallback)
    {
        var result = string.IsNullOrWhiteSpace(repaired) ? fallback : repaired.Trim();
        if (result.StartsWith("```", StringComparison.Ordinal))
        {
            // The tagged fences are removed before bare backticks, since the other order would
            // leave the words "text" or "markdown" in the body.
            result = result
                .Replace("```text", string.Empty)
                .Replace("```markdown", string.Empty)
                .Replace("```", string.Empty)
                .Trim();
        }
        return result;
    }
}
