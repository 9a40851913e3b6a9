/*
 * Character roles; the first three (values 0-2) count as the main characters.
 */
namespace NovelistAI.Core.Enums;

public enum CharacterRole
{
    Protagonist,
    Deuteragonist,
    Antagonist,
    Supporting,
    Minor,
    Background,
    Mentor
}
