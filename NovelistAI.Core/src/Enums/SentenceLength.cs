/*
 * Sentence length bands, Short to Long; the zero default is Short.
 */
namespace NovelistAI.Core.Enums;

public enum SentenceLength
{
    Short,
    MediumShort,
    MediumLong,
    Long
}
