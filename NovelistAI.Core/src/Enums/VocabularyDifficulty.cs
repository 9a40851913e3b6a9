/*
 * Vocabulary difficulty levels; the zero default value is Accessible.
 */
namespace NovelistAI.Core.Enums;

public enum VocabularyDifficulty
{
    Accessible,
    Moderate,
    Advanced,
    Erudite
}
