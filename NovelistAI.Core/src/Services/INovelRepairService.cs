/*
 * Contract that takes a whole novel's text and returns repaired text, with optional progress
 * reports and cancellation.
 */
using NovelistAI.Core.Models;

namespace NovelistAI.Core.Services;

public interface INovelRepairService
{
    /// <summary>
    /// 对小说全文进行检测与修复
    /// </summary>
    Task<string> RepairNovelAsync(string content, IProgress<NovelRepairProgress>? progress = null, CancellationToken ct = default);
}
