/*
 * Generates new prose in a stored style by loading that style, turning it into a system prompt and
 * a user prompt, and sending both to the AI engine manager under the "writing" key, either as one
 * reply or as a stream of chunks. It also imports a style from a JSON file through the style
 * service. Each public method opens its own DI scope and resolves its services there, so calls
 * share no state.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NovelistAI.AI.Management;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;

namespace NovelistAI.App.Services;

/// <summary>风格仿写服务实现</summary>
public class StyleImitationService : IStyleImitationService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<StyleImitationService> _logger;

    public StyleImitationService(IServiceProvider services, ILogger<StyleImitationService> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>按目标风格仿写</summary>
    public async Task<string> ImitateAsync(Guid styleId, string prompt, CancellationToken ct = default)
    {
        // The scope is disposed when the method returns, so the services resolved from it must not
        // be kept past this call.
        using var scope = _services.CreateScope();
        var styleService = scope.ServiceProvider.GetRequiredService<IStyleService>();
        var aiEngineMgr = scope.ServiceProvider.GetRequiredService<AIEngineManager>();

        var targetStyle = await styleService.GetStyleAsync(styleId);
        // A missing style aborts with an exception here, whereas the streaming variant yields an
        // ordinary error chunk, which a consumer sees as text unless it checks for it.
        if (targetStyle == null)
        {
            throw new InvalidOperationException($"未找到风格设定：{styleId}");
        }

        var stylePrompt = NovelistAI.Data.StylePromptBuilder.Build(targetStyle);
        var systemPrompt = BuildImitationSystemPrompt(stylePrompt, targetStyle);
        var userPrompt = BuildImitationUserPrompt(prompt, targetStyle);

        // Both generation methods build this same request; MaxTokens is twice the chapter word
        // maximum with a floor of 4096, so a maximum of 3000 gives 6000 while 1500 gives 3000,
        // which is raised to 4096.
        var request = new ChatRequest
        {
            SystemPrompt = systemPrompt,
            UserPrompt = userPrompt,
            Config = new AIModelConfig
            {
                Temperature = 0.85,
                MaxTokens = Math.Max(4096, targetStyle.Audience.MaxWordsPerChapter * 2),
            }
        };

        var response = await aiEngineMgr.ChatAsync("writing", request, ct);

        // A failed reply becomes an exception carrying the engine's error text, so no partial
        // content is returned.
        if (!response.Success)
        {
            throw new InvalidOperationException("仿写生成失败：" + response.Error);
        }

        return response.Content;
    }

    /// <summary>从JSON文件加载风格设定并添加到系统</summary>
    public async Task<StyleSettings> GenerateStyleFromFileAsync(string jsonPath)
    {
        if (!File.Exists(jsonPath))
        {
            throw new FileNotFoundException("风格设定文件不存在：" + jsonPath);
        }

        var jsonContent = await File.ReadAllTextAsync(jsonPath);
        // Default serializer options are used, so JSON property names must match StyleSettings by
        // case; a JSON null literal yields null and triggers the exception.
        var style = System.Text.Json.JsonSerializer.Deserialize<StyleSettings>(jsonContent)
            ?? throw new InvalidOperationException("无法解析风格设定文件。");

        // Any id, preset flag and timestamp in the file are overwritten, so importing the same
        // file twice hands two distinct ids to the style service.
        style.Id = Guid.NewGuid();
        style.IsPreset = true;
        style.CreatedAt = DateTime.Now;

        using var scope = _services.CreateScope();
        var styleService = scope.ServiceProvider.GetRequiredService<IStyleService>();
        return await styleService.CreateStyleAsync(style);
    }

    /// <summary>
    /// Order is fixed: role, the built style text, general imitation rules, motif and core-theme
    /// lines only when non-empty, the chapter word range, then a text-only output instruction.
    /// </summary>
    private static string BuildImitationSystemPrompt(string stylePrompt, StyleSettings style)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("你是一位精通多种文风的专业作家。你将按照指定的文风设定进行仿写创作。");
        sb.AppendLine();
        sb.AppendLine("=== 文风设定 ===");
        sb.AppendLine(stylePrompt);
        sb.AppendLine();
        sb.AppendLine("=== 仿写要点 ===");
        sb.AppendLine("- 严格按照上述文风设定进行创作，从遣词造句到叙事节奏都要忠实模仿");
        sb.AppendLine("- 保持原文风的气质和韵味，让读者一眼就能感受到这种风格");
        sb.AppendLine("- 内容要自然流畅，不可为了模仿而生硬堆砌修辞");

        if (style.Theme.Motifs.Count > 0)
            sb.AppendLine($"- 适当运用以下母题/意象：{string.Join("、", style.Theme.Motifs)}");

        if (!string.IsNullOrEmpty(style.Theme.CoreTheme))
            sb.AppendLine($"- 围绕核心主题「{style.Theme.CoreTheme}」展开");

        sb.AppendLine($"- 目标字数：{style.Audience.MinWordsPerChapter}-{style.Audience.MaxWordsPerChapter}字");
        sb.AppendLine("- 直接输出正文内容，不要加标题或额外说明");

        return sb.ToString();
    }

    /// <summary>
    /// The caller's prompt goes in verbatim between blank lines, followed by the philosophy note
    /// only when one is set.
    /// </summary>
    private static string BuildImitationUserPrompt(string prompt, StyleSettings style)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("请按照上述文风设定，创作以下内容：");
        sb.AppendLine();
        sb.AppendLine(prompt);
        sb.AppendLine();

        if (!string.IsNullOrEmpty(style.Theme.Philosophy))
            sb.AppendLine($"（哲学底色参考：{style.Theme.Philosophy}）");

        return sb.ToString();
    }

    /// <summary>流式仿写</summary>
    public async IAsyncEnumerable<string> StreamImitateAsync(Guid styleId, string prompt, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // In an async iterator the scope lives until enumeration ends or the enumerator is
        // disposed, so the engine manager stays valid while chunks are read.
        using var scope = _services.CreateScope();
        var styleService = scope.ServiceProvider.GetRequiredService<IStyleService>();
        var aiEngineMgr = scope.ServiceProvider.GetRequiredService<AIEngineManager>();

        var targetStyle = await styleService.GetStyleAsync(styleId);
        if (targetStyle == null)
        {
            yield return "错误：未找到指定的风格设定。";
            yield break;
        }

        var stylePrompt = NovelistAI.Data.StylePromptBuilder.Build(targetStyle);
        var systemPrompt = BuildImitationSystemPrompt(stylePrompt, targetStyle);
        var userPrompt = BuildImitationUserPrompt(prompt, targetStyle);

        var request = new ChatRequest
        {
            SystemPrompt = systemPrompt,
            UserPrompt = userPrompt,
            Config = new AIModelConfig
            {
                Temperature = 0.85,
                MaxTokens = Math.Max(4096, targetStyle.Audience.MaxWordsPerChapter * 2),
            }
        };

        // Chunks pass through unchanged; thanks to the attribute, a token given via
        // WithCancellation also reaches ct and the engine stream.
        await foreach (var chunk in aiEngineMgr.StreamChatAsync("writing", request, ct))
        {
            yield return chunk;
        }
    }
}
