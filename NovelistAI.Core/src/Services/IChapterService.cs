/*
 * Contract for chapter storage within projects; ReorderChaptersAsync takes chapter ids in the
 * desired order, and lookup by id may return null.
 */
using NovelistAI.Core.Models;

namespace NovelistAI.Core.Services;

public interface IChapterService
{
    Task<Chapter> CreateChapterAsync(Chapter chapter);
    Task<Chapter?> GetChapterAsync(Guid id);
    Task<List<Chapter>> GetProjectChaptersAsync(Guid projectId);
    Task UpdateChapterAsync(Chapter chapter);
    Task DeleteChapterAsync(Guid id);
    Task ReorderChaptersAsync(Guid projectId, List<Guid> orderedIds);
}
