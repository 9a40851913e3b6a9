/*
 * A plot node of a project's outline, covering chapters StartChapter to EndChapter.
 */
using NovelistAI.Core.Enums;

namespace NovelistAI.Core.Models.Plot;

/// <summary>
/// Each new instance draws a fresh Guid; assigning Id afterwards replaces it.
/// </summary>
public class PlotNode
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    /// <summary>
    /// Null for a node with no parent.
    /// </summary>
    public Guid? ParentId { get; set; }
    public PlotNodeType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public int Order { get; set; }
    /// <summary>
    /// StartChapter and EndChapter are plain ints; nothing in this class keeps the start at or
    /// below the end.
    /// </summary>
    public int StartChapter { get; set; }
    public int EndChapter { get; set; }
    public int TargetWordCount { get; set; }
    public List<Guid> InvolvedCharacters { get; set; } = [];
    public string SceneSetting { get; set; } = string.Empty;
    public string ConflictType { get; set; } = string.Empty;
    public string EmotionalTone { get; set; } = string.Empty;
    public bool IsForeshadowing { get; set; }
    public bool IsResolved { get; set; }
    public Guid? ForeshadowingResolvedById { get; set; }
    /// <summary>
    /// DateTime.Now gives local time with Kind Local, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
