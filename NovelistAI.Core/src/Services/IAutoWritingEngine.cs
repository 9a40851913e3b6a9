/*
 * Contract for an engine that writes a project's chapters unattended: the start call begins a run,
 * the stop call ends it, and IsRunning reports whether one is active. Generated chapters,
 * progress, streamed text, errors and stopping are announced through events, so listeners must
 * subscribe before starting or they miss what is raised earlier.
 */
using NovelistAI.Core.Models;

namespace NovelistAI.Core.Services;

/// <summary>
/// 全自动写作引擎接口
/// </summary>
public interface IAutoWritingEngine
{
    /// <summary>
    /// 启动全自动写作
    /// </summary>
    Task<bool> StartAutoWritingAsync(Guid projectId, CancellationToken ct = default);

    /// <summary>
    /// 停止自动写作
    /// </summary>
    Task StopAutoWritingAsync();

    /// <summary>
    /// 生成单章
    /// </summary>
    Task<Chapter> GenerateChapterAsync(Guid projectId, int chapterOrder, CancellationToken ct = default);

    /// <summary>
    /// 审核章节内容与项目设定是否一致
    /// </summary>
    Task<bool> CheckConsistencyAsync(Guid projectId, string chapterContent);

    /// <summary>
    /// 章节生成成功后触发
    /// </summary>
    event Action<int, string, int>? ChapterGenerated;

    /// <summary>
    /// 当前写作进度更新
    /// </summary>
    event Action<string, int, int>? ProgressChanged;

    /// <summary>
    /// 生成错误
    /// </summary>
    event Action<string>? ErrorOccurred;

    /// <summary>
    /// 正文流式文本
    /// </summary>
    event Action<int, string>? StreamingText;

    /// <summary>
    /// Carries no data, so handlers read IsRunning or other state themselves.
    /// </summary>
    event Action? WritingStopped;

    bool IsRunning { get; }
}
