namespace NovelistAI.Core.Models.AI;

/// <summary>
/// AI reasoning effort levels; the zero default value is Disabled, and Max lies above High.
/// </summary>
public enum ReasoningEffort
{
    Disabled,
    Low,
    Medium,
    High,
    Max
}
