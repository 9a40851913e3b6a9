/*
 * Target novel lengths; an unset value defaults to Short, the zero member.
 */
namespace NovelistAI.Core.Enums;

public enum NovelLength
{
    Short,
    Medium,
    Long,
    ExtraLong
}
