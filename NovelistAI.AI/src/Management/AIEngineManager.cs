/*
 * Keeps a thread-safe registry of engine instances keyed by config id and a routing table from
 * task-type strings to engine ids. Registration builds each engine on its own named HTTP client,
 * and removal also drops any routes that pointed at it. Lookups resolve a task to its routed
 * engine, fall back to the default engine when the route is missing or points at an unregistered
 * id, and return nothing when the route is Guid.Empty. The chat methods resolve an engine this way
 * and pass the request through to it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Services;
using NovelistAI.AI.Engines;

namespace NovelistAI.AI.Management;

public class AIEngineManager
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Kept so each registered engine gets a logger of its own type.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<AIEngineManager> _logger;

    // Engine id -> engine instance
    private readonly ConcurrentDictionary<Guid, IAIEngine> _engines =
        new ConcurrentDictionary<Guid, IAIEngine>();

    // Task type -> engine id (Guid.Empty means no engine assigned = disabled)
    private readonly ConcurrentDictionary<string, Guid> _routing =
        new ConcurrentDictionary<string, Guid>();

    public AIEngineManager(IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
    {
        _httpClientFactory = httpClientFactory;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AIEngineManager>();
    }

    public IAIEngine RegisterEngine(AIEngineConfig config)
    {
        // The client name is keyed by config id, so each engine can have its own named client
        // setup.
        var client = _httpClientFactory.CreateClient($"engine_{config.Id}");

        IAIEngine engine;
        // Ollama is chosen only when both the type and the provider string match (provider
        // compared case-insensitively); every other combination gets an OpenAIEngine.
        if (config.Type == AIEngineType.Local &&
            config.Provider.Equals("ollama", StringComparison.OrdinalIgnoreCase))
        {
            engine = new OllamaEngine(client, config, _loggerFactory.CreateLogger<OllamaEngine>());
        }
        else
        {
            engine = new OpenAIEngine(client, config, _loggerFactory.CreateLogger<OpenAIEngine>());
        }
        // Registering an existing id replaces the previous instance, and routes to that id then
        // reach the new one.
        _engines[config.Id] = engine;
        _logger.LogInformation("Registered AI engine: {Name} ({Type})", config.Name, config.Type);
        return engine;
    }

    public IAIEngine? GetEngine(Guid id) =>
        _engines.TryGetValue(id, out var engine) ? engine : null;

    /// <summary>
    /// ConcurrentDictionary has no defined enumeration order, so this is any registered engine and
    /// not necessarily the first one registered.
    /// </summary>
    public IAIEngine? GetDefaultEngine() =>
        _engines.Values.FirstOrDefault();

    public List<IAIEngine> GetAllEngines() =>
        _engines.Values.ToList();

    public void RemoveEngine(Guid id)
    {
        // Routes to this engine are removed rather than disabled, so those tasks fall back to the
        // default engine; Guid.Empty routes stay disabled.
        _engines.TryRemove(id, out _);
        // Remove any routing that pointed to this engine
        foreach (var key in _routing.Where(kvp => kvp.Value == id).Select(kvp => kvp.Key).ToList())
            _routing.TryRemove(key, out _);
    }

    /// <summary>Assign a specific engine to a task type.</summary>
    public void SetRouting(string taskType, Guid engineId) =>
        _routing[taskType] = engineId;

    /// <summary>Disable a task type (no AI available for it).</summary>
    public void DisableRouting(string taskType) =>
        _routing[taskType] = Guid.Empty;

    /// <summary>Remove explicit routing entry — falls back to default.</summary>
    public void ClearRouting(string taskType) =>
        _routing.TryRemove(taskType, out _);

    public bool IsTaskEnabled(string taskType)
    {
        // A route to an id that is not registered counts as disabled here.
        if (_routing.TryGetValue(taskType, out var id))
            return id != Guid.Empty && _engines.ContainsKey(id);
        // No explicit routing: enabled if any engine exists
        return _engines.Count > 0;
    }

    public Guid? GetRoutingEngineId(string taskType) =>
        _routing.TryGetValue(taskType, out var id) && id != Guid.Empty ? id : null;

    public void SetActiveEngine(Guid engineId)
    {
        // An unknown id is ignored silently and leaves all routes unchanged.
        if (!_engines.ContainsKey(engineId))
            return;

        // This overwrites any disabled entries for these six task types.
        _routing[TaskTypes.Writing] = engineId;
        _routing[TaskTypes.CharacterDesign] = engineId;
        _routing[TaskTypes.PlotStructure] = engineId;
        _routing[TaskTypes.Editing] = engineId;
        _routing[TaskTypes.Analysis] = engineId;
        _routing[TaskTypes.Default] = engineId;
    }

    public Guid? GetActiveEngineId()
    {
        // A disabled "writing" route returns Guid.Empty here, not the fallback.
        if (_routing.TryGetValue(TaskTypes.Writing, out var activeId))
        {
            return activeId;
        }

        // With no engines this yields null: no active engine.
        return _engines.Keys.Cast<Guid?>().FirstOrDefault();
    }

    public AIEngineConfig? GetEngineConfigForTask(string taskType)
    {
        return GetEngineForTask(taskType)?.CurrentConfig;
    }

    public IAIEngine? GetEngineForTask(string taskType)
    {
        if (_routing.TryGetValue(taskType, out var id))
        {
            if (id == Guid.Empty)
                return null;
            if (_engines.TryGetValue(id, out var engine))
                return engine;
        }
        return GetDefaultEngine();
    }

    public async Task<ChatResponse> ChatAsync(string taskType, ChatRequest request, CancellationToken ct = default)
    {
        var engine = GetEngineForTask(taskType);
        if (engine == null)
            return new ChatResponse { Success = false, Error = "No AI engine configured for this task type." };

        var response = await engine.ChatAsync(request, ct);

        // The ??= keeps any error text the engine already set.
        if (response.Success && string.IsNullOrWhiteSpace(response.Content))
        {
            response.Success = false;
            response.Error ??= $"AI引擎“{engine.Name}”返回了空内容。请检查模型是否支持当前请求、上下文长度是否超限，并在AI设置中测试连接。";
            _logger.LogWarning("AI engine {Name} returned an empty successful response for task {TaskType}", engine.Name, taskType);
        }

        return response;
    }

    public async IAsyncEnumerable<string> StreamChatAsync(string taskType, ChatRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var engine = GetEngineForTask(taskType);
        // Returns a single text chunk instead of throwing, so callers see it in the same stream as
        // model output.
        if (engine == null)
        {
            yield return "Error: No AI engine configured.";
            yield break;
        }
        // The EnumeratorCancellation attribute lets a token passed via WithCancellation reach the
        // engine's stream as well.
        await foreach (var chunk in engine.StreamChatAsync(request, ct))
        {
            yield return chunk;
        }
    }
}
