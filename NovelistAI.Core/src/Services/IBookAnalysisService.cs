/*
 * Contract that analyses raw book text into a report, then turns that report into style settings.
 */
using NovelistAI.Core.Models.Analysis;
using NovelistAI.Core.Models.Style;

namespace NovelistAI.Core.Services;

public interface IBookAnalysisService
{
    Task<BookAnalysisReport> AnalyzeBookAsync(string content, CancellationToken ct = default);
    Task<StyleSettings> GenerateStyleSettingsFromAnalysisAsync(BookAnalysisReport report);
}
