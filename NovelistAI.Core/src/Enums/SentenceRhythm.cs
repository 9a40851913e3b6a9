/*
 * Sentence rhythm mixes, AllShort to AllLong; the zero default is AllShort.
 */
namespace NovelistAI.Core.Enums;

public enum SentenceRhythm
{
    AllShort,
    ShortDominant,
    Mixed,
    LongDominant,
    AllLong
}
