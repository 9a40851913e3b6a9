/*
 * Colloquial-to-classical text ratio scale; the zero default is PureColloquial.
 */
namespace NovelistAI.Core.Enums;

public enum TextRatio
{
    PureColloquial,
    MostlyColloquial,
    Balanced,
    MostlyClassical,
    PureClassical
}
