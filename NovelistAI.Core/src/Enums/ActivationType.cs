/*
 * Licence kinds offered by the activation panel.
 */
namespace NovelistAI.Core.Enums;

public enum ActivationType
{
    None
}
