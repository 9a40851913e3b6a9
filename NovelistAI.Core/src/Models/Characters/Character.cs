/*
 * A character of a project with profile texts, personality tags and a display colour.
 */
using NovelistAI.Core.Enums;

namespace NovelistAI.Core.Models.Characters;

public class Character
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// An unassigned Role defaults to Protagonist, value 0, so a new character counts among the
    /// main characters (values 0-2) until set.
    /// </summary>
    public CharacterRole Role { get; set; }
    public string Gender { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 0, which cannot be told apart from a stated age of 0.
    /// </summary>
    public int Age { get; set; }
    public string Identity { get; set; } = string.Empty;
    public string Appearance { get; set; } = string.Empty;
    public string Personality { get; set; } = string.Empty;
    public string MbtiType { get; set; } = string.Empty;
    /// <summary>
    /// Each character gets its own empty list, so adding tags to one never touches another.
    /// </summary>
    public List<string> PersonalityTags { get; set; } = [];
    public string Background { get; set; } = string.Empty;
    public string Motivation { get; set; } = string.Empty;
    public string Goal { get; set; } = string.Empty;
    public string Abilities { get; set; } = string.Empty;
    public string Arc { get; set; } = string.Empty;
    public string DialogueStyle { get; set; } = string.Empty;
    public string Catchphrase { get; set; } = string.Empty;
    /// <summary>
    /// Every new character starts with this same colour string until changed.
    /// </summary>
    public string Color { get; set; } = "#6366F1";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
