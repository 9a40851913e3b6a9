/*
 * How much description the text carries.
 */
namespace NovelistAI.Core.Enums;

public enum DescriptionDepth
{
    Minimal,
    Moderate,
    Rich,
    Lavish
}
