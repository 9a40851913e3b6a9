/*
 * A novel project with its settings and progress; a new one has a fresh Id and local creation
 * times.
 */
using NovelistAI.Core.Enums;

namespace NovelistAI.Core.Models;

public class NovelProject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NovelGenre Genre { get; set; }
    public NovelLength Length { get; set; }
    /// <summary>
    /// Defaults to Original, the first value, as HumanizationLevel defaults to None.
    /// </summary>
    public CreationMode Mode { get; set; }
    public ProjectStatus Status { get; set; }
    /// <summary>
    /// All target and progress counts start at 0; nothing here keeps the current ones below the
    /// targets.
    /// </summary>
    public int TargetWordCount { get; set; }
    public int TargetChapterCount { get; set; }
    public int WordsPerChapter { get; set; }
    public int CurrentWordCount { get; set; }
    public int CurrentChapterCount { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Nullable, unlike CreatedAt and UpdatedAt, which get the local time when the object is built.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    public Guid? WorldViewId { get; set; }
    public Guid? StylePresetId { get; set; }
    public string WritingPrompt { get; set; } = string.Empty;
    /// <summary>
    /// Null by default, whereas WritingPrompt starts as an empty string; code reading both must
    /// handle each case.
    /// </summary>
    public string? ContinuationContext { get; set; }
    public string? ReferenceSourcePath { get; set; }
    public bool ReferenceMemoryReady { get; set; }
    public HumanizationLevel HumanizationLevel { get; set; }
}
