/*
 * Contract for a project's plot nodes and foreshadowing items; nodes are fetched by id, by project
 * or as children of a parent id, while foreshadowings can be created, listed and updated but have
 * no delete here.
 */
using NovelistAI.Core.Models.Plot;

namespace NovelistAI.Core.Services;

public interface IPlotService
{
    Task<PlotNode> CreatePlotNodeAsync(PlotNode node);
    Task<PlotNode?> GetPlotNodeAsync(Guid id);
    Task<List<PlotNode>> GetProjectPlotNodesAsync(Guid projectId);
    Task<List<PlotNode>> GetChildNodesAsync(Guid parentId);
    Task UpdatePlotNodeAsync(PlotNode node);
    Task DeletePlotNodeAsync(Guid id);

    Task<Foreshadowing> CreateForeshadowingAsync(Foreshadowing foreshadowing);
    Task<List<Foreshadowing>> GetProjectForeshadowingsAsync(Guid projectId);
    Task UpdateForeshadowingAsync(Foreshadowing foreshadowing);
}
