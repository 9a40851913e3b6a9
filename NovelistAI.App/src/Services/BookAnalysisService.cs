/*
 * Builds a style report for a novel by mixing local text statistics with a series of chat requests
 * on the "analysis" route that ask for JSON, then maps that report onto StyleSettings.
 * AnalyzeBookAsync drives everything: it splits the text, resolves AIEngineManager from a fresh
 * scope, runs each dimension in a fixed order and passes one shared issues list through all of
 * them. Each dimension keeps its locally computed numbers and replaces them only with fields the
 * model actually returned. Failures are recorded as issues rather than thrown.
 * EnsureAnalysisCompleteness throws at the end when three or more sections are still empty.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NovelistAI.AI.Management;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.Analysis;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NovelistAI.App.Services;

/// <summary>
/// 仿写分析服务实现
/// 调用AI引擎分析文体风格，将分析结果填入虚拟文风系统
/// </summary>
public class BookAnalysisService : IBookAnalysisService
{
    /// <summary>
    /// The provider is stored, not the engine, so that each analysis can open its own scope and
    /// resolve AIEngineManager from it.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<BookAnalysisService> _logger;

    public BookAnalysisService(IServiceProvider services, ILogger<BookAnalysisService> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Runs every dimension one after another with awaits, so the total time is the sum of the chat
    /// calls. Each dimension adds any failure to the shared issues list instead of throwing. The
    /// only exception raised on purpose comes from EnsureAnalysisCompleteness at the end, which is
    /// also the point where cancellation tokens stop mattering.
    /// </summary>
    public async Task<BookAnalysisReport> AnalyzeBookAsync(string content, CancellationToken ct = default)
    {
        // The placeholder title flows into GenerateStyleSettingsFromAnalysisAsync, which produces
        // the name "仿写风格-待分析作品" unless the caller replaces Title first.
        var report = new BookAnalysisReport { Title = "待分析作品" };
        var issues = new List<string>();
        // Fixed-size character slices, with no regard for sentences. For example, 13000 characters
        // become chunks of 6000, 6000 and 1000. Empty content yields no chunks at all.
        var chunks = SplitIntoChunks(content, 6000);
        // Language, dialogue, sentence, narrative and character analysis only ever see this first
        // slice of at most 6000 characters. When the content is empty, the list is empty and the
        // whole (empty) content is used instead.
        var firstChunk = chunks.Count > 0 ? chunks[0] : content;
        // Passages are taken from the full text before any AI call, so they appear in the report
        // even when every request fails.
        var passages = ExtractRepresentativePassages(content, 3);
        report.RepresentativePassages = passages;

        // Disposing the scope at the end of the method ends the engine's lifetime, so aiEngine
        // must not be stored beyond this call.
        using var scope = _services.CreateScope();
        var aiEngine = scope.ServiceProvider.GetRequiredService<AIEngineManager>();

        // When the route is disabled, no chat request is made. Every text field is filled with an
        // explanatory sentence instead of being left empty.
        if (!aiEngine.IsTaskEnabled("analysis"))
        {
            issues.Add("【路由未启用】分析任务路由在AI设置中设为“不启用”，所有AI分析维度均改为本地规则结果。如需完整风格解析，请在AI设置→任务路由里给“分析”选择一个模型后重试。");
            report.Language = new LanguageAnalysis { WordPreference = "分析路由未启用，未抽取用词偏好", RhetoricDevices = [], FrequentWords = [] };
            report.Rhythm = new RhythmAnalysis { PacePattern = "分析路由未启用，未抽取节奏模式", ChapterPaceScores = [] };
            report.Emotion = new EmotionAnalysis { ChapterEmotions = [], EmotionLabels = [], EmotionTrend = "分析路由未启用，未抽取情绪趋势" };
            report.Dialogue = new DialogueAnalysis { DialogueStyle = "分析路由未启用，未抽取对白风格", CharacterVoices = [] };
            report.Sentence = new SentenceAnalysis { LengthPattern = "分析路由未启用，未抽取句式模式", StructurePreference = [] };
            report.Narrative = new NarrativeAnalysis { POV = "分析路由未启用，未抽取叙事视角", Timeline = "分析路由未启用，未抽取时间轴", InfoReveal = "分析路由未启用，未抽取信息铺陈方式", SuspenseTechnique = "分析路由未启用，未抽取悬念技巧" };
            report.ChapterStructure = AnalyzeChapterStructure(content);
            report.Characters = new CharacterAnalysis { IntroductionMethod = "分析路由未启用，未抽取人物", PersonalityMethod = "", ArcPattern = "" };
            report.StyleTags = [];
            report.OverallAssessment = "分析路由未启用，本次报告只展示章节结构统计和代表性段落摘录。请在AI设置里为“分析”任务分配一个模型后重试。";
            report.AnalyzedAt = DateTime.Now;
            // The placeholder strings are what let this check pass. WordPreference, POV,
            // DialogueStyle, LengthPattern and OverallAssessment are all non-blank, so no section
            // counts as missing and no exception is thrown.
            EnsureAnalysisCompleteness(report, issues);
            return report;
        }

        // The order matters further down. GenerateStyleTagsAsync reads Language, Narrative,
        // Rhythm, Emotion, Dialogue and Sentence, and GenerateOverallAssessmentAsync also reads
        // StyleTags. Both must therefore stay after the dimension calls.
        report.Language = await AnalyzeLanguageAsync(aiEngine, firstChunk, issues, ct);
        report.Rhythm = await AnalyzeRhythmAsync(aiEngine, content, chunks, issues, ct);
        report.Emotion = await AnalyzeEmotionAsync(aiEngine, content, chunks, issues, ct);
        report.Dialogue = await AnalyzeDialogueAsync(aiEngine, firstChunk, issues, ct);
        report.Sentence = await AnalyzeSentenceAsync(aiEngine, firstChunk, issues, ct);
        report.Narrative = await AnalyzeNarrativeAsync(aiEngine, firstChunk, issues, ct);
        // Chapter structure is purely local, so it runs on the full content even though the AI
        // dimensions use excerpts.
        report.ChapterStructure = AnalyzeChapterStructure(content);
        report.Characters = await AnalyzeCharactersAsync(aiEngine, firstChunk, issues, ct);
        report.StyleTags = await GenerateStyleTagsAsync(aiEngine, report, issues, ct);
        report.OverallAssessment = await GenerateOverallAssessmentAsync(aiEngine, report, issues, ct);
        report.AnalyzedAt = DateTime.Now;
        // Throws InvalidOperationException when at least three sections are empty. In that case
        // the report built so far is discarded.
        EnsureAnalysisCompleteness(report, issues);

        return report;
    }

    /// <summary>
    /// 将分析报告转换为虚拟文风系统参数
    /// </summary>
    public Task<StyleSettings> GenerateStyleSettingsFromAnalysisAsync(BookAnalysisReport report)
    {
        // Runs no asynchronous work. The mappers only overwrite fields for which the report holds
        // usable data, so every other value keeps the StyleSettings default. Two mappers write
        // into settings.Narrative: MapNarrativeAnalysis sets POV, timeline and suspense, and
        // MapRhythmAnalysis sets Pacing. CoreTheme comes from the first tag; Narrative.InfoReveal
        // fills it only when there are no tags.
        var settings = new StyleSettings
        {
            Name = $"仿写风格-{report.Title}",
            IsPreset = true
        };

        // 映射语言风格
        MapLanguageAnalysis(report.Language, settings.Language);

        // 映射叙事逻辑
        MapNarrativeAnalysis(report.Narrative, settings.Narrative);

        // 映射对话习惯
        MapDialogueAnalysis(report.Dialogue, settings.Dialogue);

        // 映射句式特点
        MapSentenceAnalysis(report.Sentence, settings.Sentence);

        // 映射情感起伏
        MapEmotionAnalysis(report.Emotion, settings.Emotion);

        // 映射行文节奏
        MapRhythmAnalysis(report.Rhythm, settings.Narrative);

        // 映射文风标签
        MapStyleTags(report.StyleTags, settings);

        // 更新主题
        if (string.IsNullOrEmpty(settings.Theme.CoreTheme)) settings.Theme.CoreTheme = report.Narrative.InfoReveal;
        // Uses the local character counts per chapter, excluding whitespace. With 3 chapters of
        // 2000, 2500 and 3000 characters, the target becomes 7500. Any text before the first
        // chapter heading is not counted.
        settings.Audience.TotalTargetWords = report.ChapterStructure.ChapterWordCounts.Sum();

        // Wrapped in a completed task so the interface's async signature is kept without an await.
        return Task.FromResult(settings);
    }

    // ════════════════════════════════════════════════════════════
    // 各维度分析实现
    // ════════════════════════════════════════════════════════════

    private async Task<LanguageAnalysis> AnalyzeLanguageAsync(
        AIEngineManager ai, string content, List<string> issues, CancellationToken ct)
    {
        // The prompt shows the expected JSON shape with sample values. ParseLanguageAnalysis reads
        // each of those property names, so a renamed key in the prompt would silently leave that
        // field at its default.
        var request = new ChatRequest
        {
            SystemPrompt = BuildAnalysisSystemPrompt("语言风格分析"),
            UserPrompt =
                "请分析以下文本的语言风格，返回JSON格式：\n" +
                "{\n" +
                "  \"wordPreference\": [\"用词偏好，如文雅/口语化/书面化\"],\n" +
                "  \"rhetoricDevices\": [\"修辞手法1\", \"修辞手法2\"],\n" +
                "  \"textRatio\": 0.0,\n" +
                "  \"frequentWords\": [\"高频词1\", \"高频词2\", \"高频词3\"],\n" +
                "  \"vocabularyRichness\": 5\n" +
                "}\n\n" +
                $"文本：\n{content}",
            Config = new AIModelConfig { Temperature = 0.3, MaxTokens = 2048 }
        };
        // A failed response and an unparsable reply are both turned into issues inside
        // ParseLanguageAnalysis. The caller always receives a LanguageAnalysis object.
        return ParseLanguageAnalysis(await ai.ChatAsync("analysis", request, ct), issues, "语言风格");
    }

    /// <summary>
    /// Combines local pace scores for up to ten chapters with a pace description from the model.
    /// The model sees only the first chunk, while the scores cover the chapters found in the whole
    /// text.
    /// </summary>
    private async Task<RhythmAnalysis> AnalyzeRhythmAsync(
        AIEngineManager ai, string fullContent, List<string> chunks, List<string> issues, CancellationToken ct)
    {
        // 检测章节边界
        var boundaries = DetectChapterBoundaries(fullContent);
        // One entry per analysed chapter, in order. The list is never padded, so it can hold fewer
        // than ten values.
        var paceScores = new List<double>();

        // 分析每章节的节奏
        foreach (var (start, end) in boundaries.Take(10)) // 最多分析10章
        {
            // Only the first 3000 characters of each chapter are scored. This keeps wordFactor in
            // CalculatePaceScore below 1.0 unless the slice itself is nearly 3000 non-whitespace
            // characters long.
            var chapterContent = fullContent.Substring(start, Math.Min(end - start, 3000));
            var wordCount = CountWords(chapterContent);
            var dialogueCount = CountDialogueLines(chapterContent);
            var sceneSwitches = CountSceneSwitches(chapterContent);

            // 节奏分数 = 对话密度 + 场景切换频率
            var paceScore = CalculatePaceScore(wordCount, dialogueCount, sceneSwitches);
            paceScores.Add(paceScore);
        }

        // 计算平均场景切换频率
        var avgSceneSwitch = boundaries.Count > 0
            ? fullContent.Length / boundaries.Count / 1000.0
            : 0;

        // The average chapter length in thousands of characters is passed to the model as the
        // suggested value. For example, 30000 characters across 10 boundaries gives 3.00. The
        // model may overwrite it below.
        var request = new ChatRequest
        {
            SystemPrompt = BuildAnalysisSystemPrompt("行文节奏分析"),
            UserPrompt = "请分析以下文本的行文节奏，返回JSON格式：\n" +
                $"{{\n  \"pacePattern\": \"节奏描述，如快慢交替/匀速推进/先慢后快\",\n  \"avgSceneSwitchFrequency\": {avgSceneSwitch:F2}\n}}\n\n" +
                $"文本（节选）：\n{chunks.FirstOrDefault() ?? fullContent[..Math.Min(4000, fullContent.Length)]}",
            Config = new AIModelConfig { Temperature = 0.3, MaxTokens = 512 }
        };

        // The "analysis" key selects the task route; every dimension in this class uses the same
        // route.
        var response = await ai.ChatAsync("analysis", request, ct);

        // Local values are placed first so they survive a failed or malformed reply. PacePattern
        // is left at its default when the model gives none.
        var result = new RhythmAnalysis
        {
            ChapterPaceScores = paceScores,
            AvgSceneSwitchFrequency = avgSceneSwitch
        };

        if (response.Success)
        {
            var json = ExtractJson(response.Content);
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("pacePattern", out var pp))
                    result.PacePattern = ReadElementAsString(pp);
                // A numeric reply replaces the local value. A string such as "35%" is turned into
                // 0.35 by ReadElementAsDouble, and any other kind keeps the local value.
                if (doc.RootElement.TryGetProperty("avgSceneSwitchFrequency", out var asf))
                    result.AvgSceneSwitchFrequency = ReadElementAsDouble(asf, result.AvgSceneSwitchFrequency);
            }
            catch (Exception ex) { RecordIssue(issues, "行文节奏", $"结果解析失败：{ex.Message}"); }
        }
        else
        {
            // A null or blank error is replaced with a generic message by RecordIssue.
            RecordIssue(issues, "行文节奏", response.Error);
        }

        return result;
    }

    /// <summary>
    /// Scores the emotion of up to ten chapters from punctuation density, derives a trend from
    /// those scores, and lets the model replace only the trend text.
    /// </summary>
    private async Task<EmotionAnalysis> AnalyzeEmotionAsync(
        AIEngineManager ai, string fullContent, List<string> chunks, List<string> issues, CancellationToken ct)
    {
        // 检测章节边界
        var boundaries = DetectChapterBoundaries(fullContent);
        var emotions = new List<double>();
        var labels = new List<string>();

        foreach (var (start, end) in boundaries.Take(10))
        {
            // Emotion uses a smaller slice than rhythm, the first 2000 characters of each chapter.
            // Only full-width punctuation and the two-character ellipsis are counted.
            var chapterContent = fullContent.Substring(start, Math.Min(end - start, 2000));

            // 简单情绪估计：基于感叹号/问号密度
            var exclamationCount = chapterContent.Count(c => c == '！');
            var questionCount = chapterContent.Count(c => c == '？');
            var ellipsisCount = CountOccurrences(chapterContent, "……");

            // 情绪分数 0~1
            var emotionScore = Math.Min(1.0, exclamationCount * 0.1 + questionCount * 0.05 + ellipsisCount * 0.08);
            // For example, 3 exclamation marks, 2 question marks and 1 ellipsis give 0.3 + 0.1 +
            // 0.08 = 0.48. The label below is then "平稳", because only scores above 0.5 are "激烈"
            // and scores of 0.2 or less are "克制".
            emotions.Add(emotionScore);

            // 情绪标签
            labels.Add(emotionScore > 0.5 ? "激烈" : emotionScore > 0.2 ? "平稳" : "克制");
        }

        // 判断情绪走向
        var trend = DetermineEmotionTrend(emotions);

        var request = new ChatRequest
        {
            SystemPrompt = BuildAnalysisSystemPrompt("情绪起伏分析"),
            UserPrompt = "请分析以下文本的情绪变化，返回JSON格式：\n" +
                "{\n  \"emotionTrend\": \"情绪走向描述，如先抑后扬/持续低沉/跌宕起伏\"\n}\n\n" +
                $"文本（节选）：\n{chunks.FirstOrDefault() ?? fullContent[..Math.Min(4000, fullContent.Length)]}",
            Config = new AIModelConfig { Temperature = 0.3, MaxTokens = 256 }
        };

        var response = await ai.ChatAsync("analysis", request, ct);

        // The local trend is the starting value, so a failed request still leaves one of
        // DetermineEmotionTrend's labels in the report.
        var result = new EmotionAnalysis
        {
            ChapterEmotions = emotions,
            EmotionLabels = labels,
            EmotionTrend = trend
        };

        if (response.Success)
        {
            var json = ExtractJson(response.Content);
            try
            {
                using var doc = JsonDocument.Parse(json);
                // The local trend is the fallback when the property is null or an object. An empty
                // string from the model still replaces it.
                if (doc.RootElement.TryGetProperty("emotionTrend", out var et))
                    result.EmotionTrend = ReadElementAsString(et, trend);
            }
            catch (Exception ex) { RecordIssue(issues, "情感起伏", $"结果解析失败：{ex.Message}"); }
        }
        else
        {
            RecordIssue(issues, "情感起伏", response.Error);
        }

        return result;
    }

    /// <summary>
    /// The local quote-based ratio is computed first and sent in the prompt. The model's reply may
    /// keep or change it.
    /// </summary>
    private async Task<DialogueAnalysis> AnalyzeDialogueAsync(
        AIEngineManager ai, string content, List<string> issues, CancellationToken ct)
    {
        // 计算对话占比
        var dialogueRatio = CalculateDialogueRatio(content);

        var request = new ChatRequest
        {
            SystemPrompt = BuildAnalysisSystemPrompt("对话习惯分析"),
            UserPrompt = $"请分析以下文本的对话特点，返回JSON格式：\n" +
                $"{{\n" +
                $"  \"dialogueRatio\": {dialogueRatio:F2},\n" +
                $"  \"dialogueStyle\": \"对话风格描述，如简洁有力/啰嗦日常/诗意化\",\n" +
                $"  \"characterVoices\": [\"角色1的语言特点\", \"角色2的语言特点\"]\n" +
                $"}}\n\n" +
                $"文本：\n{content}",
            Config = new AIModelConfig { Temperature = 0.3, MaxTokens = 512 }
        };

        var response = await ai.ChatAsync("analysis", request, ct);

        // DialogueStyle and CharacterVoices stay at their defaults unless the reply provides them.
        // EnsureAnalysisCompleteness treats that default state as a missing section.
        var result = new DialogueAnalysis { DialogueRatio = dialogueRatio };

        if (response.Success)
        {
            var json = ExtractJson(response.Content);
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("dialogueStyle", out var ds))
                    result.DialogueStyle = ReadElementAsString(ds);
                if (doc.RootElement.TryGetProperty("characterVoices", out var cv))
                    result.CharacterVoices = ReadElementAsStringList(cv);
                // The model's dialogueRatio wins over the local count whenever it is a number or a
                // parsable string.
                if (doc.RootElement.TryGetProperty("dialogueRatio", out var dr))
                    result.DialogueRatio = ReadElementAsDouble(dr, result.DialogueRatio);
            }
            catch (Exception ex) { RecordIssue(issues, "对话习惯", $"结果解析失败：{ex.Message}"); }
        }
        else
        {
            RecordIssue(issues, "对话习惯", response.Error);
        }

        return result;
    }

    /// <summary>
    /// Works like the dialogue analysis: the local average sentence length is seeded in the prompt
    /// and kept unless the reply supplies a number.
    /// </summary>
    private async Task<SentenceAnalysis> AnalyzeSentenceAsync(
        AIEngineManager ai, string content, List<string> issues, CancellationToken ct)
    {
        // 计算平均句长
        var avgLen = CalculateAvgSentenceLength(content);

        var request = new ChatRequest
        {
            SystemPrompt = BuildAnalysisSystemPrompt("句式特点分析"),
            UserPrompt = $"请分析以下文本的句式特征，返回JSON格式：\n" +
                $"{{\n" +
                $"  \"avgSentenceLength\": {avgLen:F1},\n" +
                $"  \"lengthPattern\": \"长短句搭配描述，如长短交错/以短句为主\",\n" +
                $"  \"structurePreference\": [\"句式结构偏好，如主动句/被动句/倒装句\"]\n" +
                $"}}\n\n" +
                $"文本：\n{content}",
            Config = new AIModelConfig { Temperature = 0.3, MaxTokens = 512 }
        };

        var response = await ai.ChatAsync("analysis", request, ct);

        // Only AvgSentenceLength starts with a value. LengthPattern and StructurePreference depend
        // entirely on the model, which is what the completeness check inspects.
        var result = new SentenceAnalysis { AvgSentenceLength = avgLen };

        if (response.Success)
        {
            var json = ExtractJson(response.Content);
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("avgSentenceLength", out var asl))
                    result.AvgSentenceLength = ReadElementAsDouble(asl, result.AvgSentenceLength);
                if (doc.RootElement.TryGetProperty("lengthPattern", out var lp))
                    result.LengthPattern = ReadElementAsString(lp);
                if (doc.RootElement.TryGetProperty("structurePreference", out var sp))
                    result.StructurePreference = ReadElementAsStringList(sp);
            }
            catch (Exception ex) { RecordIssue(issues, "句式特点", $"结果解析失败：{ex.Message}"); }
        }
        else
        {
            RecordIssue(issues, "句式特点", response.Error);
        }

        return result;
    }

    /// <summary>
    /// This dimension has no local statistic. When the request fails, all four fields stay at their
    /// defaults, which counts toward the three-missing-sections threshold.
    /// </summary>
    private async Task<NarrativeAnalysis> AnalyzeNarrativeAsync(
        AIEngineManager ai, string content, List<string> issues, CancellationToken ct)
    {
        var request = new ChatRequest
        {
            SystemPrompt = BuildAnalysisSystemPrompt("叙事逻辑分析"),
            UserPrompt = "请分析以下文本的叙事逻辑，返回JSON格式：\n" +
                "{\n" +
                "  \"pov\": \"叙事视角，如第一人称/第三人称限知/第三人称全知\",\n" +
                "  \"timeline\": \"时间线，如顺叙/插叙/倒叙/多线并行\",\n" +
                "  \"infoReveal\": \"信息揭示策略，如逐步揭示/悬念延迟\",\n" +
                "  \"suspenseTechnique\": \"悬念手法，如章末设疑/多重悬念\"\n" +
                "}\n\n" +
                $"文本：\n{content}",
            Config = new AIModelConfig { Temperature = 0.3, MaxTokens = 512 }
        };

        var response = await ai.ChatAsync("analysis", request, ct);

        var result = new NarrativeAnalysis();

        if (response.Success)
        {
            var json = ExtractJson(response.Content);
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("pov", out var pov))
                    result.POV = ReadElementAsString(pov);
                if (doc.RootElement.TryGetProperty("timeline", out var timeline))
                    result.Timeline = ReadElementAsString(timeline);
                if (doc.RootElement.TryGetProperty("infoReveal", out var info))
                    result.InfoReveal = ReadElementAsString(info);
                if (doc.RootElement.TryGetProperty("suspenseTechnique", out var suspense))
                    result.SuspenseTechnique = ReadElementAsString(suspense);
            }
            catch (Exception ex) { RecordIssue(issues, "叙事逻辑", $"结果解析失败：{ex.Message}"); }
        }
        else
        {
            RecordIssue(issues, "叙事逻辑", response.Error);
        }

        return result;
    }

    /// <summary>
    /// Character results are not part of EnsureAnalysisCompleteness, so an empty CharacterAnalysis
    /// never causes an exception on its own.
    /// </summary>
    private async Task<CharacterAnalysis> AnalyzeCharactersAsync(
        AIEngineManager ai, string content, List<string> issues, CancellationToken ct)
    {
        var request = new ChatRequest
        {
            SystemPrompt = BuildAnalysisSystemPrompt("人物塑造分析"),
            UserPrompt = "请分析以下文本的人物塑造手法，返回JSON格式：\n" +
                "{\n" +
                "  \"introductionMethod\": \"人物出场方式，如先声夺人/侧面烘托/直接描写\",\n" +
                "  \"personalityMethod\": \"性格塑造手法，如言行展现/心理描写/他人评价\",\n" +
                "  \"arcPattern\": \"人物弧光模式，如成长型/坠落型/圆形/扁平\"\n" +
                "}\n\n" +
                $"文本：\n{content}",
            Config = new AIModelConfig { Temperature = 0.3, MaxTokens = 512 }
        };

        var response = await ai.ChatAsync("analysis", request, ct);

        var result = new CharacterAnalysis();

        if (response.Success)
        {
            var json = ExtractJson(response.Content);
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("introductionMethod", out var im))
                    result.IntroductionMethod = ReadElementAsString(im);
                if (doc.RootElement.TryGetProperty("personalityMethod", out var pm))
                    result.PersonalityMethod = ReadElementAsString(pm);
                if (doc.RootElement.TryGetProperty("arcPattern", out var ap))
                    result.ArcPattern = ReadElementAsString(ap);
            }
            catch (Exception ex) { RecordIssue(issues, "人物塑造", $"结果解析失败：{ex.Message}"); }
        }
        else
        {
            RecordIssue(issues, "人物塑造", response.Error);
        }

        return result;
    }

    /// <summary>
    /// Sends a one-line summary of earlier results rather than the novel text. Tags therefore
    /// depend on the quality of the dimensions already filled in.
    /// </summary>
    private async Task<List<string>> GenerateStyleTagsAsync(
        AIEngineManager ai, BookAnalysisReport report, List<string> issues, CancellationToken ct)
    {
        // Fields that failed earlier appear here as empty values after their labels, for example
        // "视角:;". The model still receives the line.
        var summary = $"语言:{string.Join(",", report.Language.WordPreference)}; " +
                      $"视角:{report.Narrative.POV}; " +
                      $"节奏:{report.Rhythm.PacePattern}; " +
                      $"情绪:{report.Emotion.EmotionTrend}; " +
                      $"对话:{report.Dialogue.DialogueStyle}; " +
                      $"句式:{report.Sentence.LengthPattern}";

        var request = new ChatRequest
        {
            SystemPrompt = "请根据以下分析结果，生成5-8个能概括该作品文风的标签词。返回JSON格式：{\"tags\": [\"标签1\", \"标签2\"]}",
            UserPrompt = summary,
            Config = new AIModelConfig { Temperature = 0.5, MaxTokens = 256 }
        };

        var response = await ai.ChatAsync("analysis", request, ct);
        var tags = new List<string>();

        if (response.Success)
        {
            var json = ExtractJson(response.Content);
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("tags", out var t))
                    tags = ReadElementAsStringList(t);
            }
            catch (Exception ex) { RecordIssue(issues, "文风标签", $"结果解析失败：{ex.Message}"); }
        }
        else
        {
            RecordIssue(issues, "文风标签", response.Error);
        }

        // Guarantees a non-empty tag list, so MapStyleTags always has something to assign even
        // when the request or its parsing failed.
        if (tags.Count == 0)
        {
            tags = ["待补充", "待补充", "待补充"];
        }

        return tags;
    }

    /// <summary>
    /// Asks for plain prose rather than JSON, so the reply is only trimmed and not passed through
    /// ExtractJson.
    /// </summary>
    private async Task<string> GenerateOverallAssessmentAsync(
        AIEngineManager ai, BookAnalysisReport report, List<string> issues, CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine("请根据以下分析结果，生成一段200字左右的文风总体评述。");
        sb.AppendLine($"语言风格：{string.Join(",", report.Language.WordPreference)}，修辞偏好：{string.Join(",", report.Language.RhetoricDevices)}");
        sb.AppendLine($"叙事视角：{report.Narrative.POV}，时间线：{report.Narrative.Timeline}");
        sb.AppendLine($"行文节奏：{report.Rhythm.PacePattern}");
        sb.AppendLine($"情绪走向：{report.Emotion.EmotionTrend}");
        // The ratio is written as a percentage in the prompt, for example 0.357 becomes about
        // 35.70 %.
        sb.AppendLine($"对话风格：{report.Dialogue.DialogueStyle}，对话占比：{report.Dialogue.DialogueRatio:P}");
        sb.AppendLine($"句式特点：{report.Sentence.LengthPattern}，平均句长：{report.Sentence.AvgSentenceLength:F1}");
        sb.AppendLine($"文风标签：{string.Join("、", report.StyleTags)}");

        var request = new ChatRequest
        {
            SystemPrompt = "你是一位文学评论家，请撰写专业、精炼的文风评述。直接输出评述内容，不要加标题或额外说明。",
            UserPrompt = sb.ToString(),
            Config = new AIModelConfig { Temperature = 0.6, MaxTokens = 1024 }
        };

        var response = await ai.ChatAsync("analysis", request, ct);
        if (!response.Success)
        {
            RecordIssue(issues, "总体评述", response.Error);
            // EnsureAnalysisCompleteness compares against this exact sentence, so both literals
            // must stay identical or a failed assessment would stop counting as missing.
            return "分析生成失败。";
        }

        var content = response.Content.Trim();
        if (string.IsNullOrWhiteSpace(content))
        {
            RecordIssue(issues, "总体评述", "AI返回内容为空");
            return "分析生成失败。";
        }

        return content;
    }

    /// <summary>
    /// Counts a section as missing only when every one of its fields is empty. Any single value,
    /// even a placeholder, makes it present. Numeric-only fields such as AvgSentenceLength and
    /// DialogueRatio are not considered.
    /// </summary>
    private void EnsureAnalysisCompleteness(BookAnalysisReport report, List<string> issues)
    {
        var missingSections = new List<string>();

        if (string.IsNullOrWhiteSpace(report.Language.WordPreference) &&
            report.Language.RhetoricDevices.Count == 0 &&
            report.Language.FrequentWords.Count == 0 &&
            report.Language.VocabularyRichness == 0)
        {
            missingSections.Add("语言风格");
        }

        if (string.IsNullOrWhiteSpace(report.Narrative.POV) &&
            string.IsNullOrWhiteSpace(report.Narrative.Timeline) &&
            string.IsNullOrWhiteSpace(report.Narrative.InfoReveal) &&
            string.IsNullOrWhiteSpace(report.Narrative.SuspenseTechnique))
        {
            missingSections.Add("叙事逻辑");
        }

        if (string.IsNullOrWhiteSpace(report.Dialogue.DialogueStyle) &&
            report.Dialogue.CharacterVoices.Count == 0)
        {
            missingSections.Add("对话习惯");
        }

        if (string.IsNullOrWhiteSpace(report.Sentence.LengthPattern) &&
            report.Sentence.StructurePreference.Count == 0)
        {
            missingSections.Add("句式特点");
        }

        // Unlike the other checks, this one also treats the failure sentinel as missing, since the
        // assessment is always non-empty after GenerateOverallAssessmentAsync.
        if (string.IsNullOrWhiteSpace(report.OverallAssessment) ||
            report.OverallAssessment == "分析生成失败。")
        {
            missingSections.Add("总体评述");
        }

        // Five sections are checked, so the exception needs three of them missing. For example, a
        // reply that parses only Language and Narrative leaves Dialogue, Sentence and the
        // assessment empty and throws.
        if (missingSections.Count >= 3)
        {
            // The message carries at most the first four recorded issues, in the order the
            // dimensions ran, which usually puts the earliest failures first.
            var detail = issues.Count > 0
                ? string.Join("；", issues.Take(4))
                : "AI引擎未返回可用的结构化分析结果。";

            throw new InvalidOperationException(
                "以下分析项未生成：" + string.Join("、", missingSections) + "。" + detail);
        }
    }

    /// <summary>
    /// Shared by all JSON-returning dimensions. The instruction to return bare, valid JSON supports
    /// ExtractJson, which still tolerates fences and surrounding text.
    /// </summary>
    private static string BuildAnalysisSystemPrompt(string analysisType)
    {
        return "/no_think\n" +
            $"你是一位专业的文学分析师，正在进行{analysisType}。\n" +
            "请严格按照要求的JSON格式输出分析结果。\n" +
            "注意：\n" +
            "- 不要思考，直接输出JSON\n" +
            "- 基于文本内容客观分析，不要臆测\n" +
            "- 用中文回答\n" +
            "- 确保JSON格式合法，不要在JSON外加其他文字";
    }

    // ════════════════════════════════════════════════════════════
    // 工具方法
    // ════════════════════════════════════════════════════════════

    private static ChapterStructureAnalysis AnalyzeChapterStructure(string content)
    {
        // Counts characters for every detected chapter in full, with no length cap. When there are
        // no headings, these are the three equal segments from DetectChapterBoundaries.
        var boundaries = DetectChapterBoundaries(content);
        var wordCounts = new List<int>();

        for (int i = 0; i < boundaries.Count; i++)
        {
            var (start, end) = boundaries[i];
            var chapterContent = content.Substring(start, end - start);
            wordCounts.Add(CountWords(chapterContent));
        }

        // The classification is based on the number of chapters, not on total length. Headless
        // text always yields 3 segments and is labelled "短篇结构", 12 headings give "中篇结构", and 20 or
        // more give "长篇结构".
        var structure = boundaries.Count switch
        {
            < 5 => "短篇结构",
            < 20 => "中篇结构",
            _ => "长篇结构"
        };

        return new ChapterStructureAnalysis
        {
            ChapterWordCounts = wordCounts,
            Structure = structure,
            HookStrategy = DetectHookStrategy(content)
        };
    }

    /// <summary>
    /// Checks the whole text and returns the first matching rule. A text containing both a
    /// full-width question mark and an ellipsis is "悬念设疑" even if it also contains "突然".
    /// </summary>
    private static string DetectHookStrategy(string content)
    {
        // 简单检测：文本中是否有悬念标记
        if (content.Contains("？") && content.Contains("……"))
            return "悬念设疑";
        if (content.Contains("突然") || content.Contains("忽然"))
            return "突发事件";
        if (content.Contains("原来") || content.Contains("没想到"))
            return "反转揭秘";
        return "自然推进";
    }

    /// <summary>
    /// The loop advances by chunkSize, so every chunk except possibly the last has exactly
    /// chunkSize characters. chunkSize must be positive or the loop never ends.
    /// </summary>
    private static List<string> SplitIntoChunks(string content, int chunkSize)
    {
        var chunks = new List<string>();
        for (int i = 0; i < content.Length; i += chunkSize)
        {
            var length = Math.Min(chunkSize, content.Length - i);
            chunks.Add(content.Substring(i, length));
        }
        return chunks;
    }

    /// <summary>
    /// Paragraphs are split on blank lines. Text separated only by single line breaks forms one
    /// paragraph.
    /// </summary>
    private static List<string> ExtractRepresentativePassages(string content, int count)
    {
        // 从文本中均匀提取代表性段落
        var paragraphs = content.Split(["\n\n", "\r\n\r\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // With count or fewer paragraphs, all of them are returned untruncated, so the
        // 500-character limit below does not apply in this case.
        if (paragraphs.Count <= count)
            return [.. paragraphs.Take(count)];

        var step = paragraphs.Count / count;
        var result = new List<string>();
        for (int i = 0; i < count; i++)
        {
            // Picks the middle of each of count equal bands. With 10 paragraphs and count 3, step
            // is 3 and the indices are 1, 4 and 7; the remainder paragraph (index 9) is never
            // chosen.
            var index = Math.Min(i * step + step / 2, paragraphs.Count - 1);
            var excerpt = paragraphs[index];
            // Long excerpts are cut to 500 characters plus "...", so the stored text can be 503
            // characters long.
            result.Add(excerpt.Length > 500 ? excerpt[..500] + "..." : excerpt);
        }

        return result;
    }

    /// <summary>
    /// Returns half-open ranges (start inclusive, end exclusive). They are used directly as
    /// Substring arguments, so end must never be less than start.
    /// </summary>
    private static List<(int Start, int End)> DetectChapterBoundaries(string content)
    {
        var boundaries = new List<(int, int)>();

        // 简单章节检测：查找 "第X章" 或类似模式
        var chapterPattern = new Regex(@"第[一二三四五六七八九十百千零〇\d]+[章节回]", RegexOptions.Compiled);
        // Headings are recognised anywhere in the text, including inside sentences. Every match
        // starts a new range.
        var matches = chapterPattern.Matches(content);

        if (matches.Count == 0)
        {
            // 没有章节标记，平均分为三段
            var segmentLength = content.Length / 3;
            // Without headings, the last segment absorbs the remainder. For 10 characters the
            // ranges are (0,3), (3,6) and (6,10). For text shorter than 3 characters, the first
            // two ranges are empty.
            for (int i = 0; i < 3; i++)
            {
                var start = i * segmentLength;
                var end = i == 2 ? content.Length : (i + 1) * segmentLength;
                boundaries.Add((start, end));
            }
            return boundaries;
        }

        for (int i = 0; i < matches.Count; i++)
        {
            // Each range starts at its heading and runs to the next heading. Any preface before
            // the first heading belongs to no chapter.
            var start = matches[i].Index;
            var end = i < matches.Count - 1 ? matches[i + 1].Index : content.Length;
            boundaries.Add((start, end));
        }

        return boundaries;
    }

    /// <summary>
    /// Counts characters rather than words, removing only carriage returns, line feeds and ASCII
    /// spaces. Tabs and full-width spaces are still counted.
    /// </summary>
    private static int CountWords(string text)
    {
        // 中文按字符数计算（排除空白）
        if (string.IsNullOrEmpty(text))
            return 0;

        return text.Replace("\r", "").Replace("\n", "").Replace(" ", "").Length;
    }

    /// <summary>
    /// Counts quote marks and halves the total, so 6 quote characters give 3. An odd leftover mark
    /// is dropped by the integer division.
    /// </summary>
    private static int CountDialogueLines(string text)
    {
        // 检测对话（按引号成对计数）
        return text.Count(c => c == '"' || c == '“' || c == '”') / 2;
    }

    /// <summary>
    /// The three markers are counted independently. A run of six blank lines or "******" therefore
    /// counts twice for its pattern.
    /// </summary>
    private static int CountSceneSwitches(string text)
    {
        // 检测场景切换标记
        var patterns = new[] { "\n\n\n", "***", "---" };
        int count = 0;
        foreach (var pattern in patterns)
        {
            count += CountOccurrences(text, pattern);
        }
        return count;
    }

    /// <summary>
    /// Matches do not overlap because the search resumes after each match. "……" inside "…………"
    /// counts twice, not three times. The pattern must be non-empty or the loop never advances.
    /// </summary>
    private static int CountOccurrences(string text, string pattern)
    {
        int count = 0;
        int index = 0;
        while ((index = text.IndexOf(pattern, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += pattern.Length;
        }
        return count;
    }

    /// <summary>
    /// Each factor is capped at 1.0, so the score ranges from 0 to 1. Example: 3000 characters, 10
    /// dialogues and 2 switches give 0.5×0.4 + 0.4×0.3 + 1.0×0.3 = 0.62.
    /// </summary>
    private static double CalculatePaceScore(int words, int dialogueCount, int sceneSwitches)
    {
        // 节奏分数：对话密度 * 0.4 + 场景切换 * 0.3 + 字数因子 * 0.3
        var dialogueFactor = Math.Min(1.0, dialogueCount / 20.0);
        var switchFactor = Math.Min(1.0, sceneSwitches / 5.0);
        var wordFactor = Math.Min(1.0, words / 3000.0);
        return dialogueFactor * 0.4 + switchFactor * 0.3 + wordFactor * 0.3;
    }

    /// <summary>
    /// Counts the characters between paired quotes, including both quote marks, as a share of the
    /// whole text including whitespace.
    /// </summary>
    private static double CalculateDialogueRatio(string content)
    {
        if (string.IsNullOrEmpty(content))
            return 0;

        var total = content.Length;
        var dialogueChars = 0;
        var inQuote = false;
        var quoteStart = 0;

        foreach (var (c, i) in content.Select((c, i) => (c, i)))
        {
            // Curly and straight quotes all toggle the same state, so a closing mark can open a
            // span. A final unmatched quote adds nothing.
            if (c == '\u201C' || c == '\u201D' || c == '"')
            {
                if (!inQuote)
                {
                    inQuote = true;
                    quoteStart = i;
                }
                else
                {
                    inQuote = false;
                    // Example: in 他说“你好”。 the quotes sit at indexes 2 and 5. That adds 4
                    // characters out of a total of 7, giving a ratio of about 0.57.
                    dialogueChars += i - quoteStart + 1;
                }
            }
        }

        return total > 0 ? (double)dialogueChars / total : 0;
    }

    /// <summary>
    /// Splits on Chinese and ASCII sentence terminators and averages the trimmed lengths. "你好。再见！"
    /// gives two sentences of length 2, so the average is 2.0.
    /// </summary>
    private static double CalculateAvgSentenceLength(string content)
    {
        if (string.IsNullOrEmpty(content))
            return 0;

        var sentences = content.Split(new[] { '。', '！', '？', '；', '!', '?', ';' },
            StringSplitOptions.RemoveEmptyEntries);

        if (sentences.Length == 0)
            return 0;

        // Pieces that contain only whitespace still count in the divisor while adding 0 length.
        // Blank lines between sentences therefore lower the average.
        return sentences.Sum(s => s.Trim().Length) / (double)sentences.Length;
    }

    /// <summary>
    /// Compares the average of the first half of the scores with the second half. For 5 values, the
    /// first half holds 2 and the second holds 3.
    /// </summary>
    private static string DetermineEmotionTrend(List<double> emotions)
    {
        if (emotions.Count < 2)
            return "数据不足";

        var firstHalf = emotions.Take(emotions.Count / 2).Average();
        var secondHalf = emotions.Skip(emotions.Count / 2).Average();
        var diff = secondHalf - firstHalf;

        if (diff > 0.2)
            return "先抑后扬";
        if (diff < -0.2)
            return "先扬后抑";

        // Computes the mean squared deviation from the overall average (a variance, not a standard
        // deviation). Example: [0.1, 0.3, 0.1, 0.3] has equal halves and a variance of 0.01, so
        // the result is "平稳推进".
        var variance = emotions.Average(e => Math.Pow(e - emotions.Average(), 2));
        if (variance > 0.05)
            return "跌宕起伏";

        return "平稳推进";
    }

    /// <summary>
    /// Strips a leading code fence, then keeps everything from the first '{' to the last '}'. When
    /// there are no braces, the trimmed text is passed on unchanged, and JsonDocument.Parse then
    /// fails in the caller.
    /// </summary>
    private static string ExtractJson(string text)
    {
        text = text.Trim();
        if (text.StartsWith("```"))
        {
            text = text.Replace("```json", "").Replace("```", "").Trim();
        }
        // The match is greedy, so two separate JSON objects in one reply are captured as one span
        // and will not parse.
        var match = Regex.Match(text, @"\{[\s\S]*\}");
        if (match.Success)
            text = match.Value;

        return FixJson(text);
    }

    /// <summary>
    /// 修复 AI 返回的常见 JSON 格式问题（遍历字符，仅在字符串外处理）
    ///  - 去掉 // 注释
    ///  - 去掉尾部逗号
    ///  - 单引号替换为双引号
    /// </summary>
    private static string FixJson(string json)
    {
        var sb = new StringBuilder(json.Length);
        bool inString = false;
        bool isEscaped = false;

        for (int i = 0; i < json.Length; i++)
        {
            char c = json[i];

            if (isEscaped)
            {
                sb.Append(c);
                isEscaped = false;
                continue;
            }

            // Backslashes are treated as escapes only inside strings, so the escaped character,
            // including an escaped quote, is copied without toggling inString.
            if (c == '\\' && inString)
            {
                sb.Append(c);
                isEscaped = true;
                continue;
            }

            // 双引号切换字符串内外状态
            if (c == '"')
            {
                inString = !inString;
                sb.Append(c);
                continue;
            }

            // 非字符串区域处理
            if (!inString)
            {
                // 跳过注释
                if (c == '/' && i + 1 < json.Length && json[i + 1] == '/')
                {
                    while (i < json.Length && json[i] != '\n') i++;
                    // The scan stops on the newline. The newline is appended here, and the loop's
                    // i++ then steps past it, so it is not copied twice.
                    if (i < json.Length) sb.Append('\n');
                    continue;
                }

                // 尾部逗号检测
                if (c == ',')
                {
                    int j = i + 1;
                    while (j < json.Length && char.IsWhiteSpace(json[j])) j++;
                    // Example: "{'a': 1,}" becomes "{\"a\": 1}". The comma is dropped because only
                    // whitespace separates it from the closing brace.
                    if (j < json.Length && (json[j] == '}' || json[j] == ']'))
                    {
                        continue; // 跳过尾部逗号
                    }
                }

                // 单引号 → 双引号
                if (c == '\'')
                {
                    // Only double quotes update inString. Text inside a string that was
                    // single-quoted is therefore still processed as code, so a comma or // inside
                    // such a string is also changed.
                    sb.Append('"');
                    continue;
                }
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Starts from a default LanguageAnalysis and overwrites only the keys found. A failed response
    /// or a parse error returns that default object with an issue recorded.
    /// </summary>
    private static LanguageAnalysis ParseLanguageAnalysis(ChatResponse response, List<string> issues, string sectionName)
    {
        var analysis = new LanguageAnalysis();
        if (!response.Success)
        {
            RecordIssue(issues, sectionName, response.Error);
            return analysis;
        }

        var json = ExtractJson(response.Content);
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("wordPreference", out var wp))
                analysis.WordPreference = ReadElementAsString(wp);
            if (doc.RootElement.TryGetProperty("rhetoricDevices", out var rd))
                analysis.RhetoricDevices = ReadElementAsStringList(rd);
            if (doc.RootElement.TryGetProperty("textRatio", out var tr))
                analysis.TextRatio = ReadElementAsDouble(tr, analysis.TextRatio);
            if (doc.RootElement.TryGetProperty("frequentWords", out var fw))
                analysis.FrequentWords = ReadElementAsStringList(fw);
            if (doc.RootElement.TryGetProperty("vocabularyRichness", out var vr))
                analysis.VocabularyRichness = ReadElementAsInt(vr, analysis.VocabularyRichness);
        }
        catch (Exception ex) { RecordIssue(issues, sectionName, $"结果解析失败：{ex.Message}"); }

        return analysis;
    }

    /// <summary>
    /// Builds entries such as "语言风格：…". These are later joined with "；" in the completeness
    /// exception.
    /// </summary>
    private static void RecordIssue(List<string> issues, string sectionName, string? error)
    {
        var detail = string.IsNullOrWhiteSpace(error) ? "AI未返回可用结果" : error.Trim();
        issues.Add($"{sectionName}：{detail}");
    }

    /// <summary>
    /// Accepts any JSON kind the model might return for a text field. Arrays are joined with "、"
    /// recursively, for example ["文雅","口语化"] becomes "文雅、口语化". Null and objects yield the fallback.
    /// </summary>
    private static string ReadElementAsString(JsonElement element, string fallback = "")
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? fallback,
            JsonValueKind.Array => string.Join(
                "、",
                element.EnumerateArray()
                    .Select(v => ReadElementAsString(v))
                    .Where(v => !string.IsNullOrWhiteSpace(v))),
            JsonValueKind.Number => element.ToString(),
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            _ => fallback
        };
    }

    /// <summary>
    /// A single string is split on list separators, so "比喻、排比" and ["比喻","排比"] give the same
    /// two-item list. Blank items are dropped in both cases.
    /// </summary>
    private static List<string> ReadElementAsStringList(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.Array => element.EnumerateArray()
                .Select(v => ReadElementAsString(v))
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .ToList(),
            JsonValueKind.String => SplitListString(element.GetString()),
            _ => []
        };
    }

    /// <summary>
    /// A number is used as is. A string ending with a half-width or full-width percent sign is
    /// divided by 100, so "35%" gives 0.35 while "0.35" stays 0.35.
    /// </summary>
    private static double ReadElementAsDouble(JsonElement element, double fallback = 0)
    {
        if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var num))
            return num;

        if (element.ValueKind == JsonValueKind.String)
        {
            var raw = element.GetString() ?? string.Empty;
            var trimmed = raw.Trim().TrimEnd('%', '％');
            if (double.TryParse(trimmed, out var parsed))
                return raw.Contains('%') || raw.Contains('％') ? parsed / 100.0 : parsed;
        }

        return fallback;
    }

    /// <summary>
    /// A non-integral number such as 7.5 fails TryGetInt32 and returns the fallback. A string uses
    /// its first run of digits, so "约7分" gives 7.
    /// </summary>
    private static int ReadElementAsInt(JsonElement element, int fallback = 0)
    {
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var num))
            return num;

        if (element.ValueKind == JsonValueKind.String)
        {
            var digits = Regex.Match(element.GetString() ?? string.Empty, @"-?\d+");
            if (digits.Success && int.TryParse(digits.Value, out var parsed))
                return parsed;
        }

        return fallback;
    }

    /// <summary>
    /// Splits on Chinese and ASCII commas, enumeration commas, semicolons and line breaks, and
    /// trims each item.
    /// </summary>
    private static List<string> SplitListString(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return [];

        return value
            .Split(['、', '，', ',', '；', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    /// <summary>
    /// List fields are only replaced when they have content. The three enum fields are always
    /// overwritten, even when the report holds only defaults.
    /// </summary>
    private static void MapLanguageAnalysis(LanguageAnalysis analysis, LanguageStyle style)
    {
        if (!string.IsNullOrEmpty(analysis.WordPreference))
        {
            style.WordPreference = analysis.WordPreference.Split(['/', '、', '，'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        if (analysis.RhetoricDevices.Count > 0)
        {
            style.RhetoricPreference = analysis.RhetoricDevices;
        }

        // A TextRatio the model never supplied stays 0 and maps to PureColloquial. 0.25 gives
        // Balanced, and 0.4 or more gives MostlyClassical.
        style.TextRatio = analysis.TextRatio switch
        {
            < 0.2 => TextRatio.PureColloquial,
            < 0.4 => TextRatio.Balanced,
            _ => TextRatio.MostlyClassical
        };

        // The richness score is expected on a small integer scale. 5 falls through "< 5" and maps
        // to Advanced, while 7 or more maps to Erudite.
        style.VocabularyDifficulty = analysis.VocabularyRichness switch
        {
            < 3 => VocabularyDifficulty.Accessible,
            < 5 => VocabularyDifficulty.Moderate,
            < 7 => VocabularyDifficulty.Advanced,
            _ => VocabularyDifficulty.Erudite
        };

        // Based on how many devices were listed. 4 devices give Rich, and none gives Minimal.
        style.RhetoricDensity = analysis.RhetoricDevices.Count switch
        {
            0 => RhetoricDensity.Minimal,
            < 3 => RhetoricDensity.Moderate,
            < 6 => RhetoricDensity.Rich,
            _ => RhetoricDensity.Ornate
        };
    }

    /// <summary>
    /// Matching is on the exact whole string. "第三人称限知" reaches ThirdLimited only through the
    /// default arm, and a longer answer such as "第一人称视角" also falls to ThirdLimited.
    /// </summary>
    private static void MapNarrativeAnalysis(NarrativeAnalysis analysis, NarrativeStyle style)
    {
        style.POV = analysis.POV switch
        {
            "第一人称" => NarrativePOV.FirstPerson,
            "第二人称" => NarrativePOV.SecondPerson,
            "第三人称全知" or "第三人称全知视角" => NarrativePOV.ThirdOmniscient,
            "多视角" or "多视角切换" => NarrativePOV.MultiPOV,
            _ => NarrativePOV.ThirdLimited
        };

        style.Timeline = analysis.Timeline switch
        {
            "倒叙" => NarrativeTimeline.ReverseChronological,
            "插叙" => NarrativeTimeline.Flashback,
            "多线并行" => NarrativeTimeline.MultiThread,
            "非线性" => NarrativeTimeline.Nonlinear,
            _ => NarrativeTimeline.Chronological
        };

        // Any answer not listed, including the empty string from a failed request, maps to
        // Gradual.
        style.InfoReveal = analysis.InfoReveal switch
        {
            "一次性揭露" or "全盘托出" => InfoRevealStrategy.AllAtOnce,
            "悬念延迟" => InfoRevealStrategy.DelayedSuspense,
            "多次反转" => InfoRevealStrategy.MultipleTwists,
            _ => InfoRevealStrategy.Gradual
        };

        style.Suspense = analysis.SuspenseTechnique switch
        {
            "跨章悬念" => SuspenseStrategy.CrossChapter,
            "多重悬念" => SuspenseStrategy.Multiple,
            "不设悬念" or "无悬念" => SuspenseStrategy.None,
            _ => SuspenseStrategy.ChapterEnd
        };
    }

    private static void MapDialogueAnalysis(DialogueAnalysis analysis, DialogueStyle style)
    {
        // Converts the fraction to a whole percentage by truncation, so 0.357 becomes 35.
        style.DialogueRatio = (int)(analysis.DialogueRatio * 100);
        if (!string.IsNullOrEmpty(analysis.DialogueStyle))
        {
            style.DialogueType = analysis.DialogueStyle;
        }

        // Uses only the number of distinct voice descriptions as a 1 to 3 differentiation level:
        // none gives 1, one gives 2, and two or more give 3.
        style.CharacterVoiceDifferentiation = analysis.CharacterVoices.Count switch
        {
            0 => 1,
            1 => 2,
            _ => 3
        };
    }

    private static void MapSentenceAnalysis(SentenceAnalysis analysis, SentenceStyle style)
    {
        // 18.4 characters per sentence gives MediumShort. An average of 0 from empty input gives Short.
        style.AvgLength = analysis.AvgSentenceLength switch
        {
            < 15 => SentenceLength.Short,
            < 25 => SentenceLength.MediumShort,
            < 40 => SentenceLength.MediumLong,
            _ => SentenceLength.Long
        };

        if (!string.IsNullOrEmpty(analysis.LengthPattern))
        {
            // Checks substrings, so "长短交错" contains both characters and gives Mixed. A pattern
            // containing neither leaves Rhythm unchanged.
            if (analysis.LengthPattern.Contains("短") && analysis.LengthPattern.Contains("长"))
                style.Rhythm = SentenceRhythm.Mixed;
            else if (analysis.LengthPattern.Contains("短"))
                style.Rhythm = SentenceRhythm.AllShort;
            else if (analysis.LengthPattern.Contains("长"))
                style.Rhythm = SentenceRhythm.AllLong;
        }

        if (analysis.StructurePreference.Count > 0)
        {
            style.StructurePreference = analysis.StructurePreference;
        }
    }

    /// <summary>
    /// Exact labels from DetermineEmotionTrend map to named curves. Free-form text from the model,
    /// such as "先抑后扬，结尾高潮", maps to Custom.
    /// </summary>
    private static void MapEmotionAnalysis(EmotionAnalysis analysis, EmotionStyle style)
    {
        style.Curve = analysis.EmotionTrend switch
        {
            "先抑后扬" => EmotionCurve.VShape,
            "先扬后抑" => EmotionCurve.InvertedV,
            "跌宕起伏" => EmotionCurve.WShape,
            "平稳推进" => EmotionCurve.Flat,
            _ => EmotionCurve.Custom
        };
    }

    /// <summary>
    /// Tests "交替" and "变" before "快", so "快慢交替" becomes Variable, while "先慢后快" becomes Fast
    /// because it contains "快". An empty pattern leaves Pacing untouched.
    /// </summary>
    private static void MapRhythmAnalysis(RhythmAnalysis analysis, NarrativeStyle style)
    {
        // 用行文节奏更新叙事节奏
        if (!string.IsNullOrEmpty(analysis.PacePattern))
        {
            // 根据节奏模式调整文风的节奏参数
            if (analysis.PacePattern.Contains("交替") || analysis.PacePattern.Contains("变"))
            {
                style.Pacing = NarrativePacing.Variable;
            }
            else if (analysis.PacePattern.Contains("快"))
            {
                style.Pacing = NarrativePacing.Fast;
            }
            else if (analysis.PacePattern.Contains("慢"))
            {
                style.Pacing = NarrativePacing.Slow;
            }
            else
            {
                style.Pacing = NarrativePacing.Balanced;
            }
        }
    }

    private static void MapStyleTags(List<string> tags, StyleSettings style)
    {
        if (tags.Count == 0) return;

        // 标签映射为文风关键词
        style.Theme.Motifs = tags;
        // The placeholder tags from GenerateStyleTagsAsync are assigned like real ones.
        style.Theme.CoreTheme = tags.FirstOrDefault() ?? string.Empty;
    }
}
