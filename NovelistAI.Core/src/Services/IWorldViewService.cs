/*
 * Contract for storing a world view per project; lookups by id or by project may return null.
 */
using NovelistAI.Core.Models.World;

namespace NovelistAI.Core.Services;

public interface IWorldViewService
{
    Task<WorldView> CreateWorldViewAsync(WorldView worldView);
    Task<WorldView?> GetWorldViewAsync(Guid id);
    Task<WorldView?> GetProjectWorldViewAsync(Guid projectId);
    Task UpdateWorldViewAsync(WorldView worldView);
    Task DeleteWorldViewAsync(Guid id);
}
