/*
 * Contract for creating, loading, listing, updating and deleting novel projects; GetProjectAsync
 * may return null.
 */
using NovelistAI.Core.Models;

namespace NovelistAI.Core.Services;

public interface IProjectService
{
    Task<NovelProject> CreateProjectAsync(NovelProject project);
    Task<NovelProject?> GetProjectAsync(Guid id);
    Task<List<NovelProject>> GetAllProjectsAsync();
    Task UpdateProjectAsync(NovelProject project);
    Task DeleteProjectAsync(Guid id);
}
