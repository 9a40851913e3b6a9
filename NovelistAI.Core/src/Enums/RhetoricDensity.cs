/*
 * Rhetoric density levels, Minimal to Ornate; the zero default is Minimal.
 */
namespace NovelistAI.Core.Enums;

public enum RhetoricDensity
{
    Minimal,
    Moderate,
    Rich,
    Ornate
}
