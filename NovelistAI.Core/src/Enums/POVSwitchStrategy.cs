/*
 * Point-of-view switching strategies; the zero default value is None.
 */
namespace NovelistAI.Core.Enums;

public enum POVSwitchStrategy
{
    None,
    ByChapter,
    ByScene,
    Free
}
