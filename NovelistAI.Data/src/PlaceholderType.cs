/*
 * An empty public class with no fields, methods or behavior.
 */
namespace NovelistAI.Data;

public class PlaceholderType
{
}
