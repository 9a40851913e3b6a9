/*
 * Marker type giving the AI module's assembly a type to reference.
 */
namespace NovelistAI.AI;

public class AIModuleMarker
{
}
