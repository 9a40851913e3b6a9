/*
 * Where an engine runs: a cloud API, a local server such as Ollama, or a custom endpoint.
 */
namespace NovelistAI.Core.Enums;

public enum AIEngineType
{
    Cloud,
    Local,
    Custom
}
