/*
 * Narrative pacing choices.
 */
namespace NovelistAI.Core.Enums;

public enum NarrativePacing
{
    Fast,
    Balanced,
    Slow,
    Variable
}
