/*
 * The program's service container, in a plain class so that it can be built outside WPF. Each
 * repository serves its I…Service on the given connection string. AIEngineManager, the writing
 * engine and the context memory hold state and are singletons; so are the page view models,
 * since MainViewModel hands ProjectId to the instances it later shows.
 */
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.AI.Management;
using NovelistAI.App.Services;
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Services;
using NovelistAI.Data;
using NovelistAI.Data.Repositories;

namespace NovelistAI.App;

public static class ServiceRegistration
{
    public static ServiceProvider BuildServices(string connectionString)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient();

        services.AddSingleton<IProjectService>(_ => new ProjectRepository(connectionString));
        services.AddSingleton<IChapterService>(_ => new ChapterRepository(connectionString));
        services.AddSingleton<ICharacterService>(_ => new CharacterRepository(connectionString));
        services.AddSingleton<IPlotService>(_ => new PlotRepository(connectionString));
        services.AddSingleton<IWorldViewService>(_ => new WorldViewRepository(connectionString));
        services.AddSingleton<IStyleService>(_ => new StyleRepository(connectionString));
        services.AddSingleton<IAIConfigService>(_ => new AIConfigRepository(connectionString));
        services.AddSingleton<IAppLogService>(_ => new AppLogRepository(connectionString));

        services.AddSingleton<AIEngineManager>();
        services.AddSingleton<IAutoWritingEngine, AutoWritingEngine>();
        services.AddSingleton<IContextMemoryManager, ContextMemoryManager>();
        services.AddTransient<IAIOutlineService, AIOutlineService>();
        services.AddTransient<IBookAnalysisService, BookAnalysisService>();
        services.AddTransient<IStyleImitationService, StyleImitationService>();
        services.AddTransient<INovelRepairService, NovelRepairService>();

        services.AddSingleton<MainViewModel>();
        services.AddSingleton<ProjectListViewModel>();
        services.AddSingleton<CharacterViewModel>();
        services.AddSingleton<PlotViewModel>();
        services.AddSingleton<ChapterViewModel>();
        services.AddSingleton<StyleViewModel>();
        services.AddSingleton<AnalysisViewModel>();
        services.AddSingleton<ImitationViewModel>();
        services.AddSingleton<NovelRepairViewModel>();
        services.AddSingleton<AISettingsViewModel>();
        services.AddSingleton<ActivationViewModel>();

        return services.BuildServiceProvider();
    }
}
