/*
 * Routes one task type to an engine; a null EngineId disables the task.
 */
namespace NovelistAI.Core.Models.AI;

public class TaskRouting
{
    public string TaskType { get; set; } = string.Empty;
    public Guid? EngineId { get; set; }
}
