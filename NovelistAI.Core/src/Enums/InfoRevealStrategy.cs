/*
 * Ways information is revealed to the reader.
 */
namespace NovelistAI.Core.Enums;

public enum InfoRevealStrategy
{
    Gradual,
    AllAtOnce,
    DelayedSuspense,
    MultipleTwists
}
