/*
 * Chapter states; Writing marks a chapter that has been written or edited and saved.
 */
namespace NovelistAI.Core.Enums;

public enum ChapterStatus
{
    Draft,
    Generating,
    Completed,
    NeedsRevision,
    Locked,
    Writing
}
