/*
 * Job 17 (AI settings) through the program's container: engines added with their presets, saved,
 * set active and routed, then loaded again by the next start (a second container on the same
 * database); the rules routing rests on: a disabled task reaches no engine, a removed engine's
 * routes fall back to the active engine, now and after a restart.
 */
using LlmStandIn;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.AI.Engines;
using NovelistAI.AI.Management;
using NovelistAI.App;
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Services;
using NovelistAI.Tests.Data;

namespace NovelistAI.Tests.App;

/// <summary>
/// These tests run the AI settings page against the engine manager; a restart is a second container
/// built on the same database.
/// </summary>
public class SettingsTests
{
    [Fact]
    public async Task Engines_active_engine_and_routes_are_saved_and_loaded_by_the_next_start()
    {
        // Both containers below use this database's connection string, so the second one reads
        // what the first one saved.
        using var db = new TestDb();
        AIEngineConfig cloud, local;
        // The first container is disposed before the second is built, so the second one can only
        // see what was saved.
        using (var first = ServiceRegistration.BuildServices(db.Cs))
        {
            var vm = await Start(first);
            // The default preset of AddEngineCommand gives a cloud engine.
            cloud = await Add(vm, vm.AddEngineCommand);
            Assert.Equal(("deepseek", AIEngineType.Cloud), (cloud.Provider, cloud.Type));
            // AddOllamaEngine selects the engine, whose silent model fetch needs WPF's dispatcher;
            // the Ollama preset on an added engine gives the same settings.
            local = await Add(vm, vm.AddEngineCommand, "Ollama");
            Assert.Equal(("ollama", AIEngineType.Local, "http://localhost:11434/"), (local.Provider, local.Type, local.ApiUrl));
            vm.SelectedEngine = cloud;
            // SetActive acts on the selected engine; IsActive follows list order, with the first
            // engine active and the second not.
            await vm.SetActiveCommand.ExecuteAsync(null);
            Assert.Equal([true, false], vm.Engines.Select(e => e.IsActive));

            // The routes were built before any engine existed; the dropdowns now list both.
            Pick(vm, "editing", local.Id);
            // Guid.Empty selects the disable entry, so the analysis task reaches no engine.
            Pick(vm, "analysis", Guid.Empty);
            await vm.SaveRoutingCommand.ExecuteAsync(null);
            // After saving, TestResult lists the tasks that were turned off.
            Assert.EndsWith("对应功能会直接跳过：分析。", vm.TestResult);
            var manager = first.GetRequiredService<AIEngineManager>();
            Assert.Equal(cloud.Id, manager.GetEngineForTask("writing")?.Id);
            // Tasks without a route of their own fall back to the active engine.
            Assert.Equal(cloud.Id, manager.GetEngineForTask("character_design")?.Id);
            Assert.Equal(local.Id, manager.GetEngineForTask("editing")?.Id);
        }

        using var next = ServiceRegistration.BuildServices(db.Cs);
        var again = await Start(next);
        // Engines load in the order they were added.
        Assert.Equal([cloud.Id, local.Id], again.Engines.Select(e => e.Id));
        Assert.Equal(cloud.Id, again.ActiveEngineId);
        Assert.Equal([true, false], again.Engines.Select(e => e.IsActive));
        // A disabled route loads back as a null SelectedEngineId, not as Guid.Empty.
        Assert.Equal((cloud.Id, local.Id, null), (Route(again, "writing").SelectedEngineId, Route(again, "editing").SelectedEngineId, Route(again, "analysis").SelectedEngineId));
        var reloaded = next.GetRequiredService<AIEngineManager>();
        Assert.Equal(cloud.Id, reloaded.GetEngineForTask("writing")?.Id);
        Assert.Equal(local.Id, reloaded.GetEngineForTask("editing")?.Id);
        Assert.False(reloaded.IsTaskEnabled("analysis"));
    }

    [Fact]
    public async Task Disabled_task_reaches_no_engine_and_repair_hands_the_text_back()
    {
        using var app = new TestApp();
        var vm = await Start(app.Services);
        await Add(vm, vm.AddMiMoEngineCommand);
        // The engine that was just added is the selected one, and its preset sets the provider and
        // the default model.
        Assert.Equal(("xiaomi", "mimo-v2.5-pro"), (vm.SelectedEngine!.Provider, vm.SelectedEngine.DefaultModel));
        await vm.SetActiveCommand.ExecuteAsync(null);
        Pick(vm, "editing", Guid.Empty);
        await vm.SaveRoutingCommand.ExecuteAsync(null);

        Assert.Contains("审查编辑", vm.TestResult);
        var manager = app.Get<AIEngineManager>();
        Assert.True(manager.IsTaskEnabled("writing"));
        Assert.False(manager.IsTaskEnabled("editing"));
        // A chat for a disabled task returns a failed result instead of throwing.
        Assert.False((await manager.ChatAsync("editing", new ChatRequest { UserPrompt = "你好" })).Success);
        var reports = new List<NovelRepairProgress>();
        // With editing off, repair returns the input unchanged and sends exactly one report.
        Assert.Equal("第一章 雨夜", await app.Get<INovelRepairService>().RepairNovelAsync("第一章 雨夜", new Inline<NovelRepairProgress>(reports.Add)));
        Assert.Contains("不启用", reports.Single().Message);
    }

    [Fact]
    public async Task Removed_engine_routes_fall_back_to_the_active_engine_now_and_after_a_restart()
    {
        using var db = new TestDb();
        AIEngineConfig kept;
        using (var first = ServiceRegistration.BuildServices(db.Cs))
        {
            var vm = await Start(first);
            kept = await Add(vm, vm.AddEngineCommand);
            await vm.SetActiveCommand.ExecuteAsync(null);
            // The last engine added is the selected one, so RemoveEngine below removes this engine
            // and not the active one.
            var gone = await Add(vm, vm.AddMiMoEngineCommand);
            Pick(vm, "editing", gone.Id);
            await vm.SaveRoutingCommand.ExecuteAsync(null);
            var manager = first.GetRequiredService<AIEngineManager>();
            Assert.Equal(gone.Id, manager.GetEngineForTask("editing")?.Id);

            await vm.RemoveEngineCommand.ExecuteAsync(null);
            // The route that pointed to the removed engine now resolves to the active engine, and
            // the task stays enabled instead of being turned off.
            Assert.Equal(kept.Id, manager.GetEngineForTask("editing")?.Id);
            Assert.True(manager.IsTaskEnabled("editing"));
            // The removal is also written to storage, which the restart below depends on.
            Assert.Equal([kept.Id], (await first.GetRequiredService<IAIConfigService>().LoadEnginesAsync()).Select(e => e.Id));
        }

        using var next = ServiceRegistration.BuildServices(db.Cs);
        await Start(next);
        var reloaded = next.GetRequiredService<AIEngineManager>();
        Assert.Equal(kept.Id, reloaded.GetEngineForTask("editing")?.Id);
        Assert.True(reloaded.IsTaskEnabled("editing"));
    }

    [Fact]
    public async Task Removing_the_active_engine_leaves_active_and_saved_routes_on_the_engine_left()
    {
        using var app = new TestApp();
        var vm = await Start(app.Services);
        var left = await Add(vm, vm.AddEngineCommand);
        await Add(vm, vm.AddMiMoEngineCommand);
        // The second engine is selected after Add, so it becomes the active engine here, and the
        // saved routes point to it.
        await vm.SetActiveCommand.ExecuteAsync(null);
        await vm.SaveRoutingCommand.ExecuteAsync(null);

        // This removes the selected engine, which is also the active one; the second save then
        // writes routes that use the engine that is left.
        await vm.RemoveEngineCommand.ExecuteAsync(null);
        await vm.SaveRoutingCommand.ExecuteAsync(null);

        Assert.Equal(left.Id, vm.ActiveEngineId);
        Assert.All(vm.TaskRoutes, r => Assert.Equal(left.Id, r.SelectedEngineId));
        Assert.True(app.Get<AIEngineManager>().IsTaskEnabled("editing"));
    }

    [Fact]
    public async Task Test_connection_and_model_list_against_the_stand_in_for_both_engine_kinds()
    {
        // The server is disposed when the test ends, so each engine kind is tested against the
        // same live instance.
        using var standIn = LlmStandInServer.Start();
        using var app = new TestApp();
        var vm = await Start(app.Services);
        var manager = app.Get<AIEngineManager>();
        // One provider takes the full chat-completions URL and the other takes the server's base
        // URL.
        foreach (var (provider, url, kind) in new[] { ("OpenAI", standIn.BaseUrl + "v1/chat/completions", typeof(OpenAIEngine)), ("Ollama", standIn.BaseUrl, typeof(OllamaEngine)) })
        {
            vm.AddEngineCommand.Execute(null);
            vm.SelectedProvider = provider;
            var engine = vm.SelectedEngine!;
            (engine.ApiUrl, engine.ApiKey) = (url, "sk-test");

            // Testing the connection also registers the engine with the manager and saves it, as
            // the next three checks confirm.
            await vm.TestConnectionCommand.ExecuteAsync(null);

            Assert.Equal("连接成功！", vm.TestResult);
            Assert.IsType(kind, manager.GetEngine(engine.Id));
            // The model list must hold an entry that starts with the preset's default model name.
            Assert.Contains(await manager.GetEngine(engine.Id)!.GetAvailableModelsAsync(), m => m.StartsWith(engine.DefaultModel));
            Assert.Contains(await app.Get<IAIConfigService>().LoadEnginesAsync(), e => e.Id == engine.Id && e.ApiUrl == url);
        }
    }

    /// <summary>The settings page as the start builds it, once its engines and routes are loaded.</summary>
    private static async Task<AISettingsViewModel> Start(IServiceProvider services)
    {
        var vm = services.GetRequiredService<AISettingsViewModel>();
        // The page loads its engines and routes without awaiting; Wait.Until polls every 50 ms, up
        // to 100 times, until all five routes exist.
        await Wait.Until(() => vm.TaskRoutes.Count == 5);
        return vm;
    }

    /// <summary>Adds an engine with the given command (and provider preset), gives it a key and saves it.</summary>
    private static async Task<AIEngineConfig> Add(AISettingsViewModel vm, System.Windows.Input.ICommand add, string? provider = null)
    {
        add.Execute(null);
        // Choosing a provider applies that provider's preset to the engine that was just added.
        if (provider != null) vm.SelectedProvider = provider;
        var engine = vm.SelectedEngine!;
        engine.ApiKey = "sk-test";
        // ApplyChanges saves the selected engine, so the returned config matches what was stored.
        await vm.ApplyChangesCommand.ExecuteAsync(null);
        return engine;
    }

    /// <summary>
    /// Single throws if the task has no route, which fails the test.
    /// </summary>
    private static TaskRouteItem Route(AISettingsViewModel vm, string task) => vm.TaskRoutes.Single(r => r.TaskType == task);

    /// <summary>Picks a route's entry as its dropdown does (Guid.Empty is 【不启用】).</summary>
    private static void Pick(AISettingsViewModel vm, string task, Guid id)
    {
        var route = Route(vm, task);
        // The entry must appear in the dropdown, which proves the page offers it; it is set
        // through SelectedEngineObject, the same property the dropdown uses.
        route.SelectedEngineObject = route.DropdownEngines.Single(e => e.Id == id);
    }
}

/// <summary>An IProgress that runs its handler at once, on the reporting thread.</summary>
internal sealed class Inline<T>(Action<T> handler) : IProgress<T>
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, this does not post to a captured context, so every report is in
    /// the list once the reporting call returns.
    /// </summary>
    public void Report(T value) => handler(value);
}
