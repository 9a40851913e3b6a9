/*
 * Scene transition styles; the zero default value is HardCut.
 */
namespace NovelistAI.Core.Enums;

public enum SceneTransition
{
    HardCut,
    SoftTransition,
    Montage,
    Stream
}
