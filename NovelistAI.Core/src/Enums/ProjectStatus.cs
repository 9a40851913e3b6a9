/*
 * Project lifecycle states; a freshly zeroed value reads as Planning.
 */
namespace NovelistAI.Core.Enums;

public enum ProjectStatus
{
    Planning,
    Writing,
    Paused,
    Completed,
    Archived
}
