/*
 * Holds one log record, defaulting to a new Id, scope Main, level Info and local creation time.
 */
namespace NovelistAI.Core.Models;

public class AppLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ProjectId { get; set; }
    public string Scope { get; set; } = "Main";
    public string Level { get; set; } = "Info";
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
