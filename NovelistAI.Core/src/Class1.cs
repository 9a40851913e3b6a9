/*
 * Declares an empty public class that has no members or behavior.
 */
namespace NovelistAI.Core;

public class Class1
{

}
