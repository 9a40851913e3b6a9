/*
 * Job 13 (book analysis): AnalysisViewModel and BookAnalysisService from the program's container;
 * the AI dimensions come from the LLM stand-in on the "analysis" route.
 */
using System.Text;
using NovelistAI.AI.Management;
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class AnalysisTests
{
    /// <summary>A made-up text of about 3000 characters: mostly dialogue, or mostly narration.</summary>
    private static string Book(bool dialogue)
    {
        var sb = new StringBuilder();
        // Three chapters of twelve identical paragraphs each, so the dialogue book is almost all
        // quoted speech and the narration book has no quotation marks at all.
        for (var i = 1; i <= 3; i++)
        {
            sb.Append($"第{i}章 雨夜\n\n");
            for (var j = 0; j < 12; j++)
                sb.Append(dialogue
                    ? "“你来了？”张三笑道。“来了。”李四答。“走吧！”“好。”\n\n"
                    : "暮色沉沉压在城头，长街尽处的灯火一盏接一盏亮起来，照着那些被雨水打湿了多年的青石板和檐下默默等人的旅客，远处钟声缓缓传来，像是旧日的回声。\n\n");
        }
        return sb.ToString();
    }

    [Fact]
    public async Task Analysis_fills_every_checked_section_and_maps_dialogue_and_narration_apart()
    {
        using var app = new TestApp();
        // UseStandInAsync points the analysis route at the test server; without it the route stays
        // off, as the second test shows.
        await app.UseStandInAsync();
        var page = app.Get<AnalysisViewModel>();
        var analysis = app.Get<IBookAnalysisService>();

        page.BookContent = Book(dialogue: true);
        // Each checked section of the report must come back non-empty, and neither the failure
        // text nor the "待补充" tag may appear.
        await page.AnalyzeCommand.ExecuteAsync(null);
        var report = page.Report!;
        Assert.StartsWith("分析完成", page.AnalysisProgress);
        Assert.NotEmpty(report.Language.WordPreference);
        Assert.NotEmpty(report.Narrative.POV);
        Assert.NotEmpty(report.Dialogue.DialogueStyle);
        Assert.NotEmpty(report.Sentence.LengthPattern);
        Assert.NotEqual("分析生成失败。", report.OverallAssessment);
        Assert.DoesNotContain("待补充", report.StyleTags);
        // The page's style preview must be exactly the system prompt built from the settings
        // derived from this report.
        var talk = await analysis.GenerateStyleSettingsFromAnalysisAsync(report);
        Assert.Equal(app.Get<IStyleService>().BuildSystemPrompt(talk), page.StylePreview);

        page.ClearAllCommand.Execute(null);
        // ClearAll resets the report to null and empties both the book text and the preview.
        Assert.Equal((null, "", ""), (page.Report, page.BookContent, page.StylePreview));
        // The narration book goes straight through the service, without the page.
        var prose = await analysis.GenerateStyleSettingsFromAnalysisAsync(await analysis.AnalyzeBookAsync(Book(dialogue: false)));
        // The dialogue book must map to a dialogue ratio above 50 and the narration book to
        // exactly 0.
        Assert.True(talk.Dialogue.DialogueRatio > 50 && prose.Dialogue.DialogueRatio == 0, $"{talk.Dialogue.DialogueRatio} {prose.Dialogue.DialogueRatio}");
        // Short paragraphs of speech give short sentences; the long narrative paragraph gives long
        // ones.
        Assert.Equal((SentenceLength.Short, SentenceLength.Long), (talk.Sentence.AvgLength, prose.Sentence.AvgLength));
    }

    [Fact]
    public async Task Analysis_fails_when_three_sections_stay_empty_but_not_when_the_route_is_off()
    {
        // No UseStandInAsync here, so the analysis route is not enabled: the run still completes,
        // and the overall assessment says the route is off.
        using var app = new TestApp();
        var page = app.Get<AnalysisViewModel>();
        page.BookContent = Book(dialogue: false);
        await page.AnalyzeCommand.ExecuteAsync(null);
        Assert.StartsWith("分析完成", page.AnalysisProgress);
        Assert.StartsWith("分析路由未启用", page.Report!.OverallAssessment);

        // An engine nobody answers for: every AI dimension stays empty.
        app.Get<AIEngineManager>().RegisterEngine(new AIEngineConfig
        {
            Name = "无人应答", Provider = "openai", ApiUrl = "http://127.0.0.1:9/v1/chat/completions", ApiKey = "k", DefaultModel = "m",
        });
        // The page is cleared before the second run, so the failure below comes from the new
        // engine alone.
        page.ClearAllCommand.Execute(null);
        page.BookContent = Book(dialogue: false);
        await page.AnalyzeCommand.ExecuteAsync(null);
        // With an engine that gets no reply, all five AI sections stay empty; the progress text
        // names them all and no report is kept.
        Assert.StartsWith("分析失败：以下分析项未生成：语言风格、叙事逻辑、对话习惯、句式特点、总体评述。", page.AnalysisProgress);
        Assert.Null(page.Report);
    }
}
