/*
 * How a project is written: from scratch, imitating a reference, or continuing it.
 */
namespace NovelistAI.Core.Enums;

public enum CreationMode
{
    Original,
    Imitation,
    Continuation
}
