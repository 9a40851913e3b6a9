/*
 * AIEngineManager's routing rules that the jobs rest on, with engines built through a real
 * IHttpClientFactory and talking to the LLM stand-in: a routed task reaches its engine, a cleared
 * route falls back to the default, and a successful but empty reply becomes a failure (disabled
 * tasks and a removed engine's routes are tried through the AI settings page).
 */
using LlmStandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NovelistAI.AI.Engines;
using NovelistAI.AI.Management;
using NovelistAI.Core.Models.AI;

namespace NovelistAI.Tests.AI;

public sealed class EngineManagerTests : IDisposable
{
    /// <summary>
    /// _server answers every request for the whole test, while _gone is started only so that its
    /// BaseUrl can point at a server that is closed again in the constructor.
    /// </summary>
    private readonly LlmStandInServer _server = LlmStandInServer.Start();
    private readonly LlmStandInServer _gone = LlmStandInServer.Start();
    private readonly ServiceProvider _services;

    public EngineManagerTests()
    {
        // Disposing _gone at once leaves its BaseUrl with nothing listening, so any engine routed
        // there fails to connect; Dispose below therefore releases only _server and the provider.
        _gone.Dispose();
        // AddHttpClient registers the IHttpClientFactory that AIEngineManager takes, and
        // AddLogging supplies the ILoggerFactory.
        _services = new ServiceCollection().AddHttpClient().AddLogging().BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// Each call builds a new manager over the shared provider, so routes set in one test are made
    /// on a manager no other test uses.
    /// </summary>
    private AIEngineManager Manager() =>
        new(_services.GetRequiredService<IHttpClientFactory>(), _services.GetRequiredService<ILoggerFactory>());

    [Fact]
    public async Task A_routed_task_reaches_its_engine_and_each_provider_gets_its_engine_class()
    {
        var manager = Manager();
        // RegisterEngine returns the engine it built; the provider string decides its class,
        // "ollama" giving OllamaEngine and "openai" giving OpenAIEngine, as the IsType checks
        // confirm.
        var live = manager.RegisterEngine(StandIn.Ollama(_server.BaseUrl));
        var dead = manager.RegisterEngine(StandIn.OpenAI(_gone.BaseUrl));
        manager.SetRouting(TaskTypes.Writing, live.Id);
        manager.SetRouting(TaskTypes.Editing, dead.Id);

        Assert.IsType<OllamaEngine>(live);
        Assert.IsType<OpenAIEngine>(dead);
        Assert.Same(live, manager.GetEngineForTask(TaskTypes.Writing));
        Assert.True((await manager.ChatAsync(TaskTypes.Writing, StandIn.Request())).Success);
        // Editing is routed to the closed server, so the manager's ChatAsync must report Success
        // false instead of throwing.
        Assert.False((await manager.ChatAsync(TaskTypes.Editing, StandIn.Request())).Success);
        var streamed = new List<string>();
        // Streaming through the manager follows the same Writing route and must yield some text.
        await foreach (var piece in manager.StreamChatAsync(TaskTypes.Writing, StandIn.Request()))
            streamed.Add(piece);
        Assert.NotEmpty(string.Concat(streamed));
    }

    [Fact]
    public void A_cleared_route_falls_back_to_the_default_engine()
    {
        var manager = Manager();
        var engine = manager.RegisterEngine(StandIn.OpenAI(_server.BaseUrl));
        // The route is first disabled and then cleared; clearing must drop the disabled mark too,
        // so the only registered engine serves Writing as the default and no routing id remains.
        manager.DisableRouting(TaskTypes.Writing);
        manager.ClearRouting(TaskTypes.Writing);

        Assert.Same(engine, manager.GetEngineForTask(TaskTypes.Writing));
        Assert.Null(manager.GetRoutingEngineId(TaskTypes.Writing));
    }

    [Fact]
    public async Task A_successful_empty_reply_becomes_a_failure()
    {
        // The URL is never contacted, because the named client's handler answers every request
        // itself.
        var config = StandIn.OpenAI("http://127.0.0.1:9/");
        var services = new ServiceCollection().AddLogging();
        // The client named engine_ plus the config id answers each request with whitespace-only
        // content, so the assertions hold only if the manager asks the factory for a client under
        // exactly that name.
        services.AddHttpClient($"engine_{config.Id}").ConfigurePrimaryHttpMessageHandler(() =>
            new StandIn.FixedReply("{\"choices\":[{\"message\":{\"content\":\"  \"},\"finish_reason\":\"stop\"}]}"));
        using var provider = services.BuildServiceProvider();
        var manager = new AIEngineManager(provider.GetRequiredService<IHttpClientFactory>(), provider.GetRequiredService<ILoggerFactory>());
        var engine = manager.RegisterEngine(config);

        // The engine alone counts the whitespace reply as a success; only the manager's ChatAsync
        // turns it into a failure with a non-blank Error.
        Assert.True((await engine.ChatAsync(StandIn.Request())).Success);
        var response = await manager.ChatAsync(TaskTypes.Default, StandIn.Request());
        Assert.False(response.Success);
        Assert.False(string.IsNullOrWhiteSpace(response.Error));
    }
}
