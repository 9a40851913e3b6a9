/*
 * Paragraph length choices ending with Mixed; the zero default is VeryShort.
 */
namespace NovelistAI.Core.Enums;

public enum ParagraphLength
{
    VeryShort,
    Short,
    Moderate,
    Long,
    Mixed
}
