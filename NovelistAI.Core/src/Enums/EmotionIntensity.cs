/*
 * Strength of emotional expression.
 */
namespace NovelistAI.Core.Enums;

public enum EmotionIntensity
{
    Restrained,
    Moderate,
    Intense,
    Extreme
}
