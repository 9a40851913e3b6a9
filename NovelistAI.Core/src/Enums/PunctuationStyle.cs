/*
 * Punctuation style choices; the zero default value is Standard.
 */
namespace NovelistAI.Core.Enums;

public enum PunctuationStyle
{
    Standard,
    Concise,
    Rich,
    Minimalist
}
