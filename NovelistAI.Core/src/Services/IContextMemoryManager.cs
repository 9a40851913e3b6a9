namespace NovelistAI.Core.Services;

/// <summary>
/// 上下文记忆管理接口
/// </summary>
public interface IContextMemoryManager
{
    /// <summary>
    /// 构建当前写作所需的动态上下文
    /// </summary>
    Task<string> BuildContextAsync(Guid projectId, int currentChapter);

    /// <summary>
    /// 获取全局记忆
    /// </summary>
    Task<string> GetGlobalMemoryAsync(Guid projectId);

    /// <summary>
    /// 获取最近章节记忆
    /// </summary>
    Task<string> GetRecentMemoryAsync(Guid projectId, int currentChapter);

    /// <summary>
    /// 获取角色当前状态摘要
    /// </summary>
    Task<string> GetCharacterStatesAsync(Guid projectId);

    /// <summary>
    /// 获取未收束的伏笔
    /// </summary>
    Task<List<string>> GetUnresolvedForeshadowingsAsync(Guid projectId);

    /// <summary>
    /// 更新记忆记录
    /// </summary>
    Task UpdateMemoryAsync(Guid projectId, int chapter, string content, string synopsis);

    /// <summary>
    /// 检索与查询最相关的历史记忆
    /// </summary>
    Task<string> RetrieveRelevantAsync(Guid projectId, string query, int maxResults = 3);

    /// <summary>
    /// 重置项目的记忆库
    /// </summary>
    void ResetMemory(Guid projectId);
}
