/*
 * A foreshadowing set in one chapter and, once resolved, closed in another.
 */
namespace NovelistAI.Core.Models.Plot;

public class Foreshadowing
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public string Content { get; set; } = string.Empty;
    public int SetInChapter { get; set; }
    public int? ExpectedResolutionChapter { get; set; }
    public int? ResolvedInChapter { get; set; }
    public bool IsResolved { get; set; }
    public bool IsAbandoned { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
