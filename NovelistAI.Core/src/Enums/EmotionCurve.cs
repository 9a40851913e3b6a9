/*
 * Shapes of the emotional curve over the story; Flat and Custom come from book analysis.
 */
namespace NovelistAI.Core.Enums;

public enum EmotionCurve
{
    Ascending,
    Descending,
    VShape,
    InvertedV,
    WShape,
    Wave,
    Flat,
    Custom
}
