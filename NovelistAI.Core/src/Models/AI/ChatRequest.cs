/*
 * One chat call: system and user prompt, earlier messages, and the model settings, where 0 or an
 * empty model means the engine's default.
 */
namespace NovelistAI.Core.Models.AI;

public class ChatRequest
{
    public string SystemPrompt { get; set; } = string.Empty;
    public string UserPrompt { get; set; } = string.Empty;
    public List<ChatMessage> History { get; set; } = [];
    public AIModelConfig Config { get; set; } = new();
}

public class ChatMessage
{
    public string Role { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

public class AIModelConfig
{
    public string Model { get; set; } = string.Empty;
    public int MaxTokens { get; set; }
    public double Temperature { get; set; }
    public double TopP { get; set; }
    public double FrequencyPenalty { get; set; }
    public double PresencePenalty { get; set; }
}
