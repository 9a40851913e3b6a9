/*
 * Engine for a local Ollama server on Ollama's own HTTP API. ApiUrl is the server's base URL (the
 * preset is http://localhost:11434/), to which "api/chat" and "api/tags" are appended. No key is
 * sent. The model and the sampling values (options temperature, top_p, num_predict) come from the
 * request, or else from the config. "stream" is always set, because Ollama streams by default;
 * a streamed reply is one JSON object per line, the last one with done=true. Failures are reported
 * as OpenAIEngine reports them: ChatAsync returns Success=false with Error, StreamChatAsync throws
 * (InvalidOperationException with "没有正文" when no text came), and TestConnectionAsync returns true
 * or throws.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Services;

namespace NovelistAI.AI.Engines;

public class OllamaEngine : IAIEngine
{
    private readonly HttpClient _httpClient;
    private readonly AIEngineConfig _config;
    private readonly ILogger<OllamaEngine> _logger;

    public Guid Id => _config.Id;
    public string Name => _config.Name;
    public AIEngineType Type => _config.Type;
    public AIEngineConfig CurrentConfig => _config;

    public OllamaEngine(HttpClient httpClient, AIEngineConfig config, ILogger<OllamaEngine> logger)
    {
        _config = config;
        _logger = logger;
        _httpClient = httpClient;
        // A local model can take minutes for a chapter, as with OpenAIEngine.
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
    }

    /// <summary>Joins the base URL and an API path.</summary>
    private string Url(string path) => _config.ApiUrl.Trim().TrimEnd('/') + "/" + path;

    /// <summary>Never throws: every failure, cancellation included, comes back as Success=false.</summary>
    public async Task<ChatResponse> ChatAsync(ChatRequest request, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var response = new ChatResponse();
        try
        {
            using var httpResponse = await PostChatAsync(BuildPayload(request, stream: false), ct);
            using var doc = JsonDocument.Parse(await httpResponse.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            var message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.Object ? m : default;
            response.Content = Text(message, "content");
            // A reply with only a thinking part is no answer; the words "reasoning_content" let the
            // outline service recognise it and retry, as it does for OpenAIEngine.
            if (string.IsNullOrWhiteSpace(response.Content))
                response.Error = Text(root, "error") is { Length: > 0 } error ? error
                    : Text(message, "thinking").Length > 0
                        ? $"模型只返回了思考内容（reasoning_content），没有最终答案（done_reason={Text(root, "done_reason")}）。"
                        : $"Ollama返回成功但没有正文（done_reason={Text(root, "done_reason")}）。";
            response.PromptTokens = Count(root, "prompt_eval_count");
            response.CompletionTokens = Count(root, "eval_count");
            response.TotalTokens = response.PromptTokens + response.CompletionTokens;
            response.Success = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chat request failed for engine {Name}", Name);
            response.Success = false;
            response.Error = ex.Message;
        }
        finally
        {
            response.Elapsed = sw.Elapsed;
        }
        return response;
    }

    /// <summary>
    /// Throws on failure, at the first MoveNextAsync. Lines that do not parse are skipped; an
    /// "error" line throws with its text.
    /// </summary>
    public async IAsyncEnumerable<string> StreamChatAsync(ChatRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var response = await PostChatAsync(BuildPayload(request, stream: true), ct);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct));
        var receivedText = false;
        int lines = 0, badLines = 0, thinkingChars = 0;
        string doneReason = "未知";
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            lines++;
            JsonNode? node;
            try { node = JsonNode.Parse(line); }
            catch (JsonException) { badLines++; continue; }
            if (Str(node?["error"]) is { Length: > 0 } error)
                throw new InvalidOperationException($"Ollama流式请求失败：{error}");
            var text = Str(node?["message"]?["content"]);
            thinkingChars += Str(node?["message"]?["thinking"]).Length;
            if (!string.IsNullOrEmpty(text))
            {
                receivedText = true;
                yield return text;
            }
            if (node?["done"] is JsonValue done && done.TryGetValue<bool>(out var isDone) && isDone)
            {
                doneReason = Str(node["done_reason"]) is { Length: > 0 } reason ? reason : doneReason;
                break;
            }
        }
        if (!receivedText)
            throw new InvalidOperationException(
                $"模型流式响应没有正文（done_reason={doneReason}）。（Ollama诊断：lines={lines}，parseFail={badLines}，" +
                $"thinking字符数={thinkingChars}｜[引擎：Name={_config.Name}, Model={ModelOf(request)}, ApiUrl={Url("api/chat")}]）");
    }

    /// <summary>
    /// Sends a fixed "Hi" to the default model without streaming; true when a message comes back,
    /// otherwise it throws, as OpenAIEngine does.
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            var payload = new JsonObject
            {
                ["model"] = _config.DefaultModel,
                ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = "Hi" }),
                ["stream"] = false,
                ["options"] = new JsonObject { ["num_predict"] = 256 },
            };
            using var response = await PostChatAsync(payload, CancellationToken.None);
            var body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object)
                return true;
            throw new InvalidDataException("Ollama响应格式不正确：" + OpenAIEngine.GetResponseSummary(body));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connection test failed for {Name}", Name);
            throw new InvalidOperationException(OpenAIEngine.GetConnectionErrorMessage(ex), ex);
        }
    }

    /// <summary>The installed models' names from GET api/tags (models[].name), e.g. "llama3:latest".</summary>
    public async Task<List<string>> GetAvailableModelsAsync()
    {
        try
        {
            using var response = await _httpClient.GetAsync(Url("api/tags"));
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Ollama返回 {(int)response.StatusCode} {response.ReasonPhrase}：{OpenAIEngine.GetResponseSummary(body)}");
            using var doc = JsonDocument.Parse(body);
            var models = new List<string>();
            if (doc.RootElement.TryGetProperty("models", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var model in list.EnumerateArray())
                    if (Text(model, "name") is { Length: > 0 } name) models.Add(name);
            return models;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get models for {Name}", Name);
            throw new InvalidOperationException(OpenAIEngine.GetConnectionErrorMessage(ex), ex);
        }
    }

    private string ModelOf(ChatRequest request) =>
        string.IsNullOrEmpty(request.Config.Model) ? _config.DefaultModel : request.Config.Model;

    /// <summary>
    /// Request values win when set (a model that is not empty, numbers above 0), as in
    /// OpenAIEngine. A no-think directive in the prompts adds think=false.
    /// </summary>
    private JsonObject BuildPayload(ChatRequest request, bool stream)
    {
        var messages = new JsonArray();
        if (!string.IsNullOrEmpty(request.SystemPrompt))
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = request.SystemPrompt });
        foreach (var msg in request.History)
            messages.Add(new JsonObject { ["role"] = msg.Role, ["content"] = msg.Content });
        messages.Add(new JsonObject { ["role"] = "user", ["content"] = request.UserPrompt });

        var payload = new JsonObject
        {
            ["model"] = ModelOf(request),
            ["messages"] = messages,
            ["stream"] = stream,
            ["options"] = new JsonObject
            {
                ["temperature"] = request.Config.Temperature > 0 ? request.Config.Temperature : _config.Temperature,
                ["top_p"] = request.Config.TopP > 0 ? request.Config.TopP : _config.TopP,
                ["num_predict"] = request.Config.MaxTokens > 0 ? request.Config.MaxTokens : _config.MaxTokens,
            },
        };
        if (OpenAIEngine.ContainsNoThinkingDirective(request.SystemPrompt) ||
            OpenAIEngine.ContainsNoThinkingDirective(request.UserPrompt))
            payload["think"] = false;
        return payload;
    }

    /// <summary>
    /// Posts to api/chat and returns the successful response with its headers read; a non-2xx
    /// status throws HttpRequestException with the body's summary.
    /// </summary>
    private async Task<HttpResponseMessage> PostChatAsync(JsonObject payload, CancellationToken ct)
    {
        using var content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        using var message = new HttpRequestMessage(HttpMethod.Post, Url("api/chat")) { Content = content };
        var response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.IsSuccessStatusCode) return response;
        var body = await response.Content.ReadAsStringAsync(ct);
        response.Dispose();
        throw new HttpRequestException($"Ollama返回 {(int)response.StatusCode} {response.ReasonPhrase}：{OpenAIEngine.GetResponseSummary(body)}");
    }

    /// <summary>A string property's value, or "" when it is missing or not a string.</summary>
    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private static string Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    private static int Count(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var count) ? count : 0;
}
