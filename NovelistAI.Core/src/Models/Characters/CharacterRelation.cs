/*
 * A relation from one character to another within a project.
 */
using NovelistAI.Core.Enums;

namespace NovelistAI.Core.Models.Characters;

public class CharacterRelation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    /// <summary>
    /// Direction runs from SourceCharacterId to TargetCharacterId; IsBidirectional marks whether it
    /// also holds the other way.
    /// </summary>
    public Guid SourceCharacterId { get; set; }
    public Guid TargetCharacterId { get; set; }
    public RelationshipType Type { get; set; }
    public int Strength { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool IsBidirectional { get; set; }
    public bool IsFlashback { get; set; }
    /// <summary>
    /// Null when no reveal chapter is set, unlike Strength, whose default 0 reads like a set value.
    /// </summary>
    public int? RevealedInChapter { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
