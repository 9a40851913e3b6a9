/*
 * Character relationship kinds, with Other for the rest; the default is Family.
 */
namespace NovelistAI.Core.Enums;

public enum RelationshipType
{
    Family,
    Love,
    Friendship,
    Rivalry,
    Mentor,
    Master,
    Ally,
    Enemy,
    Other
}
