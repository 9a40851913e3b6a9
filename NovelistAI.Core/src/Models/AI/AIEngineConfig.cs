/*
 * A stored AI engine: endpoint, key, model and sampling defaults. Guid.Empty as an Id marks the
 * "disabled" choice in routing lists.
 */
using NovelistAI.Core.Enums;

namespace NovelistAI.Core.Models.AI;

public class AIEngineConfig
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public AIEngineType Type { get; set; }
    public string Provider { get; set; } = "openai";
    public string ApiUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string DefaultModel { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int MaxTokens { get; set; } = 4096;
    public double Temperature { get; set; } = 0.8;
    public double TopP { get; set; } = 1.0;
    public double FrequencyPenalty { get; set; }
    public double PresencePenalty { get; set; }
    public ReasoningEffort ReasoningEffort { get; set; } = ReasoningEffort.Low;
    public long TotalTokensUsed { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
