/*
 * How emotions change.
 */
namespace NovelistAI.Core.Enums;

public enum EmotionPace
{
    Gradual,
    Sudden,
    Stepped,
    Irregular
}
