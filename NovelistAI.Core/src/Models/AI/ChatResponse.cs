/*
 * The result of a chat call: the text on success, else the error, with token counts and time.
 */
namespace NovelistAI.Core.Models.AI;

public class ChatResponse
{
    public bool Success { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? Error { get; set; }
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
    public TimeSpan Elapsed { get; set; }
}
