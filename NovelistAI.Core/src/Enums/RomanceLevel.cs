/*
 * Romance content levels, None to Explicit; the zero default is None.
 */
namespace NovelistAI.Core.Enums;

public enum RomanceLevel
{
    None,
    Subtle,
    Moderate,
    Frequent,
    Explicit
}
