/*
 * The real engines (OpenAIEngine, OllamaEngine) over HTTP against the LLM stand-in started
 * in-process on a free port: plain chat, streaming, failure reporting, and OpenAIEngine's key
 * checks (the connection test and the model list are tried through the AI settings page).
 */
using System.IO.Pipelines;
using System.Net;
using System.Text;
using LlmStandIn;
using Microsoft.Extensions.Logging.Abstractions;
using NovelistAI.AI.Engines;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.AI;

/// <summary>Engine configs aimed at a stand-in, and a handler that answers every request with one body.</summary>
internal static class StandIn
{
    /// <summary>
    /// The chat URL is the base URL with v1/chat/completions appended, and the key defaults to a
    /// fixed non-empty value so that the key checks pass unless a test passes its own key.
    /// </summary>
    public static AIEngineConfig OpenAI(string baseUrl, string key = "sk-standin") => new()
    {
        Name = "stand-in", Type = AIEngineType.Cloud, Provider = "openai",
        ApiUrl = baseUrl + "v1/chat/completions", ApiKey = key, DefaultModel = "novelist-standin",
    };

    /// <summary>
    /// Ollama takes the bare base URL and needs no key.
    /// </summary>
    public static AIEngineConfig Ollama(string baseUrl) => new()
    {
        Name = "ollama stand-in", Type = AIEngineType.Local, Provider = "ollama", ApiUrl = baseUrl, DefaultModel = "llama3",
    };

    /// <summary>
    /// Any provider other than "ollama" gets an OpenAIEngine; without a handler the HttpClient goes
    /// over the network to the URL in the config.
    /// </summary>
    public static IAIEngine Engine(AIEngineConfig config, HttpMessageHandler? handler = null)
    {
        var client = handler == null ? new HttpClient() : new HttpClient(handler);
        return config.Provider == "ollama"
            ? new OllamaEngine(client, config, NullLogger<OllamaEngine>.Instance)
            : new OpenAIEngine(client, config, NullLogger<OpenAIEngine>.Instance);
    }

    /// <summary>
    /// The default request is a short Chinese novel prompt that asks for an opening of about 300
    /// characters, which the length check in ChatAsync_returns_the_reply_and_its_token_counts
    /// relies on.
    /// </summary>
    public static ChatRequest Request(string user = "小说标题：雾港灯塔\n简介：守夜人沈岸在灯塔下找到一本旧账册。\n请写一段约300字的开场。") =>
        new() { SystemPrompt = "你是一位小说作家。", UserPrompt = user };

    /// <summary>
    /// Returns 200 with the same JSON body for every request without touching the network, so the
    /// engine's URL does not matter.
    /// </summary>
    public sealed class FixedReply(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    /// <summary>
    /// Hands the given stream to the engine as the response body, so the engine reads bytes only as
    /// they are written to it, as the Pipe test does.
    /// </summary>
    public sealed class StreamReply(Stream body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(body) });
    }
}

public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own server and Dispose
    /// stops it.
    /// </summary>
    private readonly LlmStandInServer _server = LlmStandInServer.Start();

    public void Dispose() => _server.Dispose();

    private IAIEngine Engine(bool ollama) =>
        StandIn.Engine(ollama ? StandIn.Ollama(_server.BaseUrl) : StandIn.OpenAI(_server.BaseUrl));

    [Theory, InlineData(false), InlineData(true)]
    public async Task ChatAsync_returns_the_reply_and_its_token_counts(bool ollama)
    {
        var response = await Engine(ollama).ChatAsync(StandIn.Request());

        // The engine's Error text is passed as the failure message, so a failed call shows why.
        Assert.True(response.Success, response.Error);
        // At least 250 characters, measured against a prompt that asks for about 300.
        Assert.True(response.Content.Length >= 250, response.Content);
        Assert.True(response.PromptTokens > 0 && response.CompletionTokens > 0);
        // TotalTokens must equal the sum of the prompt and completion counts.
        Assert.Equal(response.PromptTokens + response.CompletionTokens, response.TotalTokens);
    }

    /// <summary>
    /// The usage field is either JSON null or an object without completion_tokens; the engine must
    /// still return the message content.
    /// </summary>
    [Theory, InlineData("null"), InlineData("{\"prompt_tokens\":12}")]
    public async Task OpenAI_keeps_the_reply_when_usage_is_null_or_lacks_counts(string usage)
    {
        var body = "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"雾港的灯亮了。\"},\"finish_reason\":\"stop\"}],\"usage\":" + usage + "}";
        var response = await StandIn.Engine(StandIn.OpenAI("http://127.0.0.1:9/"), new StandIn.FixedReply(body)).ChatAsync(StandIn.Request());

        Assert.True(response.Success, response.Error);
        Assert.Equal("雾港的灯亮了。", response.Content);
    }

    [Theory, InlineData(false), InlineData(true)]
    public async Task StreamChatAsync_yields_pieces_that_join_to_the_plain_reply(bool ollama)
    {
        var engine = Engine(ollama);
        var pieces = new List<string>();
        await foreach (var piece in engine.StreamChatAsync(StandIn.Request()))
            pieces.Add(piece);

        // More than one piece shows the reply really arrives in chunks, and joining them must
        // equal the plain ChatAsync reply to the same request.
        Assert.True(pieces.Count > 1);
        Assert.Equal((await engine.ChatAsync(StandIn.Request())).Content, string.Concat(pieces));
    }

    [Fact]
    public async Task OpenAI_stream_returns_to_the_caller_while_the_next_chunk_is_on_its_way()
    {
        // Nothing is written to the pipe until the delayed task below runs, so the response body
        // stays open and empty for about a second.
        var pipe = new Pipe();
        var engine = StandIn.Engine(StandIn.OpenAI("http://127.0.0.1:9/"), new StandIn.StreamReply(pipe.Reader.AsStream()));
        await using var pieces = engine.StreamChatAsync(StandIn.Request()).GetAsyncEnumerator();
        // After 1000 ms one SSE data event carrying a content delta is written, then the [DONE]
        // marker, and the writer is completed.
        _ = Task.Delay(1000).ContinueWith(async _ =>
        {
            await pipe.Writer.WriteAsync(Encoding.UTF8.GetBytes("data: {\"choices\":[{\"delta\":{\"content\":\"雾港\"}}]}\n\ndata: [DONE]\n\n"));
            await pipe.Writer.CompleteAsync();
        });

        var next = pieces.MoveNextAsync();
        // MoveNextAsync must still be pending at this point, which shows the engine hands control
        // back to the caller instead of blocking on the unfinished body.
        Assert.False(next.IsCompleted);
        // Once the delayed write lands, the first piece is exactly the delta's content.
        Assert.True(await next);
        Assert.Equal("雾港", pieces.Current);
    }

    [Theory, InlineData(false), InlineData(true)]
    public async Task A_server_that_is_gone_is_reported_not_thrown_by_ChatAsync_and_thrown_by_the_rest(bool ollama)
    {
        // Starting and then disposing a server gives a BaseUrl with no listener.
        var gone = LlmStandInServer.Start();
        gone.Dispose();
        var engine = StandIn.Engine(ollama ? StandIn.Ollama(gone.BaseUrl) : StandIn.OpenAI(gone.BaseUrl));

        // ChatAsync turns the connection failure into a response with a non-blank Error, the
        // connection test and model list throw InvalidOperationException, and streaming lets
        // HttpRequestException through.
        var response = await engine.ChatAsync(StandIn.Request());
        Assert.False(response.Success);
        Assert.False(string.IsNullOrWhiteSpace(response.Error));
        await Assert.ThrowsAsync<InvalidOperationException>(engine.TestConnectionAsync);
        await Assert.ThrowsAsync<InvalidOperationException>(engine.GetAvailableModelsAsync);
        await Assert.ThrowsAsync<HttpRequestException>(async () => { await foreach (var _ in engine.StreamChatAsync(StandIn.Request())) { } });
    }

    [Fact]
    public async Task Ollama_without_text_throws_no_body_when_streaming_and_names_reasoning_content_in_chat()
    {
        // The Ollama reply has an empty content field and text only under thinking, with done set
        // to true.
        const string thinkingOnly = "{\"message\":{\"role\":\"assistant\",\"content\":\"\",\"thinking\":\"先想一想\"},\"done\":true,\"done_reason\":\"stop\"}";
        var engine = StandIn.Engine(StandIn.Ollama("http://127.0.0.1:9/"), new StandIn.FixedReply(thinkingOnly));

        // Streaming such a reply throws with a message containing "没有正文" (no body text), while
        // ChatAsync returns empty content and names reasoning_content in its Error.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(async () => { await foreach (var _ in engine.StreamChatAsync(StandIn.Request())) { } });
        Assert.Contains("没有正文", error.Message);
        var response = await engine.ChatAsync(StandIn.Request());
        Assert.Equal("", response.Content);
        Assert.Contains("reasoning_content", response.Error);
    }

    /// <summary>
    /// An empty key and a whitespace-only key must both be refused by ChatAsync and by
    /// TestConnectionAsync.
    /// </summary>
    [Theory, InlineData(""), InlineData("   ")]
    public async Task OpenAI_refuses_an_empty_key_before_any_request(string key)
    {
        var engine = StandIn.Engine(StandIn.OpenAI(_server.BaseUrl, key));

        var response = await engine.ChatAsync(StandIn.Request());
        Assert.False(response.Success);
        Assert.Contains("API Key 为空", response.Error);
        await Assert.ThrowsAsync<InvalidOperationException>(engine.TestConnectionAsync);
    }

    /// <summary>
    /// A key with a space or a newline inside is refused, with an error mentioning spaces or line
    /// breaks.
    /// </summary>
    [Theory, InlineData("sk-one sk-two"), InlineData("sk-one\nsk-two")]
    public async Task OpenAI_refuses_a_key_with_whitespace_inside(string key)
    {
        var response = await StandIn.Engine(StandIn.OpenAI(_server.BaseUrl, key)).ChatAsync(StandIn.Request());

        Assert.False(response.Success);
        Assert.Contains("空格或换行", response.Error);
    }

    /// <summary>
    /// A pasted Bearer prefix, surrounding double quotes, and a lower-case bearer with single
    /// quotes and outer spaces must all be stripped, so that chat and the connection test succeed
    /// against the server.
    /// </summary>
    [Theory, InlineData("Bearer sk-pasted"), InlineData("\"sk-quoted\""), InlineData("  bearer 'sk-both'  ")]
    public async Task OpenAI_accepts_a_pasted_Bearer_or_quoted_key(string key)
    {
        var engine = StandIn.Engine(StandIn.OpenAI(_server.BaseUrl, key));

        Assert.True((await engine.ChatAsync(StandIn.Request())).Success);
        Assert.True(await engine.TestConnectionAsync());
    }
}
