/*
 * Narrative points of view.
 */
namespace NovelistAI.Core.Enums;

public enum NarrativePOV
{
    FirstPerson,
    SecondPerson,
    ThirdLimited,
    ThirdOmniscient,
    MultiPOV
}
