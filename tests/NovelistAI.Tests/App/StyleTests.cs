/*
 * Job 12 (style settings page): StyleViewModel from the program's container, on a fresh database.
 * "Save as preset" asks for its name through InputDialog, so the test makes the call the command
 * makes behind the dialog, then reloads the page.
 */
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class StyleTests
{
    [Fact]
    public async Task Style_page_saves_the_project_style_lists_presets_and_previews_them()
    {
        using var app = new TestApp();
        var styles = app.Get<IStyleService>();
        var page = app.Get<StyleViewModel>();
        var projectId = Guid.NewGuid();

        page.ProjectId = projectId;
        await page.LoadCommand.ExecuteAsync(null);
        Assert.Equal((projectId, false), (page.CurrentStyle.ProjectId, page.StyleExists));

        page.CurrentStyle.Name = "冷峻";
        page.CurrentStyle.Narrative.POV = NarrativePOV.FirstPerson;
        await page.SaveCommand.ExecuteAsync(null);
        page.CurrentStyle.Language.WordPreference = ["冷硬"];
        await page.SaveCommand.ExecuteAsync(null);
        var stored = await styles.GetProjectStyleAsync(projectId);
        Assert.Equal(["冷硬"], stored!.Language.WordPreference);
        Assert.Single(await styles.GetProjectStylesAsync(projectId));
        Assert.Contains("第一人称", page.SystemPromptPreview);
        Assert.Contains("冷硬", page.SystemPromptPreview);

        await styles.SaveAsPresetAsync(page.CurrentStyle, "冷峻预设");
        await page.LoadCommand.ExecuteAsync(null);
        var preset = Assert.Single(page.Presets);
        Assert.Equal(("冷峻预设", stored.Id), (preset.Name, page.CurrentStyle.Id));

        preset.Narrative.POV = NarrativePOV.ThirdOmniscient;
        page.CurrentStyle = preset;
        page.ApplyPresetCommand.Execute(null);
        Assert.Equal(styles.BuildSystemPrompt(preset), page.SystemPromptPreview);
        Assert.DoesNotContain("第一人称", page.SystemPromptPreview);

        // Saving after applying a preset stores the preset's settings as the project's own style.
        await page.SaveCommand.ExecuteAsync(null);
        var saved = Assert.Single(await styles.GetProjectStylesAsync(projectId));
        Assert.Equal((stored.Id, NarrativePOV.ThirdOmniscient), (saved.Id, saved.Narrative.POV));
        Assert.True(Assert.Single(await styles.GetPresetsAsync()).IsPreset);
    }
}
