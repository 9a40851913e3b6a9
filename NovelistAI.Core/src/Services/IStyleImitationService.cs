/*
 * Contract for generating text in a saved style chosen by styleId, returned whole or streamed in
 * pieces; GenerateStyleFromFileAsync builds style settings from a JSON file path.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NovelistAI.Core.Models.Style;

namespace NovelistAI.Core.Services;

public interface IStyleImitationService
{
    /// <summary>
    /// 按指定风格设置生成仿写文本。
    /// </summary>
    Task<string> ImitateAsync(Guid styleId, string prompt, CancellationToken ct = default);

    /// <summary>
    /// 流式返回仿写文本。
    /// </summary>
    IAsyncEnumerable<string> StreamImitateAsync(Guid styleId, string prompt, CancellationToken ct = default);

    /// <summary>
    /// 从 JSON 文件生成风格设置。
    /// </summary>
    Task<StyleSettings> GenerateStyleFromFileAsync(string jsonPath);
}
