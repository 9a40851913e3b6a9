/*
 * Age ratings of the content.
 */
namespace NovelistAI.Core.Enums;

public enum AgeRating
{
    AllAges,
    Plus12,
    Plus16,
    Plus18
}
