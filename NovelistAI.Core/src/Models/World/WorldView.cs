/*
 * The world setting of a project.
 */
namespace NovelistAI.Core.Models.World;

/// <summary>
/// Every text section starts as an empty string rather than null, so a new world view can be read
/// field by field without null checks.
/// </summary>
public class WorldView
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Geography { get; set; } = string.Empty;
    public string History { get; set; } = string.Empty;
    public string PowerSystem { get; set; } = string.Empty;
    public string Culture { get; set; } = string.Empty;
    public string Religion { get; set; } = string.Empty;
    public string Economy { get; set; } = string.Empty;
    public string Politics { get; set; } = string.Empty;
    public string Technology { get; set; } = string.Empty;
    public string Calendar { get; set; } = string.Empty;
    /// <summary>
    /// Set from DateTime.Now at construction, so local time rather than UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
