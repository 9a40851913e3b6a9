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
    public async Task Imitation_page_refuses_an_empty_prompt_and_a_missing_style()
    {
        using var app = new TestApp();
        var page = app.Get<ImitationViewModel>();
        page.Prompt = "写一场雨夜的告别";
        await page.GenerateCommand.ExecuteAsync(null);
        Assert.Equal("请先选择一个文风设定。", page.Output);

        var preset = await app.Get<IStyleService>().SaveAsPresetAsync(new StyleSettings(), "雨夜");
        await page.RefreshStylesAsync();
        Assert.Equal(preset.Id, page.SelectedStyle!.Id);
        page.Prompt = "  ";
        await page.StreamGenerateCommand.ExecuteAsync(null);
        Assert.Equal("请输入创作提示。", page.Output);

        page.SelectedStyle = new StyleSettings();
        page.Prompt = "写一场雨夜的告别";
        await page.GenerateCommand.ExecuteAsync(null);
        Assert.StartsWith("生成失败：未找到风格设定", page.Output);
        await page.StreamGenerateCommand.ExecuteAsync(null);
        Assert.Equal("错误：未找到指定的风格设定。", page.Output);
    }
}
