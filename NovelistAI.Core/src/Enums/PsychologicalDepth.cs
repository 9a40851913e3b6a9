/*
 * Psychological depth levels, Minimal upward; the zero default value is Minimal.
 */
namespace NovelistAI.Core.Enums;

public enum PsychologicalDepth
{
    Minimal,
    Moderate,
    Extensive,
    StreamOfConsciousness
}
