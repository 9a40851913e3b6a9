using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Services;

namespace NovelistAI.AI.Engines;

/// <summary>
/// Generic OpenAI-compatible API engine.
/// Covers Kimi, DeepSeek, Doubao, and any OpenAI-compatible endpoint.
/// </summary>
public class OpenAIEngine : IAIEngine
{
    /// <summary>
    /// Every request goes through this client, and SetAuth rewrites its default Authorization
    /// header before each call, so the header always reflects the key as it was at the latest call.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read on every request: the endpoint URL, key, default model and sampling limits, provider
    /// name and reasoning effort. BuildPayload falls back to these values when the request leaves
    /// its own unset.
    /// </summary>
    private readonly AIEngineConfig _config;
    private readonly ILogger<OpenAIEngine> _logger;

    public Guid Id => _config.Id;
    public string Name => _config.Name;
    public AIEngineType Type => _config.Type;
    public AIEngineConfig CurrentConfig => _config;

    public OpenAIEngine(HttpClient httpClient, AIEngineConfig config,
        ILogger<OpenAIEngine> logger)
    {
        _config = config;
        _logger = logger;
        _httpClient = httpClient;
        // A long chapter can take minutes to generate, so the client waits up to five minutes
        // instead of the library's default of 100 seconds. The setting applies to every request
        // sent on this client.
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// ApiUrl is used as the complete chat endpoint, and only trailing slashes are removed, so the
    /// configured URL must already contain the completions path.
    /// </summary>
    private string ChatUrl => _config.ApiUrl.TrimEnd('/');
    /// <summary>
    /// Derived by a case-insensitive swap of "/chat/completions" for "/models"; for example
    /// "host/v1/chat/completions/" becomes "host/v1/models/" and then "host/v1/models". A URL
    /// without that path is used as it stands.
    /// </summary>
    private string ModelsUrl => _config.ApiUrl.Replace("/chat/completions", "/models", StringComparison.OrdinalIgnoreCase).TrimEnd('/');

    /// <summary>设置认证头。返回值：空字符串表示正常；非空表示 Key 非法（字符串即为错误提示）。</summary>
    private string SetAuth()
    {
        // Normalizing first lets a pasted "Bearer xxx" or a quoted key pass the checks below.
        var apiKey = NormalizeApiKey(_config.ApiKey);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // Clearing the header keeps a key set by an earlier call from being sent while this
            // call reports an error.
            _httpClient.DefaultRequestHeaders.Authorization = null;
            // 诊断：带出原始 Key 长度（不含内容）帮助排查“到底发没发 Key”
            return "API Key 为空。请在AI设置中输入 Key 并点击[保存配置]后再测试。" +
                   $"（原始Key长度={_config.ApiKey?.Length ?? 0}字符）";
        }
        // Whitespace left after trimming means the paste held more than the key, for example two
        // keys on separate lines. No header is set in that case.
        if (apiKey.Any(char.IsWhiteSpace))
        {
            _httpClient.DefaultRequestHeaders.Authorization = null;
            return "API Key 中包含空格或换行，请重新复制纯 Key（例如 sk-...），不要附带其他文字。" +
                   $"（Key前缀={apiKey[..Math.Min(8, apiKey.Length)]}...）";
        }
        _httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", apiKey);
        // An empty return is the success signal; every caller checks it with IsNullOrEmpty and
        // stops on any other value.
        return string.Empty;
    }

    /// <summary>
    /// Trims the key, removes one leading "Bearer " (any case) and then one matching pair of double
    /// or single quotes. Example: `  Bearer "abc" ` becomes `Bearer "abc"`, then `"abc"`, then
    /// `abc`. A null key becomes an empty string.
    /// </summary>
    private static string NormalizeApiKey(string? apiKey)
    {
        var value = apiKey?.Trim() ?? string.Empty;
        if (value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            value = value["Bearer ".Length..].Trim();
        if (value.Length >= 2 && ((value[0] == '"' && value[^1] == '"') ||
                                  (value[0] == '\'' && value[^1] == '\'')))
            value = value[1..^1].Trim();
        return value;
    }

    /// <summary>
    /// Returns failures through Success=false and Error instead of throwing. The catch below also
    /// takes cancellation, because OperationCanceledException derives from Exception. Elapsed
    /// covers auth, both attempts and parsing.
    /// </summary>
    public async Task<ChatResponse> ChatAsync(ChatRequest request, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var response = new ChatResponse();

        try
        {
            // The key is checked before any network call, so a bad key never reaches the server.
            var authError = SetAuth();
            if (!string.IsNullOrEmpty(authError))
            {
                response.Success = false;
                response.Error = authError;
                return response;
            }

            // The payload object is kept so the retry branch below can change it and serialize it
            // again.
            var payload = BuildPayload(request);
            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var httpResponse = await _httpClient.PostAsync(ChatUrl, content, ct);
            var responseBody = await httpResponse.Content.ReadAsStringAsync(ct);

            // At most one retry. When reasoning fields were sent and the error names one of them,
            // that case is chosen before the max_tokens case, so a body matching both is retried
            // only without reasoning fields.
            if (!httpResponse.IsSuccessStatusCode)
            {
                var retried = false;
                // 官方 DeepSeek 接受 thinking.type=disabled（油门旋钮）；
                // 若后端不支持 enable_thinking 等附加字段，清场后重试（包括 thinking）
                if (HasReasoningControls(payload) && IsUnsupportedReasoningControlError(responseBody))
                {
                    // Null fields are left out of the JSON, so the retry body carries none of the
                    // reasoning controls. MaxTokens and the other fields stay as they were.
                    payload.EnableThinking = null;
                    payload.ReasoningEffort = null;
                    payload.Thinking = null;
                    payload.IncludeReasoning = null;
                    payload.MaxReasoningTokens = null;
                    retried = true;
                }
                // 如果 max_tokens 超过模型上限，把输出额度降半后重试
                else if (IsMaxTokensExceededError(responseBody) && payload.MaxTokens > 2048)
                {
                    // Halves with a floor of 2048: 32768 becomes 16384, and 3000 becomes max(2048,
                    // 1500) = 2048. The > 2048 guard means a payload already at 2048 is not
                    // retried.
                    payload.MaxTokens = Math.Max(2048, payload.MaxTokens / 2);
                    _logger?.LogWarning("max_tokens 超过模型上限，自动降半到 {MaxTokens} 重试", payload.MaxTokens);
                    retried = true;
                }

                if (!retried)
                {
                    response.Success = false;
                    response.Error = $"API returned {httpResponse.StatusCode}: {responseBody}";
                    return response;
                }

                // The changed payload is sent once more. A second failure is reported with the
                // retry's status and body, not the first one's.
                var retryJson = JsonSerializer.Serialize(payload);
                using var retryContent = new StringContent(retryJson, Encoding.UTF8, "application/json");
                using var retryResponse = await _httpClient.PostAsync(ChatUrl, retryContent, ct);
                var retryBody = await retryResponse.Content.ReadAsStringAsync(ct);
                if (!retryResponse.IsSuccessStatusCode)
                {
                    response.Success = false;
                    response.Error = $"API returned {retryResponse.StatusCode}: {retryBody}";
                    return response;
                }
                responseBody = retryBody;
            }

            // A successful status with an unparseable body throws here and is reported through the
            // catch.
            using var doc = JsonDocument.Parse(responseBody);
            response.Content = ExtractResponseText(doc.RootElement, out var responseDiagnostic);
            // Success is still set to true below when the text is empty. Error then holds the
            // diagnostic, so callers must check Content as well as Success.
            response.Error = responseDiagnostic;

            // When usage is an object, each count that is a number is read; a null usage or a
            // missing or non-numeric count leaves that count at 0 and the reply still succeeds.
            if (doc.RootElement.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                if (usage.TryGetProperty("prompt_tokens", out var prompt) && prompt.ValueKind == JsonValueKind.Number)
                    response.PromptTokens = prompt.GetInt32();
                if (usage.TryGetProperty("completion_tokens", out var completion) && completion.ValueKind == JsonValueKind.Number)
                    response.CompletionTokens = completion.GetInt32();
                if (usage.TryGetProperty("total_tokens", out var total) && total.ValueKind == JsonValueKind.Number)
                    response.TotalTokens = total.GetInt32();
            }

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
            sw.Stop();
            // Runs on every path, including early returns and exceptions, so Elapsed is always
            // filled.
            response.Elapsed = sw.Elapsed;
        }

        return response;
    }

    /// <summary>脱敏URL（避免在日志输出完整URL引发泄漏）</summary>
    private static string MaskApiUrl(string url)
    {
        // Cuts the URL to its first 64 characters; only the stream's empty-output diagnostic uses
        // it.
        if (string.IsNullOrWhiteSpace(url)) return "(空)";
        return url.Length <= 64 ? url : url[..64] + "...";
    }

    /// <summary>括号配平检测：判断缓冲内容是否构成一个完整的 JSON 对象或数组</summary>
    private static bool IsCompleteJsonCandidate(string value)
    {
        // Counts bracket depth outside strings. Trace of {"t":"}"}: `{` gives depth 1, the quoted
        // "}" is skipped, the final `}` gives 0, and the text starts with `{`, so the result is
        // true. {"t":"a gives depth 1, so false.
        if (string.IsNullOrEmpty(value)) return false;
        int depth = 0;
        var inStr = false;
        var esc = false;
        foreach (var ch in value)
        {
            // A backslash skips the next character, so an escaped quote inside a string does not
            // end the string.
            if (esc) { esc = false; continue; }
            if (ch == '\\') { esc = true; continue; }
            if (ch == '"') { inStr = !inStr; continue; }
            if (inStr) continue;
            if (ch == '[' || ch == '{') depth++;
            else if (ch == ']' || ch == '}') depth--;
        }
        // Balanced text that starts with neither bracket, such as a bare number, is never complete
        // here. It waits in the buffer until a blank line, [DONE] or the end of the stream.
        return depth == 0 && (value.StartsWith('{') || value.StartsWith('['));
    }

    /// <summary>对单个完整SSE data块做深度扫描，把 content / reasoning_content 分别提取出来</summary>
    private static void ProcessDataLine(string data,
        ref int parseSuccessLines, ref int parseFailedLines,
        ref string? parseFailedSample,
        ref int? promptTokens, ref int? completionTokens, ref int? reasoningTokens,
        ref string? lastFinishReason, ref bool receivedText,
        ref int reasoningContentLength, ref string? reasoningContentSample,
        out string? chunkText)
    {
        // Parses one assembled SSE payload. The ref counters belong to StreamChatAsync and build
        // up across chunks. Only answer text comes back through chunkText; reasoning text is
        // counted and sampled but never returned.
        chunkText = null;
        // Blank data is skipped without counting as either a success or a failure.
        if (string.IsNullOrWhiteSpace(data)) return;
        try
        {
            using var doc = JsonDocument.Parse(data);
            // Any valid JSON counts as a parsed line, even when it is not an object and nothing is
            // taken from it.
            parseSuccessLines++;
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Usage normally arrives in the last chunk because include_usage is requested. A
                // later chunk carrying usage overwrites earlier values.
                if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
                {
                    if (usage.TryGetProperty("prompt_tokens", out var prompt) &&
                        prompt.ValueKind == JsonValueKind.Number)
                        promptTokens = prompt.GetInt32();
                    if (usage.TryGetProperty("completion_tokens", out var completion) &&
                        completion.ValueKind == JsonValueKind.Number)
                        completionTokens = completion.GetInt32();

                    // The nested completion_tokens_details.reasoning_tokens is preferred; the flat
                    // usage.reasoning_tokens is read only when the nested one is absent.
                    if (usage.TryGetProperty("completion_tokens_details", out var details) &&
                        details.ValueKind == JsonValueKind.Object &&
                        details.TryGetProperty("reasoning_tokens", out var reasoning) &&
                        reasoning.ValueKind == JsonValueKind.Number)
                    {
                        reasoningTokens = reasoning.GetInt32();
                    }
                    else if (usage.TryGetProperty("reasoning_tokens", out var flatReasoning) &&
                             flatReasoning.ValueKind == JsonValueKind.Number)
                    {
                        reasoningTokens = flatReasoning.GetInt32();
                    }
                }
                if (root.TryGetProperty("choices", out var choices) &&
                    choices.ValueKind == JsonValueKind.Array &&
                    choices.GetArrayLength() > 0)
                {
                    // Only the first choice is read; further choices in the same chunk are
                    // ignored.
                    var first = choices[0];
                    if (first.ValueKind == JsonValueKind.Object)
                    {
                        // Only string values are kept, so the null finish_reason found in most
                        // chunks does not erase a real value seen earlier.
                        if (first.TryGetProperty("finish_reason", out var fr) &&
                            fr.ValueKind == JsonValueKind.String)
                            lastFinishReason = fr.GetString();

                        JsonElement payloadElement = default;
                        var hasPayload = false;
                        // Streaming chunks carry "delta"; "message" is accepted for servers that
                        // send whole message objects inside the stream.
                        if (first.TryGetProperty("delta", out var delta) &&
                            delta.ValueKind == JsonValueKind.Object)
                        {
                            payloadElement = delta;
                            hasPayload = true;
                        }
                        else if (first.TryGetProperty("message", out var messagePayload) &&
                                 messagePayload.ValueKind == JsonValueKind.Object)
                        {
                            payloadElement = messagePayload;
                            hasPayload = true;
                        }

                        if (hasPayload)
                        {
                            if (payloadElement.TryGetProperty("content", out var content))
                            {
                                var text = ExtractContentValue(content);
                                if (!string.IsNullOrEmpty(text))
                                {
                                    // Once any chunk has non-empty content, receivedText stays
                                    // true for the rest of the stream. It decides whether
                                    // StreamChatAsync throws at the end.
                                    receivedText = true;
                                    chunkText = text;
                                }
                            }

                            if (payloadElement.TryGetProperty("reasoning_content", out var rc))
                            {
                                var reasoning = ExtractContentValue(rc);
                                if (!string.IsNullOrEmpty(reasoning))
                                {
                                    // The length adds up over all chunks, while the sample keeps
                                    // only the first non-empty piece, cut to 160 characters.
                                    reasoningContentLength += reasoning.Length;
                                    reasoningContentSample ??= TruncateForDiag(reasoning, 160);
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // 解析失败：保留首个失败样本供诊断
            parseFailedLines++;
            // Only the first failure is kept. It holds the exception type, message, stack and
            // data, each shortened, so the final diagnostic stays bounded no matter how many
            // chunks fail.
            if (parseFailedSample == null)
            {
                parseFailedSample = $"[{ex.GetType().Name}: {TruncateForDiag(ex.Message, 80)}] " +
                                    $"|Stack={TruncateForDiag(ex.StackTrace ?? string.Empty, 300)}| data={TruncateForDiag(data, 800)}";
            }
        }
    }

    /// <summary>
    /// Replaces line breaks with spaces so a sample stays on one diagnostic line. With max 160, a
    /// 200-character value becomes its first 160 characters plus "...".
    /// </summary>
    private static string TruncateForDiag(string value, int max)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var flat = value.Replace('\r', ' ').Replace('\n', ' ');
        return flat.Length <= max ? flat : flat[..max] + "...";
    }

    /// <summary>
    /// Either returns true or throws; it never returns false. It sends a fixed "Hi" prompt with
    /// max_tokens 256 and no streaming, without BuildPayload, so no reasoning controls and no retry
    /// apply.
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            var authError = SetAuth();
            if (!string.IsNullOrEmpty(authError)) throw new InvalidOperationException(authError);
            var payload = new { model = _config.DefaultModel, messages = new[] { new { role = "user", content = "Hi" } }, max_tokens = 256, stream = false };
            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(ChatUrl, content);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                // The error includes the numeric status, the reason phrase and at most 500
                // characters of the body.
                throw new HttpRequestException($"API返回 {(int)response.StatusCode} {response.ReasonPhrase}：{GetResponseSummary(body)}");
            }
            var responseBody = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(responseBody);
            // Any non-empty choices array counts as success; the content itself is not checked.
            if (doc.RootElement.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
                return true;
            throw new InvalidDataException("API响应格式不正确：" + GetResponseSummary(responseBody));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connection test failed for {Name}", Name);
            // Every failure is wrapped again, including the auth and format exceptions thrown
            // above, so callers always get InvalidOperationException with a message that names the
            // innermost cause.
            throw new InvalidOperationException(GetConnectionErrorMessage(ex), ex);
        }
    }

    /// <summary>
    /// Reads the ids from the top-level "data" array. A body without "data" gives an empty list,
    /// and an id whose value is null is added as an empty string.
    /// </summary>
    public async Task<List<string>> GetAvailableModelsAsync()
    {
        var models = new List<string>();
        try
        {
            var authError = SetAuth();
            if (!string.IsNullOrEmpty(authError)) throw new InvalidOperationException(authError);
            // The models request uses the same Authorization header that SetAuth just set.
            using var response = await _httpClient.GetAsync(ModelsUrl);
            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"API返回 {(int)response.StatusCode} {response.ReasonPhrase}：{GetResponseSummary(responseBody)}");
            }
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.TryGetProperty("data", out var modelsArray))
                foreach (var model in modelsArray.EnumerateArray())
                    if (model.TryGetProperty("id", out var id)) models.Add(id.GetString() ?? "");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get models for {Name}", Name);
            throw new InvalidOperationException(GetConnectionErrorMessage(ex), ex);
        }
        return models;
    }

    /// <summary>提取可以展示给用户的异常原因，过滤掉泛化的外层封装文本</summary>
    internal static string GetConnectionErrorMessage(Exception exception)
    {
        // Walks to the innermost exception. For an HttpRequestException that wraps a socket error,
        // the result is the outer message followed by the inner message in the bracketed cause
        // note. With no inner exception, the message is used alone.
        var actual = exception;
        while (actual.InnerException != null)
            actual = actual.InnerException;

        return ReferenceEquals(actual, exception)
            ? exception.Message
            : $"{exception.Message}（底层原因：{actual.Message}）";
    }

    internal static string GetResponseSummary(string responseBody)
    {
        // Flattens line breaks and keeps at most 500 characters, so a large HTML error page does
        // not flood the message.
        var text = responseBody.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return text.Length <= 500 ? text : text[..500] + "...";
    }

    private OpenAIPayload BuildPayload(ChatRequest request)
    {
        // Message order is system prompt (when not empty), then history in its given order, then
        // the user prompt, which is always last.
        var messages = new List<OpenAIMessage>();

        if (!string.IsNullOrEmpty(request.SystemPrompt))
            messages.Add(new OpenAIMessage { Role = "system", Content = request.SystemPrompt });

        foreach (var msg in request.History)
            messages.Add(new OpenAIMessage { Role = msg.Role, Content = msg.Content });

        messages.Add(new OpenAIMessage { Role = "user", Content = request.UserPrompt });

        // Request values win only when set: an empty model or a MaxTokens, Temperature or TopP of
        // 0 or less falls back to the engine config, so a request cannot ask for temperature 0.
        // The penalties are copied as they are.
        var payload = new OpenAIPayload
        {
            Model = string.IsNullOrEmpty(request.Config.Model) ? _config.DefaultModel : request.Config.Model,
            Messages = messages,
            MaxTokens = request.Config.MaxTokens > 0 ? request.Config.MaxTokens : _config.MaxTokens,
            Temperature = request.Config.Temperature > 0 ? request.Config.Temperature : _config.Temperature,
            TopP = request.Config.TopP > 0 ? request.Config.TopP : _config.TopP,
            FrequencyPenalty = request.Config.FrequencyPenalty,
            PresencePenalty = request.Config.PresencePenalty,
            Stream = false
        };
        // 顺序：先处理提示词中的关闭思考指令
        ApplyReasoningControls(payload, request);
        // 再根据油门策略强制改动思考开关（仅对已知推理厂商/模型）
        var thinkingHit = ApplyReasoningLevel(payload, request);
        // 如果官方 thinking.type=enabled，确保 max_tokens 不低于 min_tokens（保证 thinking 之后还有正文额度）
        if (thinkingHit.Hit && payload.Thinking?.Type == "enabled")
        {
            // Keeps room for the answer after thinking: with High and MaxTokens 4096 the payload
            // is raised to 16384, and with Medium and 20000 it stays at 20000. Any other effort
            // value leaves MaxTokens as it is.
            var minTokens = _config.ReasoningEffort switch
            {
                ReasoningEffort.High => 16384,
                ReasoningEffort.Medium => 12000,
                ReasoningEffort.Low => 8000,
                _ => payload.MaxTokens
            };
            if (payload.MaxTokens < minTokens) payload.MaxTokens = minTokens;
        }
        // Both diagnostic properties are JsonIgnore, so they travel with the payload to the
        // stream's error message but are never sent.
        payload.DiagnosticReasoningHit = thinkingHit.Hit ? thinkingHit.Source : "未命中";
        payload.DiagnosticReasoningControls = BuildReasoningControlSummary(payload);
        // 诊断日志：打印这次请求实际发送的关键参数
        LogPayloadDiagnostics(payload, thinkingHit, request);
        return payload;
    }

    private static string BuildReasoningControlSummary(OpenAIPayload payload)
    {
        // Builds one line listing every reasoning control, plus temperature and max_tokens, with
        // "(null)" for fields that will be left out of the JSON.
        var thinking = payload.Thinking == null ? "(null)" : $"thinking.type={payload.Thinking.Type}";
        var enable = payload.EnableThinking.HasValue ? $"enable_thinking={payload.EnableThinking.Value}" : "enable_thinking=(null)";
        var include = payload.IncludeReasoning.HasValue ? $"include_reasoning={payload.IncludeReasoning.Value}" : "include_reasoning=(null)";
        var reasoning = payload.MaxReasoningTokens.HasValue ? $"max_reasoning_tokens={payload.MaxReasoningTokens.Value}" : "max_reasoning_tokens=(null)";
        var effort = string.IsNullOrEmpty(payload.ReasoningEffort) ? "reasoning_effort=(null)" : $"reasoning_effort={payload.ReasoningEffort}";
        var temp = payload.Temperature.HasValue ? $"temperature={payload.Temperature.Value:F2}" : "temperature=(省略)";
        return $"{thinking}; {enable}; {include}; {reasoning}; {effort}; {temp}; max_tokens={payload.MaxTokens}";
    }

    private void LogPayloadDiagnostics(OpenAIPayload payload, (bool Hit, string Source) thinkingHit, ChatRequest request)
    {
        // Logs lengths and settings, not prompt text. The URL is cut to 48 characters, and the
        // level is Warning when no thinking rule matched. The catch keeps a logging failure from
        // stopping the request.
        try
        {
            var providerDesc = _config.Provider ?? "(空)";
            var urlDesc = _config.ApiUrl ?? "(空)";
            var urlPart = urlDesc.Length <= 48 ? urlDesc : urlDesc[..48] + "...";
            var tempText = payload.Temperature.HasValue ? payload.Temperature.Value.ToString("F2") : "(省略/null)";
            var topPText = payload.TopP.HasValue ? payload.TopP.Value.ToString("F2") : "(省略/null)";
            var thinkingStatus = payload.Thinking?.Type ?? "(null)";
            var enableStatus = payload.EnableThinking.HasValue ? payload.EnableThinking.Value.ToString() : "(null)";
            var includeStatus = payload.IncludeReasoning.HasValue ? payload.IncludeReasoning.Value.ToString() : "(null)";
            var maxReasoningStatus = payload.MaxReasoningTokens.HasValue ? payload.MaxReasoningTokens.Value.ToString() : "(null)";
            var effortStatus = string.IsNullOrEmpty(payload.ReasoningEffort) ? "(null)" : payload.ReasoningEffort;
            var hitMsg = thinkingHit.Hit
                ? $"[命中规则：{thinkingHit.Source}] 已强制 thinking.type={thinkingStatus}（V4/R1官方唯一关思考字段）。"
                : "[未命中强制思考关闭规则！！] 若引擎实际是 DeepSeek V4/R1/推理模型，正文将为 0。请检查 Provider/Model/ApiUrl 匹配。";
            _logger?.Log(thinkingHit.Hit ? LogLevel.Information : LogLevel.Warning,
                "AI请求诊断｜引擎={Name}｜Provider={Provider}｜Model={Model}｜ApiUrl={ApiUrl}｜{HitMsg} payload.EnableThinking={ET}｜IncludeReasoning={IR}｜MaxReasoningTokens={MRT}｜ReasoningEffort={RE}｜Temperature={T}｜TopP={TP}｜Stream={Stream}｜MaxTokens={MT}｜Prompt长度={PromptLen}｜User长度={UserLen}",
                Name, providerDesc, payload.Model, urlPart, hitMsg, enableStatus, includeStatus, maxReasoningStatus, effortStatus, tempText, topPText, payload.Stream, payload.MaxTokens, (request.SystemPrompt ?? "").Length, (request.UserPrompt ?? "").Length);
        }
        catch { /* 日志不影响主流程 */ }
    }

    /// <summary>判断当前引擎是否为 V4/R1/推理模型。只认已知厂商/模型，绝不认第三方接口兜底。</summary>
    private static (bool Hit, string Source) IsKnownThinkingModelOrDefaultDeepSeek(AIEngineConfig config, OpenAIPayload payload)
    {
        // Checks in this order: configured provider, then model substrings, then the endpoint URL,
        // then broad keywords. The first hit is returned, and its Source text names the rule for
        // the logs.
        var provider = config.Provider?.Trim();
        var model = (payload.Model ?? string.Empty).Trim();
        // The provider must equal a listed name exactly after trimming, ignoring case; a partial
        // match does not count.
        if (!string.IsNullOrEmpty(provider) && KnownThinkingProviders.Contains(provider))
            return (true, "Provider=" + provider);
        if (!string.IsNullOrEmpty(model))
        {
            // The set has no fixed order, so when a model contains several listed substrings, any
            // one of them may be the one reported.
            foreach (var m in KnownThinkingModelSubstrings)
                if (model.Contains(m, StringComparison.OrdinalIgnoreCase)) return (true, "Model关键词=" + m);
            // 如果模型没命中但ApiUrl指向 deepseek.com
            var url = config.ApiUrl?.Trim();
            // The URL is checked only inside this block, so an empty model never matches on the
            // URL alone.
            if (!string.IsNullOrEmpty(url) && (url.Contains("deepseek.com", StringComparison.OrdinalIgnoreCase) ||
                url.Contains("api.deepseek", StringComparison.OrdinalIgnoreCase)))
            {
                return (true, "ApiUrl指向DeepSeek");
            }
        }
        // 最终兜底：模型名包含 v4/r1/reasoner/thinking 等敏感词（大小写不敏感，优先级低于厂商匹配）
        var lower = model.ToLowerInvariant();
        if (lower.Contains("v4")) return (true, "Model兜底关键词=v4");
        if (lower.Contains("r1")) return (true, "Model兜底关键词=r1");
        if (lower.Contains("reasoner")) return (true, "Model兜底关键词=reasoner");
        if (lower.Contains("thinking")) return (true, "Model兜底关键词=thinking");
        return (false, "未命中");
    }

    /// <summary>根据 AiProvider 油门策略，对已知推理厂商强制控制深度思考。返回 (是否命中, 命中来源) 供日志诊断。</summary>
    private (bool Hit, string Source) ApplyReasoningLevel(OpenAIPayload payload, ChatRequest request)
    {
        // Returns without changing anything for unmatched engines, so those keep whatever
        // ApplyReasoningControls set, or no reasoning fields at all.
        var hit = IsKnownThinkingModelOrDefaultDeepSeek(_config, payload);
        if (!hit.Hit) return (false, hit.Source);

        // 官方 DeepSeek 只认 thinking.type（enabled/disabled）和 reasoning_effort。
        var effort = _config.ReasoningEffort;
        // Off sets every known disable field at once, since different servers read different
        // fields.
        if (effort == ReasoningEffort.Disabled)
        {
            // 官方：thinking.type=disabled（主开关）；enable_thinking=false 对官方无效，只给自建后端备胎
            payload.Thinking = new ThinkingPayload { Type = "disabled" };
            payload.EnableThinking = false;
            payload.IncludeReasoning = false;
            payload.MaxReasoningTokens = 0;
            // 不发送 temperature/top_p 等对关闭思考无效甚至被拒绝的兼容参数
            payload.Temperature = null;
            payload.TopP = null;
            payload.PresencePenalty = null;
            payload.FrequencyPenalty = null;
            // 提示模型直接出正文，避免它仍输出长篇 reasoning_content 耗尽 max_tokens
            if (!ContainsNoThinkingDirective(request.SystemPrompt) && !ContainsNoThinkingDirective(request.UserPrompt))
            {
                var msg = payload.Messages.FirstOrDefault(m => m.Role == "system");
                if (msg != null)
                    msg.Content = (msg.Content ?? string.Empty) + "\n\n重要：本次调用需直接输出最终正文内容，禁止任何内部思考/推理草稿（thinking/reasoning_content），只返回 content 文本。";
            }
        }
        else
        {
            // 官方 DeepSeek V4：thinking.type=enabled + reasoning_effort（low/medium/high）
            // 厂商兼容字段作为备胎叠加
            payload.Thinking = new ThinkingPayload { Type = "enabled" };
            payload.ReasoningEffort = effort switch
            {
                ReasoningEffort.Low => "low",
                ReasoningEffort.Medium => "medium",
                ReasoningEffort.High => "high",
                _ => "low"
            };
            payload.EnableThinking = true;
            payload.IncludeReasoning = true;
        }
        // The Source text combines the matching rule with the effort so that the logs show both.
        return (true, $"{hit.Source} + Effort={effort}");
    }

    private void ApplyReasoningControls(OpenAIPayload payload, ChatRequest request)
    {
        // Only the system and user prompts are searched; a directive that appears only in the
        // history does not count. This applies to every engine, whatever its provider.
        if (!ContainsNoThinkingDirective(request.SystemPrompt) &&
            !ContainsNoThinkingDirective(request.UserPrompt))
            return;

        // 统一走官方 thinking 开关 + 厂商补底（不按厂商分支覆盖）
        payload.Thinking = new ThinkingPayload { Type = "disabled" };
        payload.EnableThinking = false;
        payload.IncludeReasoning = false;
        payload.MaxReasoningTokens = 0;
        payload.ReasoningEffort = "low";
    }

    /// <summary>
    /// Case-insensitive substring search for "/no_think" or one of three phrases; null or blank
    /// text never matches.
    /// </summary>
    internal static bool ContainsNoThinkingDirective(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        return text.Contains("/no_think", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("关闭思考", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("不要输出推理", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("不要思考", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasReasoningControls(OpenAIPayload payload)
    {
        // IncludeReasoning or MaxReasoningTokens alone do not count, so a payload carrying only
        // those is never given the stripped retry.
        return payload.EnableThinking.HasValue ||
               !string.IsNullOrWhiteSpace(payload.ReasoningEffort) ||
               payload.Thinking != null;
    }

    private static bool IsUnsupportedReasoningControlError(string responseBody)
    {
        // Guesses from the error text: any mention of a reasoning field name or a generic
        // unknown-parameter phrase counts. "thinking" is matched with its quotes so that the bare
        // word in prose does not trigger it.
        return responseBody.Contains("enable_thinking", StringComparison.OrdinalIgnoreCase) ||
               responseBody.Contains("reasoning_effort", StringComparison.OrdinalIgnoreCase) ||
               responseBody.Contains("\"thinking\"", StringComparison.OrdinalIgnoreCase) ||
               responseBody.Contains("include_reasoning", StringComparison.OrdinalIgnoreCase) ||
               responseBody.Contains("max_reasoning_tokens", StringComparison.OrdinalIgnoreCase) ||
               responseBody.Contains("unknown parameter", StringComparison.OrdinalIgnoreCase) ||
               responseBody.Contains("unsupported parameter", StringComparison.OrdinalIgnoreCase) ||
               responseBody.Contains("extra fields", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>判断后端返回的错误是否是 max_tokens 超过模型输出上限（各家厂商的表述略有不同）</summary>
    private static bool IsMaxTokensExceededError(string responseBody)
    {
        // Needs "max_tokens" together with a limit phrase; for example "max_tokens must be less
        // than or equal to 8192" matches through "must be".
        return responseBody.Contains("max_tokens", StringComparison.OrdinalIgnoreCase) &&
               (responseBody.Contains("must be", StringComparison.OrdinalIgnoreCase) ||
                responseBody.Contains("less than", StringComparison.OrdinalIgnoreCase) ||
                responseBody.Contains("exceeds", StringComparison.OrdinalIgnoreCase) ||
                responseBody.Contains("exceed", StringComparison.OrdinalIgnoreCase) ||
                responseBody.Contains("maximum", StringComparison.OrdinalIgnoreCase) ||
                responseBody.Contains("too large", StringComparison.OrdinalIgnoreCase) ||
                responseBody.Contains("greater than", StringComparison.OrdinalIgnoreCase) ||
                responseBody.Contains("limit", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries output_text, then choices[0].message.content, then choices[0].text. A reply with only
    /// reasoning_content gives empty text plus a diagnostic, never the reasoning as content.
    /// </summary>
    private static string ExtractResponseText(JsonElement root, out string? diagnostic)
    {
        diagnostic = null;

        if (root.TryGetProperty("output_text", out var outputText) && outputText.ValueKind == JsonValueKind.String)
            return outputText.GetString() ?? string.Empty;

        if (!root.TryGetProperty("choices", out var choices) ||
            choices.ValueKind != JsonValueKind.Array ||
            choices.GetArrayLength() == 0)
        {
            diagnostic = "API响应中没有 choices 或 output_text 字段。";
            return string.Empty;
        }

        var first = choices[0];
        // finish_reason is read only to choose the wording of the diagnostic.
        var finishReason = first.TryGetProperty("finish_reason", out var finish)
            ? finish.GetString()
            : null;

        if (first.TryGetProperty("message", out var message))
        {
            if (message.TryGetProperty("content", out var content))
            {
                var text = ExtractContentValue(content);
                // Content that is only whitespace counts as missing, and the checks go on.
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }

            if (message.TryGetProperty("reasoning_content", out var reasoning) &&
                !string.IsNullOrWhiteSpace(ExtractContentValue(reasoning)))
            {
                // "length" means the output budget ran out, which points the user to raising max
                // tokens or turning thinking off.
                diagnostic = finishReason == "length"
                    ? "模型输出额度被推理过程耗尽，只有 reasoning_content，没有最终答案（finish_reason=length）。请提高最大输出Token或关闭深度思考。"
                    : "模型只返回了 reasoning_content，没有最终答案；推理草稿不会作为正文使用（finish_reason=" + (finishReason ?? "未知") + "）。";
                return string.Empty;
            }
        }

        if (first.TryGetProperty("text", out var legacyText))
        {
            var text = ExtractContentValue(legacyText);
            if (!string.IsNullOrWhiteSpace(text))
                return text;
        }

        // Reached when no shape gave text; the message again depends on whether the cut-off was
        // caused by length.
        diagnostic = finishReason == "length"
            ? "模型输出因长度限制结束，且未生成最终正文。请提高最大输出Token或关闭模型的深度思考模式。"
            : "API返回成功但没有可读取的正文（finish_reason=" + (finishReason ?? "未知") + "）。请检查该模型的OpenAI兼容响应格式。";
        return string.Empty;
    }

    private static string ExtractContentValue(JsonElement content)
    {
        // Handles both plain-string content and part arrays; numbers, objects and anything else
        // give an empty string.
        if (content.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return string.Empty;

        if (content.ValueKind == JsonValueKind.String)
            return content.GetString() ?? string.Empty;

        if (content.ValueKind != JsonValueKind.Array)
            return string.Empty;

        // Joins string parts and the "text" of object parts; other parts are skipped. Example:
        // ["a", {"type":"text","text":"b"}, {"image":{}}] gives "ab".
        var builder = new StringBuilder();
        foreach (var part in content.EnumerateArray())
        {
            if (part.ValueKind == JsonValueKind.String)
                builder.Append(part.GetString());
            else if (part.ValueKind == JsonValueKind.Object &&
                     part.TryGetProperty("text", out var text) &&
                     text.ValueKind == JsonValueKind.String)
                builder.Append(text.GetString());
        }
        return builder.ToString();
    }

    /// <summary>
    /// Unlike ChatAsync, this throws on failure. As an async iterator, nothing runs until the first
    /// MoveNextAsync, so auth and HTTP errors appear there, not at the call.
    /// </summary>
    public async IAsyncEnumerable<string> StreamChatAsync(ChatRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var authError = SetAuth();
        if (!string.IsNullOrEmpty(authError)) throw new InvalidOperationException(authError);

        var payload = BuildPayload(request);
        payload.Stream = true;
        // Asks the server to send usage in the last chunk, so the empty-output diagnostic can
        // report token counts.
        payload.StreamOptions = new StreamOptionsPayload { IncludeUsage = true };

        HttpResponseMessage? response = null;
        // Two attempts at most. A retry is chosen only after the first failure, and both branches
        // need attempt 0, so a second failure always throws.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, ChatUrl) { Content = content };
            // The previous failed response is disposed before it is replaced, so only the latest
            // one stays open.
            response?.Dispose();

            // ResponseHeadersRead returns once headers arrive, so chunks can be read and yielded
            // while the body is still coming.
            response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.IsSuccessStatusCode) break;

            var errBody = await response.Content.ReadAsStringAsync(ct);
            var shouldRetry = false;
            if (attempt == 0 && HasReasoningControls(payload) &&
                IsUnsupportedReasoningControlError(errBody))
            {
                payload.EnableThinking = null;
                payload.ReasoningEffort = null;
                payload.Thinking = null;
                payload.IncludeReasoning = null;
                payload.MaxReasoningTokens = null;
                shouldRetry = true;
            }
            // 克服 max_tokens 超出模型上限的问题
            else if (attempt == 0 && payload.MaxTokens > 2048 && IsMaxTokensExceededError(errBody))
            {
                payload.MaxTokens = Math.Max(2048, payload.MaxTokens / 2);
                _logger?.LogWarning("流式 max_tokens 超过模型上限，自动降半到 {MaxTokens} 重试", payload.MaxTokens);
                shouldRetry = true;
            }

            if (!shouldRetry)
                throw new HttpRequestException($"流式请求失败 {(int)response.StatusCode}: {errBody}");
        }

        // Kept for the compiler: the loop either breaks with a successful response or throws.
        if (response == null)
            throw new InvalidOperationException("流式请求失败：未获得响应。");

        Stream responseStream;
        StreamReader? reader = null;
        // Counters passed by ref to ProcessDataLine; they exist only for the final diagnostic and
        // for the decision to throw.
        var reasoningLength = 0;
        string? reasoningSample = null;
        var hasEmittedText = false;
        string? finishReason = null;
        int? usagePromptTokens = null;
        int? usageCompletionTokens = null;
        int? usageReasoningTokens = null;

        // 扫描帧诊断（找出为什么 hasEmittedText=false）
        var totalLines = 0;
        var parseSuccessLines = 0;
        var parseFailedLines = 0;
        string? parseFailedSample = null;

        // The finally below disposes the reader and stream even when the consumer stops
        // enumerating early or cancels.
        responseStream = await response.Content.ReadAsStreamAsync(ct);
        try
        {
            reader = new StreamReader(responseStream);

            // SSE 帧合并缓冲区：超长 JSON 可能被切成多段 data 行下发，逐行 JSON.Parse 会因不完整而失败。
            // 累积片段直到 JSON 括号配平后再解析
            var sseBuffer = new StringBuilder();
            var sseBufferOpen = false;

            while (await reader.ReadLineAsync(ct) is { } rawLine)
            {
                ct.ThrowIfCancellationRequested();
                // Trims NUL and space padding; ReadLineAsync gives null at end of stream.
                var line = rawLine.Trim('\0', ' ');

                // 空行表示当前 SSE 事件结束，需把累积片段提交给解析器
                if (line.Length == 0)
                {
                    if (sseBufferOpen && sseBuffer.Length > 0)
                    {
                        ProcessDataLine(sseBuffer.ToString(), ref parseSuccessLines, ref parseFailedLines,
                            ref parseFailedSample, ref usagePromptTokens, ref usageCompletionTokens,
                            ref usageReasoningTokens, ref finishReason, ref hasEmittedText,
                            ref reasoningLength, ref reasoningSample,
                            out var closedChunk);
                        sseBuffer.Clear();
                        sseBufferOpen = false;
                        if (!string.IsNullOrEmpty(closedChunk)) yield return closedChunk;
                    }
                    continue;
                }
                // Counts every non-blank line, including event, id and comment lines that are
                // skipped next.
                totalLines++;

                // 兼容 OpenAI SSE 格式：支持 "data:" 和 "data: " 前缀，也接受行内有空格的情况
                // 非 data 行（event:/id:/meta:/retry: 及注释行）直接跳过
                if (line.StartsWith("event:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("id:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("retry:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("meta:", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith(":"))
                {
                    continue;
                }

                // "data:" is searched anywhere in the line, and the text after it is left-trimmed,
                // so both "data:{" and "data: {" work.
                var idx = line.IndexOf("data:", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;
                var data = line[(idx + 5)..].TrimStart();
                // [DONE] flushes the buffer and stops reading; any lines after it are never read.
                if (data == "[DONE]")
                {
                    if (sseBufferOpen && sseBuffer.Length > 0)
                    {
                        ProcessDataLine(sseBuffer.ToString(), ref parseSuccessLines, ref parseFailedLines,
                            ref parseFailedSample, ref usagePromptTokens, ref usageCompletionTokens,
                            ref usageReasoningTokens, ref finishReason, ref hasEmittedText,
                            ref reasoningLength, ref reasoningSample,
                            out var finalChunk);
                        sseBuffer.Clear();
                        sseBufferOpen = false;
                        if (!string.IsNullOrEmpty(finalChunk)) yield return finalChunk;
                    }
                    break;
                }

                // 把多段 data 行拼成一个候选 JSON。
                // 用括号配平检测当前缓冲是否构成完整 JSON：不完整则继续累积，完整则解析并清空。
                if (sseBufferOpen && sseBuffer.Length > 0) sseBuffer.Append('\n');
                sseBuffer.Append(data);
                sseBufferOpen = true;

                // Checked after every append, so the usual one-line chunk is parsed and yielded at
                // once.
                if (IsCompleteJsonCandidate(sseBuffer.ToString()))
                {
                    ProcessDataLine(sseBuffer.ToString(), ref parseSuccessLines, ref parseFailedLines,
                        ref parseFailedSample, ref usagePromptTokens, ref usageCompletionTokens,
                        ref usageReasoningTokens, ref finishReason, ref hasEmittedText,
                        ref reasoningLength, ref reasoningSample,
                        out var chunkText);
                    sseBuffer.Clear();
                    sseBufferOpen = false;
                    if (!string.IsNullOrEmpty(chunkText)) yield return chunkText;
                }
            }

            // 收尾：流结束时若缓冲未清空（没有检测到配平），强制提交一次尽力解析
            if (sseBufferOpen && sseBuffer.Length > 0)
            {
                ProcessDataLine(sseBuffer.ToString(), ref parseSuccessLines, ref parseFailedLines,
                    ref parseFailedSample, ref usagePromptTokens, ref usageCompletionTokens,
                    ref usageReasoningTokens, ref finishReason, ref hasEmittedText,
                    ref reasoningLength, ref reasoningSample,
                    out var eosChunk);
                if (!string.IsNullOrEmpty(eosChunk)) yield return eosChunk;
            }

            // Runs only after every chunk has been yielded, so a consumer with no text gets this
            // exception at the end of enumeration.
            if (!hasEmittedText)
            {
                // API 未返回 reasoning_tokens 时，按 reasoning_content 字符数粗估
                if (!usageReasoningTokens.HasValue && reasoningLength > 0)
                    usageReasoningTokens = Math.Max(1, (int)Math.Ceiling(reasoningLength / 2.0));

                var diag = $"SSE诊断：totalLines={totalLines}，parseOK={parseSuccessLines}，parseFail={parseFailedLines}";
                if (parseFailedSample != null) diag += $"，parseFailSample=\"{parseFailedSample}\"";
                diag += $"，reasoningContent字符数={reasoningLength}";
                if (reasoningSample != null) diag += $"，reasoningContent首段=\"{reasoningSample}\"";
                var hitNote = string.IsNullOrEmpty(payload.DiagnosticReasoningHit) ? "" : $"｜[思考关规则命中：{payload.DiagnosticReasoningHit}]";
                var ctrlNote = string.IsNullOrEmpty(payload.DiagnosticReasoningControls) ? "" : $"｜[请求控制字段：{payload.DiagnosticReasoningControls}]";
                var endpointNote = $"｜[引擎：Name={_config.Name}, Provider={_config.Provider ?? "(空)"}, Model={payload.Model}, ApiUrl={MaskApiUrl(_config.ApiUrl)}]";
                // Without any usage the note says the cause cannot be told apart. With usage it
                // explains how to read reasoning against completion counts.
                var usageNote = (!usagePromptTokens.HasValue && !usageCompletionTokens.HasValue && !usageReasoningTokens.HasValue)
                    ? $"（{diag}{hitNote}{ctrlNote}{endpointNote}；API未返回usage，无法判断是本地额度还是厂商截断）"
                    : $"（{diag}{hitNote}{ctrlNote}{endpointNote}；usage: prompt={usagePromptTokens}, completion={usageCompletionTokens}, reasoning={usageReasoningTokens}。" +
                      "若reasoning很大且正文0=模型思考链达厂商内部上限，提高max_tokens无效；" +
                      "若completion接近max_tokens且reasoning小=本地额度不够，可提高max_tokens）";
                // "length" gets its own message because raising the output limit may help.
                if (finishReason == "length")
                    throw new InvalidOperationException($"模型输出额度被耗尽，未生成正文。{usageNote}");
                throw new InvalidOperationException($"模型流式响应没有正文（finish_reason={finishReason ?? "未知"}）。{usageNote}");
            }
        }
        finally
        {
            reader?.Dispose();
            responseStream.Dispose();
        }
    }

    /// <summary>
    /// Wire body for the chat call. Nullable fields marked WhenWritingNull are left out when null,
    /// which is how the retry strips reasoning fields and the Off setting drops sampling
    /// parameters. The initial values are overwritten by BuildPayload.
    /// </summary>
    private class OpenAIPayload
    {
        [JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        [JsonPropertyName("messages")]
        public List<OpenAIMessage> Messages { get; set; } = new();

        [JsonPropertyName("max_tokens")]
        public int MaxTokens { get; set; } = 4096;

        [JsonPropertyName("temperature")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Temperature { get; set; } = 0.8;

        [JsonPropertyName("top_p")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? TopP { get; set; } = 1.0;

        [JsonPropertyName("frequency_penalty")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? FrequencyPenalty { get; set; } = 0.0;

        [JsonPropertyName("presence_penalty")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? PresencePenalty { get; set; } = 0.0;

        [JsonPropertyName("stream")]
        public bool Stream { get; set; }

        [JsonPropertyName("enable_thinking")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? EnableThinking { get; set; }

        [JsonPropertyName("reasoning_effort")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ReasoningEffort { get; set; }

        [JsonPropertyName("thinking")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ThinkingPayload? Thinking { get; set; }

        [JsonPropertyName("include_reasoning")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? IncludeReasoning { get; set; }

        [JsonPropertyName("max_reasoning_tokens")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? MaxReasoningTokens { get; set; }

        [JsonPropertyName("stream_options")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public StreamOptionsPayload? StreamOptions { get; set; }

        // 本次请求实际命中的思考开关规则（用于日志诊断，NOT被序列化发送给厂商）
        [JsonIgnore]
        public string? DiagnosticReasoningHit { get; set; }

        // 本次请求实际发送的推理控制字段（用于日志诊断，NOT被序列化发送给厂商）
        [JsonIgnore]
        public string? DiagnosticReasoningControls { get; set; }
    }

    /// <summary>
    /// Serialized as {"type": ...}; this code sets only "enabled" or "disabled".
    /// </summary>
    private class ThinkingPayload
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "disabled";
    }

    /// <summary>
    /// Sent only by StreamChatAsync, to request a usage object in the stream.
    /// </summary>
    private class StreamOptionsPayload
    {
        [JsonPropertyName("include_usage")]
        public bool IncludeUsage { get; set; }
    }

    /// <summary>
    /// Content is always a plain string here, even though replies may come back with part arrays.
    /// </summary>
    private class OpenAIMessage
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = "user";

        [JsonPropertyName("content")]
        public string Content { get; set; } = string.Empty;
    }

    /// <summary>已知推理模型的命名关键词，命中则强制控制思考开关</summary>
    private static readonly HashSet<string> KnownThinkingModelSubstrings = new(StringComparer.OrdinalIgnoreCase)
    {
        // DeepSeek
        "deepseek-v4", "deepseek-r1", "deepseek-reasoner", "deepseek-",
        // 阿里通义千问
        "qwen3-", "qwq-",
        // KIMI
        "kimi-", "moonshot-v1",
        // 智谱 GLM 思考模型
        "glm-z", "glm4-z",
        // 豆包 Doubao（ark的默认模型命名）
        "doubao-", "ark-",
        // 小米 MiMo
        "mimo-",
    };

    /// <summary>厂商一级命名（Provider字段），属于已知推理厂商则控制思考开关（避免兜底厂商误伤）</summary>
    private static readonly HashSet<string> KnownThinkingProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        "deepseek", "volces", "ark", "doubao", "moonshot", "kimi", "qwen", "dashscope", "zhipu", "glm", "xiaomi", "mimo",
    };
}
