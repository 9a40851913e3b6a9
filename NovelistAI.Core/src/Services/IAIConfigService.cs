/*
 * Contract for storing AI engine configurations and task routings; SaveEngineAsync returns the
 * stored config, and engines are deleted by Guid.
 */
using NovelistAI.Core.Models.AI;

namespace NovelistAI.Core.Services;

public interface IAIConfigService
{
    Task<AIEngineConfig> SaveEngineAsync(AIEngineConfig config);
    Task<List<AIEngineConfig>> LoadEnginesAsync();
    Task DeleteEngineAsync(Guid id);
    Task<List<TaskRouting>> LoadTaskRoutingsAsync();
    Task SaveTaskRoutingAsync(TaskRouting routing);
}
