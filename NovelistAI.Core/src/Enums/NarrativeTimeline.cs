/*
 * Orders in which events are told.
 */
namespace NovelistAI.Core.Enums;

public enum NarrativeTimeline
{
    Chronological,
    ReverseChronological,
    Flashback,
    MultiThread,
    Nonlinear
}
