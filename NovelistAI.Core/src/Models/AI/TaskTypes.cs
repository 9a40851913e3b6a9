/*
 * String keys naming kinds of AI work; as const fields their values compile into callers, so
 * renaming needs dependents rebuilt.
 */
namespace NovelistAI.Core.Models.AI;

/// <summary>
/// 统一的任务类型常量
/// </summary>
public static class TaskTypes
{
    public const string CharacterDesign = "character_design";
    public const string PlotStructure = "plot_structure";
    public const string Writing = "writing";
    public const string Editing = "editing";
    public const string Analysis = "analysis";
    public const string Default = "default";
}
