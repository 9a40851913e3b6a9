/*
 * STAND-IN for the LLM servers that cannot run here: an OpenAI-compatible chat-completions server
 * and an Ollama server, both on one port of 127.0.0.1 (a plain HTTP/1.1 loop on a TcpListener,
 * one request per connection). It serves
 *   POST …/chat/completions  plain JSON, or SSE chunks, a stop chunk, a usage chunk and [DONE]
 *   GET  …/models            {"data":[{"id":…}]}
 *   POST /api/chat           plain JSON, or NDJSON lines ending with done=true (Ollama's default)
 *   GET  /api/tags
 * The models listed are the stand-in's own plus every model a request has named. Each answer is
 * computed from the request's prompts by Replies; usage counts are integers (characters).
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LlmStandIn;

public sealed class LlmStandInServer : IDisposable
{
    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<string, bool> _models = new() { ["novelist-standin"] = true };

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    private LlmStandInServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    /// <summary>Starts listening at once; port 0 picks a free port (see Port and BaseUrl).</summary>
    public static LlmStandInServer Start(int port = 0) => new(port);

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                var (method, path, body) = await ReadRequestAsync(stream);
                await RouteAsync(stream, method, path, body);
            }
            catch (IOException) { }
        }
    }

    private static async Task<(string Method, string Path, string Body)> ReadRequestAsync(NetworkStream stream)
    {
        var data = new MemoryStream();
        var buffer = new byte[16384];
        int headerEnd;
        while ((headerEnd = data.GetBuffer().AsSpan(0, (int)data.Length).IndexOf("\r\n\r\n"u8)) < 0)
        {
            var read = await stream.ReadAsync(buffer);
            if (read == 0) throw new IOException("connection closed before the request ended");
            data.Write(buffer, 0, read);
        }
        var head = Encoding.ASCII.GetString(data.GetBuffer(), 0, headerEnd).Split("\r\n");
        var length = head.Skip(1).Select(h => h.Split(':', 2))
            .Where(h => h.Length == 2 && h[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            .Select(h => int.Parse(h[1].Trim())).FirstOrDefault();
        while (data.Length < headerEnd + 4 + length)
        {
            var read = await stream.ReadAsync(buffer);
            if (read == 0) break;
            data.Write(buffer, 0, read);
        }
        var requestLine = head[0].Split(' ');
        var body = Encoding.UTF8.GetString(data.GetBuffer(), headerEnd + 4, (int)data.Length - headerEnd - 4);
        return (requestLine[0], requestLine.Length > 1 ? requestLine[1].Split('?')[0].TrimEnd('/') : "/", body);
    }

    private async Task RouteAsync(NetworkStream stream, string method, string path, string body)
    {
        const string json = "application/json";
        // Routes by method and path alone: no Authorization header is read, so any key or none
        // passes, where the OpenAI API answers 401 without a valid key; /api/tags gives each model
        // size 0, where Ollama reports its size in bytes.
        if (method == "POST" && path.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            await OpenAIChatAsync(stream, JsonNode.Parse(body)!);
        else if (method == "POST" && path == "/api/chat")
            await OllamaChatAsync(stream, JsonNode.Parse(body)!);
        else if (method == "GET" && path.EndsWith("/models", StringComparison.OrdinalIgnoreCase))
            await WriteAsync(stream, "200 OK", json, Json(new JsonObject
            {
                ["object"] = "list",
                ["data"] = new JsonArray(_models.Keys.Order().Select(m => (JsonNode)new JsonObject
                    { ["id"] = m, ["object"] = "model", ["owned_by"] = "llm-standin" }).ToArray()),
            }));
        else if (method == "GET" && path == "/api/tags")
            await WriteAsync(stream, "200 OK", json, Json(new JsonObject
            {
                ["models"] = new JsonArray(_models.Keys.Order().Select(m => (JsonNode)new JsonObject
                    { ["name"] = m.Contains(':') ? m : m + ":latest", ["model"] = m, ["size"] = 0 }).ToArray()),
            }));
        else
            await WriteAsync(stream, "404 Not Found", json, Json(new JsonObject { ["error"] = $"no route for {method} {path}" }));
    }

    /// <summary>Reads the model, the system text and the last user message, and computes the reply.</summary>
    private (string Model, string Reply, int PromptTokens, int CompletionTokens) Answer(JsonNode request)
    {
        var model = Text(request["model"]) is { Length: > 0 } named ? named : "novelist-standin";
        _models.TryAdd(model.Split(':')[0], true);
        var messages = (request["messages"] as JsonArray ?? []).Where(m => m != null).ToList();
        var system = string.Join("\n", messages.Where(m => Text(m!["role"]) == "system").Select(m => Text(m!["content"])));
        var user = Text(messages.LastOrDefault(m => Text(m!["role"]) == "user")?["content"]);
        var reply = Replies.Answer(system, user);
        // Usage counts characters, not tokens: for example, a 10-character system text, a
        // 20-character user message and a 30-character reply give 30 prompt and 30 completion.
        return (model, reply, system.Length + user.Length, reply.Length);
    }

    private async Task OpenAIChatAsync(NetworkStream stream, JsonNode request)
    {
        var (model, reply, promptTokens, completionTokens) = Answer(request);
        var id = $"chatcmpl-{Guid.NewGuid():N}";
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        JsonObject Usage() => new()
        {
            ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens,
        };
        JsonObject Chunk(JsonNode? choice) => new()
        {
            ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
            ["choices"] = choice == null ? new JsonArray() : new JsonArray(choice),
        };

        if (request["stream"] is not JsonValue streamFlag || !streamFlag.TryGetValue<bool>(out var streaming) || !streaming)
        {
            await WriteAsync(stream, "200 OK", "application/json", Json(new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply },
                    ["finish_reason"] = "stop",
                }),
                ["usage"] = Usage(),
            }));
            return;
        }

        // The usage chunk is sent on every streamed reply, whereas the OpenAI API sends it only
        // when the request sets stream_options.include_usage.
        var usage = Chunk(null);
        usage["usage"] = Usage();
        var events = Pieces(reply).Select(piece => Chunk(new JsonObject
            {
                ["index"] = 0, ["delta"] = new JsonObject { ["content"] = piece }, ["finish_reason"] = null,
            }))
            .Append(Chunk(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject(), ["finish_reason"] = "stop" }))
            .Append(usage)
            .Select(e => $"data: {Json(e)}\n\n")
            .Append("data: [DONE]\n\n");
        await WriteStreamAsync(stream, "text/event-stream", events);
    }

    private async Task OllamaChatAsync(NetworkStream stream, JsonNode request)
    {
        var (model, reply, promptTokens, completionTokens) = Answer(request);
        JsonObject Line(string content, bool done)
        {
            var line = new JsonObject
            {
                ["model"] = model, ["created_at"] = DateTime.UtcNow.ToString("O"),
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content }, ["done"] = done,
            };
            if (done)
            {
                line["done_reason"] = "stop";
                line["prompt_eval_count"] = promptTokens;
                line["eval_count"] = completionTokens;
            }
            return line;
        }

        // Ollama streams unless the request says "stream": false.
        if (request["stream"] is JsonValue streamFlag && streamFlag.TryGetValue<bool>(out var streaming) && !streaming)
            await WriteAsync(stream, "200 OK", "application/json", Json(Line(reply, done: true)));
        else
            await WriteStreamAsync(stream, "application/x-ndjson",
                Pieces(reply).Select(piece => Line(piece, done: false)).Append(Line("", done: true)).Select(l => Json(l) + "\n"));
    }

    /// <summary>The reply cut into small pieces, as a model sends it, without splitting a surrogate pair.</summary>
    private static IEnumerable<string> Pieces(string text)
    {
        for (var i = 0; i < text.Length;)
        {
            var length = Math.Min(24, text.Length - i);
            if (length < text.Length - i && char.IsHighSurrogate(text[i + length - 1])) length++;
            yield return text.Substring(i, length);
            i += length;
        }
    }

    private static string Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    private static string Json(JsonNode node) => node.ToJsonString(Relaxed);

    private static async Task WriteAsync(NetworkStream stream, string status, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 {status}\r\nContent-Type: {contentType}; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(bytes);
    }

    /// <summary>A body without a length, sent piece by piece and ended by closing the connection.</summary>
    private static async Task WriteStreamAsync(NetworkStream stream, string contentType, IEnumerable<string> parts)
    {
        var head = $"HTTP/1.1 200 OK\r\nContent-Type: {contentType}; charset=utf-8\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        foreach (var part in parts)
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(part));
            await stream.FlushAsync();
        }
    }
}
