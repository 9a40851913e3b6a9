/*
 * Violence content levels, None to Graphic; the zero default is None.
 */
namespace NovelistAI.Core.Enums;

public enum ViolenceLevel
{
    None,
    Mild,
    Moderate,
    Heavy,
    Graphic
}
