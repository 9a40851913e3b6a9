/*
 * Job 1 (start) and job 2 (licence panel), through the program's own container.
 */
using NovelistAI.AI.Management;
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

/// <summary>
/// Each fact builds its own TestApp, so every check starts from an empty database and a fresh
/// container.
/// </summary>
public class StartTests
{
    [Fact]
    public void Container_resolves_every_service_and_view_model()
    {
        using var app = new TestApp();
        // The list is resolved with GetService, which returns null for a missing registration, so
        // the failing Assert.NotNull names the type that could not be built.
        Type[] types =
        [
            typeof(IProjectService), typeof(IChapterService), typeof(ICharacterService), typeof(IPlotService),
            typeof(IWorldViewService), typeof(IStyleService), typeof(IAIConfigService), typeof(IAppLogService),
            typeof(AIEngineManager), typeof(IAutoWritingEngine), typeof(IContextMemoryManager), typeof(IAIOutlineService),
            typeof(IBookAnalysisService), typeof(IStyleImitationService), typeof(INovelRepairService),
            typeof(ProjectListViewModel), typeof(CharacterViewModel), typeof(PlotViewModel), typeof(ChapterViewModel),
            typeof(StyleViewModel), typeof(AnalysisViewModel), typeof(ImitationViewModel), typeof(NovelRepairViewModel),
            typeof(AISettingsViewModel), typeof(ActivationViewModel), typeof(MainViewModel),
        ];
        foreach (var type in types)
            Assert.NotNull(app.Services.GetService(type));
        // Resolving twice and comparing references requires the engine and the memory manager to
        // be singletons, so each later resolution returns the same instance.
        Assert.Same(app.Get<IAutoWritingEngine>(), app.Get<IAutoWritingEngine>());
        Assert.Same(app.Get<IContextMemoryManager>(), app.Get<IContextMemoryManager>());
    }

    [Fact]
    public void Unactivated_start_lands_on_the_activation_page()
    {
        using var app = new TestApp();
        var main = app.Get<MainViewModel>();
        Assert.False(main.IsAppActivated);
        // The activation page must be the container's own ActivationViewModel instance, not a
        // second copy.
        Assert.Same(app.Get<ActivationViewModel>(), main.CurrentViewModel);
    }

    [Fact]
    public void Licence_panel_shows_the_machine_code_and_refuses_every_code()
    {
        using var app = new TestApp();
        var panel = app.Get<ActivationViewModel>();
        // Four groups of four uppercase hex digits joined by hyphens, such as 0A1B-2C3D-4E5F-6789.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", panel.MachineCode);
        Assert.False(panel.IsActivated);

        // A whitespace-only code gets the enter-a-code message rather than a failure.
        panel.ActivationCode = "  ";
        panel.ActivateCommand.Execute(null);
        Assert.Equal("请输入激活码。", panel.ActivationResult);

        // A well-formed-looking code still fails, and neither the panel nor MainViewModel turns
        // activated.
        panel.ActivationCode = "NOVELIST-2026-ABCD";
        panel.ActivateCommand.Execute(null);
        Assert.StartsWith("激活失败：", panel.ActivationResult);
        Assert.False(panel.IsActivated);
        Assert.False(app.Get<MainViewModel>().IsAppActivated);
    }
}
