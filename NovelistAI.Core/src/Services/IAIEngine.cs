/*
 * Contract for one AI backend with identity and current config; ChatAsync returns a whole reply,
 * StreamChatAsync yields text pieces, and both are cancellable.
 */
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Enums;

namespace NovelistAI.Core.Services;

public interface IAIEngine
{
    Guid Id { get; }
    string Name { get; }
    AIEngineType Type { get; }
    AIEngineConfig CurrentConfig { get; }

    Task<ChatResponse> ChatAsync(ChatRequest request, CancellationToken ct = default);
    IAsyncEnumerable<string> StreamChatAsync(ChatRequest request, CancellationToken ct = default);
    Task<bool> TestConnectionAsync();
    Task<List<string>> GetAvailableModelsAsync();
}
