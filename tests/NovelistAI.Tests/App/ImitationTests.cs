/*
 * Job 14 (style imitation): ImitationViewModel and StyleImitationService from the program's
 * container; the text comes from the LLM stand-in on the "writing" route.
 */
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class ImitationTests
{
    [Fact]
    public async Task Imitation_page_lists_presets_and_project_styles_and_writes_whole_and_streamed()
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        var styles = app.Get<IStyleService>();
        var projectId = Guid.NewGuid();
        // One saved preset and one style owned by the project; the page must list the preset
        // first, then the project's own style.
        var preset = await styles.SaveAsPresetAsync(new StyleSettings(), "雨夜");
        var own = await styles.CreateStyleAsync(new StyleSettings { ProjectId = projectId, Name = "冷峻" });
        var page = app.Get<ImitationViewModel>();
        page.ProjectId = projectId;
        await page.RefreshStylesAsync();
        Assert.Equal([preset.Id, own.Id], page.Presets.Select(s => s.Id));

        // The project's own style is picked, and the whole reply must contain 渡口, the ferry
        // landing named in the prompt.
        page.SelectedStyle = page.Presets[1];
        page.Prompt = "写一场雨夜里两个旧友在渡口告别";
        await page.GenerateCommand.ExecuteAsync(null);
        var whole = page.Output;
        Assert.DoesNotContain("生成失败", whole);
        Assert.Contains("渡口", whole);

        // Streaming overwrites Output with the new text, which must also succeed and contain 渡口.
        await page.StreamGenerateCommand.ExecuteAsync(null);
        Assert.DoesNotContain("生成失败", page.Output);
        Assert.Contains("渡口", page.Output);
        page.ClearOutputCommand.Execute(null);
        Assert.Empty(page.Output);
    }

    [Fact]
    public async Task Imitation_page_refuses_an_empty_prompt_and_a_missing_style()
    {
        using var app = new TestApp();
        // No style is selected yet, so generation stops with a prompt to choose one.
        var page = app.Get<ImitationViewModel>();
        page.Prompt = "写一场雨夜的告别";
        await page.GenerateCommand.ExecuteAsync(null);
        Assert.Equal("请先选择一个文风设定。", page.Output);

        var preset = await app.Get<IStyleService>().SaveAsPresetAsync(new StyleSettings(), "雨夜");
        // Refreshing selects the only preset by itself.
        await page.RefreshStylesAsync();
        Assert.Equal(preset.Id, page.SelectedStyle!.Id);
        // A whitespace-only prompt is refused on the streaming path as well.
        page.Prompt = "  ";
        await page.StreamGenerateCommand.ExecuteAsync(null);
        Assert.Equal("请输入创作提示。", page.Output);

        // A style that was never saved cannot be found; whole generation reports a failure
        // message, and streaming gives a different error text.
        page.SelectedStyle = new StyleSettings();
        page.Prompt = "写一场雨夜的告别";
        await page.GenerateCommand.ExecuteAsync(null);
        Assert.StartsWith("生成失败：未找到风格设定", page.Output);
        await page.StreamGenerateCommand.ExecuteAsync(null);
        Assert.Equal("错误：未找到指定的风格设定。", page.Output);
    }
}
