namespace NovelistAI.Core.Enums;

/// <summary>
/// Writing speed modes; the zero default is Fast, not Standard.
/// </summary>
public enum WritingSpeed
{
    Fast,
    Standard,
    Detailed
}
