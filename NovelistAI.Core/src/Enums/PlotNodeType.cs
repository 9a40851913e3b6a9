/*
 * Plot node kinds listed Act, Chapter, Scene, Beat; the zero default is Act.
 */
namespace NovelistAI.Core.Enums;

public enum PlotNodeType
{
    Act,
    Chapter,
    Scene,
    Beat
}
