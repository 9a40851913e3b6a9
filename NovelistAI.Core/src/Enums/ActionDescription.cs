/*
 * How action scenes are described.
 */
namespace NovelistAI.Core.Enums;

public enum ActionDescription
{
    Brief,
    Moderate,
    Detailed,
    Cinematic
}
