/*
 * Narrator presence levels; members number from zero, so the default is None.
 */
namespace NovelistAI.Core.Enums;

public enum NarratorIntervention
{
    None,
    Occasional,
    Frequent,
    NarratorAsCharacter
}
