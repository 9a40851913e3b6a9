/*
 * Contract for style settings: storage by id or by project, presets saved under a name, and
 * BuildSystemPrompt, which synchronously turns settings into prompt text.
 */
using NovelistAI.Core.Models.Style;

namespace NovelistAI.Core.Services;

public interface IStyleService
{
    // ── CRUD ──
    Task<StyleSettings> CreateStyleAsync(StyleSettings style);
    Task<StyleSettings?> GetStyleAsync(Guid id);
    /// <summary>
    /// Returns one nullable style even though GetProjectStylesAsync shows a project can hold
    /// several.
    /// </summary>
    Task<StyleSettings?> GetProjectStyleAsync(Guid projectId);
    Task<List<StyleSettings>> GetProjectStylesAsync(Guid projectId);
    Task UpdateStyleAsync(StyleSettings style);
    Task DeleteStyleAsync(Guid id);

    // ── Presets ──
    Task<List<StyleSettings>> GetPresetsAsync();
    Task<StyleSettings> SaveAsPresetAsync(StyleSettings style, string name);

    // ── Prompt Generation ──
    string BuildSystemPrompt(StyleSettings style);
}
