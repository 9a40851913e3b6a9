/*
 * Progress of a novel repair run: the segment in work, the share done and the repaired text.
 */
namespace NovelistAI.Core.Models;

public class NovelRepairProgress
{
    public int CurrentSegment { get; set; }
    public int TotalSegments { get; set; }
    public int Percent { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? RepairedSegment { get; set; }
}
