/*
 * Contract that fills a project with generated characters and a plot outline, each call
 * cancellable, with a ProgressChanged event carrying progress text.
 */
using NovelistAI.Core.Models.Characters;
using NovelistAI.Core.Models.Plot;

namespace NovelistAI.Core.Services;

public interface IAIOutlineService
{
    /// <summary>
    /// 自动生成项目的角色设计集
    /// </summary>
    Task GenerateCharactersAsync(Guid projectId, CancellationToken ct = default);

    /// <summary>
    /// 自动生成项目的剧情大纲
    /// </summary>
    Task GeneratePlotAsync(Guid projectId, CancellationToken ct = default);

    /// <summary>
    /// 进度回调
    /// </summary>
    event Action<string>? ProgressChanged;
}
