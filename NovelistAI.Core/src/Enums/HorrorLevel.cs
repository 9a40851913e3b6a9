/*
 * Horror content levels, None to Extreme.
 */
namespace NovelistAI.Core.Enums;

public enum HorrorLevel
{
    None,
    Mild,
    Moderate,
    Intense,
    Extreme
}
