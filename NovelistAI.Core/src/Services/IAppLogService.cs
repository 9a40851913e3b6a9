/*
 * Contract for adding, querying and clearing log entries, where the project and date filters are
 * optional.
 */
using NovelistAI.Core.Models;

namespace NovelistAI.Core.Services;

public interface IAppLogService
{
    Task AddLogAsync(AppLogEntry entry);
    Task<List<AppLogEntry>> GetLogsAsync(Guid? projectId = null, DateTime? from = null, DateTime? to = null);
    Task ClearLogsAsync(Guid? projectId = null);
}
