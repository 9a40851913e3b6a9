/*
 * Style settings through StyleRepository: the project style picked among several rows, and the
 * system prompt StylePromptBuilder writes for a style (the round trip and presets are tried through
 * the style page).
 */
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.Style;
using NovelistAI.Data.Repositories;

namespace NovelistAI.Tests.Data;

/// <summary>
/// Tests StyleRepository against a SQLite database that the TestDb fixture creates once for the
/// whole class, so rows written by one test stay visible to the others. One test saves a preset and
/// two ordinary styles under a project and checks the single-style lookup. Two others pass
/// StyleSettings to BuildSystemPrompt and check which lines the text holds. The first test uses a
/// fresh project id so that rows shared with other tests cannot affect it.
/// </summary>
public class StyleStoreTests(TestDb db) : IClassFixture<TestDb>
{
    private readonly StyleRepository _repo = new(db.Cs);

    /// <summary>
    /// Every section is filled so the prompt tests can see each part. The project id parameter lets
    /// the same settings serve as a stored row or as unsaved input with null.
    /// </summary>
    private static StyleSettings Lyrical(Guid? projectId) => new()
    {
        ProjectId = projectId, Name = "抒情",
        Language = new() { TextRatio = TextRatio.MostlyClassical, WordPreference = ["古雅"], RhetoricPreference = ["比喻"] },
        Narrative = new() { POV = NarrativePOV.FirstPerson, POVSwitch = POVSwitchStrategy.ByChapter },
        Tone = new() { BaseTones = ["悲凉", "温情"], ToneRatios = [70], Atmosphere = "雨夜" },
        Description = new() { Depth = DescriptionDepth.Lavish, Senses = ["听觉"], EnvironmentRatio = 30 },
        Dialogue = new() { DialogueRatio = 20, DialogueTag = "说", Subtext = 2 },
        Emotion = new() { Curve = EmotionCurve.Wave, ClimaxChapters = [12, 30] },
        Rating = new() { AgeRating = AgeRating.Plus16, EnableWordFilter = false, FilteredWords = ["血"] },
        Theme = new() { CoreTheme = "离别", Motifs = ["月"] },
        Audience = new() { Audience = "成人", MinWordsPerChapter = 2000, MaxWordsPerChapter = 3000 },
    };

    [Fact]
    public async Task GetProjectStyle_skips_preset_rows_of_the_project()
    {
        var projectId = Guid.NewGuid();
        var preset = Lyrical(projectId);
        preset.IsPreset = true;
        // These two non-preset rows are alike, so the lookup may return either one. The assertion
        // accepts both ids instead of relying on order.
        var (first, second) = (Lyrical(projectId), Lyrical(projectId));
        foreach (var s in new[] { preset, first, second }) await _repo.CreateStyleAsync(s);

        var picked = await _repo.GetProjectStyleAsync(projectId);

        Assert.Contains(picked!.Id, new[] { first.Id, second.Id });
        // The list call returns all three rows, preset included. This shows the preset was stored
        // and that only the single-style lookup skips it.
        Assert.Equal(3, (await _repo.GetProjectStylesAsync(projectId)).Count);
        // A project with no rows gives null.
        Assert.Null(await _repo.GetProjectStyleAsync(Guid.NewGuid()));
    }

    [Fact]
    public void BuildSystemPrompt_follows_the_settings_it_is_given()
    {
        var lyrical = _repo.BuildSystemPrompt(Lyrical(null));
        var plain = Lyrical(null);
        // Changing the view, enabling the filter and emptying the theme makes each assertion on
        // spare test a section that follows its setting.
        plain.Narrative = new() { POV = NarrativePOV.ThirdOmniscient, POVSwitch = POVSwitchStrategy.None };
        plain.Rating.EnableWordFilter = true;
        plain.Theme = new();
        var spare = _repo.BuildSystemPrompt(plain);

        Assert.Contains("- 叙事视角：第一人称", lyrical);
        Assert.Contains("- 视角切换：按章节切换", lyrical);
        // ToneRatios holds one value, so only the first tone gets a percentage.
        Assert.Contains("- 整体基调：悲凉(70%) + 温情", lyrical);
        Assert.Contains("- 情感爆发点章节：12、30", lyrical);
        Assert.Contains("- 每章字数：2000-3000字", lyrical);
        Assert.Contains("【主题与母题】", lyrical);
        Assert.DoesNotContain("敏感词过滤", lyrical);

        Assert.Contains("- 叙事视角：第三人称全知视角", spare);
        Assert.DoesNotContain("视角切换", spare);
        // The same filtered word is in lyrical, but it is printed only once EnableWordFilter is
        // true.
        Assert.Contains("- 敏感词过滤：血", spare);
        Assert.DoesNotContain("【主题与母题】", spare);
    }

    [Fact]
    public void BuildSystemPrompt_reads_a_new_style_with_empty_parts()
    {
        var text = _repo.BuildSystemPrompt(new StyleSettings());

        Assert.StartsWith("你是一位专业小说作家。", text);
        // An empty word list still writes its label line, while the rhetoric line is left out
        // entirely.
        Assert.Contains("- 用词偏好：" + Environment.NewLine, text);
        Assert.DoesNotContain("修辞偏好", text);
        Assert.DoesNotContain("整体基调", text);
        // Unset chapter limits are printed as zeros.
        Assert.Contains("- 每章字数：0-0字", text);
        Assert.EndsWith("否则修辞密度应低于情节信息密度。" + Environment.NewLine, text);
    }
}
