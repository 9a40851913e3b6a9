/*
 * The program's own container (ServiceRegistration), built on a fresh temporary database; on
 * request the LLM stand-in is started and the program's engine pointed at it.
 */
using LlmStandIn;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.AI.Management;
using NovelistAI.App;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Services;
using NovelistAI.Tests.AI;
using NovelistAI.Tests.Data;

namespace NovelistAI.Tests.App;

public sealed class TestApp : IDisposable
{
    private readonly TestDb _db = new();
    private LlmStandInServer? _standIn;

    public ServiceProvider Services { get; }

    public TestApp() => Services = ServiceRegistration.BuildServices(_db.Cs);

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Starts the stand-in and sets it up as the user would on the AI settings page: the engine is
    /// saved, registered with AIEngineManager and made active, which routes every task to it.
    /// </summary>
    public async Task<AIEngineConfig> UseStandInAsync(bool ollama = false)
    {
        _standIn ??= LlmStandInServer.Start();
        var config = ollama ? StandIn.Ollama(_standIn.BaseUrl) : StandIn.OpenAI(_standIn.BaseUrl);
        config.IsActive = true;
        await Get<IAIConfigService>().SaveEngineAsync(config);
        var manager = Get<AIEngineManager>();
        manager.RegisterEngine(config);
        manager.SetActiveEngine(config.Id);
        return config;
    }

    public void Dispose()
    {
        Services.Dispose();
        _standIn?.Dispose();
        _db.Dispose();
    }
}
