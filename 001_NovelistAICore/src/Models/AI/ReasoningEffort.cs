namespace NovelistAI.Core.Models.AI;

/// <summary>
/// AI reasoning effort levels; the zero default value is Disabled.
/// </summary>
public enum ReasoningEffort
{
    Disabled,
    Low,
    Medium,
    High
}
