/*
 * Job 7 (plot page) and job 8 (AI plot outline), through the program's own container.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using NovelistAI.AI.Management;
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Models.Characters;
using NovelistAI.Core.Models.Plot;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

/// <summary>
/// These tests drive the plot page's view model and the AI outline service, using either the
/// program's own container or a hand-built plot store.
/// </summary>
public class PlotTests
{
    /// <summary>
    /// Every node and foreshadowing change below is written to the store; the later Load reads them
    /// back, so the checks are on stored data, not on the page's in-memory lists.
    /// </summary>
    [Fact]
    public async Task Plot_page_adds_saves_deletes_nodes_and_resolves_a_foreshadowing()
    {
        using var app = new TestApp();
        // Only the new project's Id is kept, because the page works from ProjectId alone.
        var projectId = (await app.Get<IProjectService>().CreateProjectAsync(new NovelProject { Title = "雾港" })).Id;
        var page = app.Get<PlotViewModel>();
        // In the second test, setting ProjectId starts a load of both lists that nothing awaits;
        // here the project is still empty, so that load finds nothing.
        page.ProjectId = projectId;

        await page.AddNodeCommand.ExecuteAsync(null);
        // The newly added node is the selected one, so the first node is held here and deleted
        // later.
        var doomed = page.SelectedNode!;
        await page.AddNodeCommand.ExecuteAsync(null);
        page.SelectedNode!.Title = "码头夜谈";
        page.SelectedNode.EndChapter = 3;
        // The edited title and EndChapter only reach the store through SaveNode; without it, the
        // reload below would not show them.
        await page.SaveNodeCommand.ExecuteAsync(null);
        // DeleteNode acts on SelectedNode, so the selection is switched back to the first node
        // before deleting it.
        page.SelectedNode = doomed;
        await page.DeleteNodeCommand.ExecuteAsync(null);
        await page.AddForeshadowingCommand.ExecuteAsync(null);
        await page.AddForeshadowingCommand.ExecuteAsync(null);
        // ResolveForeshadowing acts on the selected foreshadowing, and its Id is read afterwards,
        // so the checks do not depend on which of the two was selected.
        await page.ResolveForeshadowingCommand.ExecuteAsync(null);
        var resolved = page.SelectedForeshadowing!.Id;

        await page.LoadCommand.ExecuteAsync(null);
        var node = Assert.Single(page.PlotNodes);
        // Order keeps the value from when the node was added and is not renumbered by the delete;
        // the second node added stays at 2 after node 1 is removed.
        Assert.Equal(("码头夜谈", 2, 3), (node.Title, node.Order, node.EndChapter));
        Assert.Equal(2, page.Foreshadowings.Count);
        Assert.True(page.Foreshadowings.Single(f => f.Id == resolved).IsResolved);
        Assert.False(page.Foreshadowings.Single(f => f.Id != resolved).IsResolved);
        // The status text counts what Load read: one node left after the delete and both
        // foreshadowings.
        Assert.Equal("已加载 1 个情节节点，2 个伏笔。", page.GenerateStatus);
    }

    [Fact]
    public async Task A_project_switch_keeps_the_second_projects_lists_when_the_first_load_ends_last()
    {
        // Two projects with their own gates let the test choose which load finishes first.
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        var store = new GatedPlotService(first, second);
        // The view model is built directly on the gated store; its second constructor argument is
        // null, and the test exercises only the store's two list calls.
        var page = new PlotViewModel(store, null!);

        // Off the test's synchronization context, each released load runs to its end at once.
        await Task.Run(() =>
        {
            page.ProjectId = first;
            // Each assignment starts a load that waits on that project's gate in
            // GetProjectPlotNodesAsync.
            page.ProjectId = second;
            store.Gates[second].SetResult();
            // The second project's load is released first, so the outdated first-project load ends
            // last; the page must not let it overwrite the second project's lists.
            store.Gates[first].SetResult();
        });

        // The node list must hold only the second project's single item, even though the first
        // project's result arrived later.
        Assert.Equal(second, Assert.Single(page.PlotNodes).ProjectId);
        Assert.Equal(second, Assert.Single(page.Foreshadowings).ProjectId);
    }

    /// <summary>A project's node list waits for its gate; each list holds one item of that project.</summary>
    private sealed class GatedPlotService(params Guid[] projects) : IPlotService
    {
        /// <summary>
        /// The sources use default options, so SetResult runs the waiting load's continuation
        /// synchronously inside the call; that is why each released load finishes before the next
        /// line runs.
        /// </summary>
        public Dictionary<Guid, TaskCompletionSource> Gates { get; } = projects.ToDictionary(p => p, _ => new TaskCompletionSource());

        public async Task<List<PlotNode>> GetProjectPlotNodesAsync(Guid projectId)
        {
            await Gates[projectId].Task;
            // The returned node carries the requested project's Id, which lets the test tell which
            // load filled the list.
            return [new PlotNode { ProjectId = projectId }];
        }

        /// <summary>
        /// Foreshadowings return at once, so only the node list is held back by a gate.
        /// </summary>
        public Task<List<Foreshadowing>> GetProjectForeshadowingsAsync(Guid projectId) =>
            Task.FromResult<List<Foreshadowing>>([new Foreshadowing { ProjectId = projectId }]);

        /// <summary>
        /// Each member the page should not call here throws, so an unexpected call fails the test.
        /// </summary>
        public Task<PlotNode> CreatePlotNodeAsync(PlotNode node) => throw new NotSupportedException();
        public Task<PlotNode?> GetPlotNodeAsync(Guid id) => throw new NotSupportedException();
        public Task<List<PlotNode>> GetChildNodesAsync(Guid parentId) => throw new NotSupportedException();
        public Task UpdatePlotNodeAsync(PlotNode node) => throw new NotSupportedException();
        public Task DeletePlotNodeAsync(Guid id) => throw new NotSupportedException();
        public Task<Foreshadowing> CreateForeshadowingAsync(Foreshadowing f) => throw new NotSupportedException();
        public Task UpdateForeshadowingAsync(Foreshadowing f) => throw new NotSupportedException();
    }

    [Fact]
    public async Task AI_plot_outline_saves_nodes_covering_the_target_chapters_and_foreshadowings_from_the_reply()
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        var project = await app.Get<IProjectService>().CreateProjectAsync(new NovelProject
        {
            Title = "雾港灯塔", Description = "守夜人在灯塔下找到一本旧账册，牵出旧码头的走私旧案。",
            Genre = NovelGenre.Mystery, Length = NovelLength.Short, TargetChapterCount = 3, WordsPerChapter = 900,
        });
        var characters = app.Get<ICharacterService>();
        foreach (var name in new[] { "沈岸", "顾迟", "沈岸" })
            await characters.CreateCharacterAsync(new Character { ProjectId = project.Id, Name = name });
        var cast = await characters.GetProjectCharactersAsync(project.Id);
        var ai = app.Get<IAIOutlineService>();
        var progress = new List<string>();
        // Progress messages are collected in the order they are raised; the last one is the
        // completion message checked at the end.
        ai.ProgressChanged += progress.Add;

        await ai.GeneratePlotAsync(project.Id);

        var store = app.Get<IPlotService>();
        var nodes = await store.GetProjectPlotNodesAsync(project.Id);
        var foreshadowings = await store.GetProjectForeshadowingsAsync(project.Id);
        Assert.True(nodes.Count >= 8);
        // The highest EndChapter equals TargetChapterCount, and the next line requires every
        // chapter from 1 to 3 to lie inside some node's StartChapter..EndChapter range.
        Assert.Equal(3, nodes.Max(n => n.EndChapter));
        Assert.All(new[] { 1, 2, 3 }, ch => Assert.Contains(nodes, n => n.StartChapter <= ch && ch <= n.EndChapter));
        // These two titles open the local outline (see the next test), so their absence shows that
        // the nodes came from the model's reply.
        Assert.DoesNotContain(nodes, n => n.Title is "开局立局" or "关系入局");
        Assert.True(foreshadowings.Count >= 2);
        Assert.Contains(nodes, n => n.InvolvedCharacters.Count > 0);
        Assert.All(nodes.SelectMany(n => n.InvolvedCharacters), id => Assert.Contains(cast, c => c.Id == id));
        // The review message must report a pass that was made without falling back to the local
        // rules.
        Assert.Contains(progress, m => m.StartsWith("情节架构审查：") && m.Contains("通过") && !m.Contains("本地规则"));
        Assert.Equal($"情节生成完成！共 {nodes.Count} 个情节节点，{foreshadowings.Count} 个伏笔。", progress[^1]);
    }

    [Fact]
    public async Task An_unparseable_outline_reply_is_replaced_by_the_local_outline()
    {
        using var app = new TestApp();
        var project = await app.Get<IProjectService>().CreateProjectAsync(new NovelProject
        {
            Title = "雾港灯塔", Description = "守夜人在灯塔下找到一本旧账册。", Length = NovelLength.Short, TargetChapterCount = 3,
        });
        var model = await ScriptedStandIn.InstallAsync(app, (system, _) => system.Contains("情节架构师") ? "好的，我先想想这部小说的情节走向。" : null);
        var ai = app.Get<IAIOutlineService>();
        var progress = new List<string>();
        ai.ProgressChanged += progress.Add;

        await ai.GeneratePlotAsync(project.Id);

        var nodes = await app.Get<IPlotService>().GetProjectPlotNodesAsync(project.Id);
        // The first two titles are those of the local outline, which replaces the unparseable
        // reply.
        Assert.Equal(["开局立局", "关系入局"], nodes.Take(2).Select(n => n.Title));
        Assert.Equal(3, nodes.Max(n => n.EndChapter));
        Assert.Equal(3, (await app.Get<IPlotService>().GetProjectForeshadowingsAsync(project.Id)).Count);
        Assert.Contains("情节架构结果未完整覆盖目标章节，已自动补齐为阶段大纲后再审查。", progress);
        // The chief-editor review prompt contains a local outline title, so the review ran on the
        // filled-in outline.
        Assert.Contains(model.Prompts, p => p.System.Contains("总编辑") && p.User.Contains("开局立局"));
    }
}

/// <summary>
/// An engine on the LLM stand-in whose HTTP traffic passes through this handler: where the given
/// rule returns a reply for a request's system and user prompts, that reply replaces the
/// stand-in's. Every prompt pair is kept, in order.
/// </summary>
internal sealed class ScriptedStandIn(Func<string, string, string?> reply) : DelegatingHandler(new HttpClientHandler())
{
    /// <summary>
    /// Requests can arrive on different threads, so SendAsync adds to this list under a lock.
    /// </summary>
    public List<(string System, string User)> Prompts { get; } = [];

    /// <summary>Registers the engine in the program's container and routes every task to it.</summary>
    public static async Task<ScriptedStandIn> InstallAsync(TestApp app, Func<string, string, string?> reply)
    {
        var standIn = await app.UseStandInAsync();
        var config = new AIEngineConfig
        {
            Name = "scripted", Provider = standIn.Provider, Type = standIn.Type, ApiUrl = standIn.ApiUrl,
            ApiKey = standIn.ApiKey, DefaultModel = standIn.DefaultModel,
        };
        var handler = new ScriptedStandIn(reply);
        // The options for the named client are placed in the cache before the engine is
        // registered, so the factory builds "engine_{Id}" with this handler as its primary
        // handler; TryAdd does nothing if that name is already cached.
        app.Get<IOptionsMonitorCache<HttpClientFactoryOptions>>().TryAdd($"engine_{config.Id}",
            new HttpClientFactoryOptions { HttpMessageHandlerBuilderActions = { b => b.PrimaryHandler = handler } });
        var manager = app.Get<AIEngineManager>();
        manager.RegisterEngine(config);
        // Making the engine active sends every task to it.
        manager.SetActiveEngine(config.Id);
        return handler;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The request body is read as a chat request, and all of its entries are taken from its
        // "messages" array.
        var messages = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!["messages"]!.AsArray();
        // The contents of every message with the given role are joined, so several system or user
        // messages count as one text.
        string Text(string role) => string.Concat(messages.Where(m => (string?)m!["role"] == role).Select(m => (string?)m!["content"]));
        var (system, user) = (Text("system"), Text("user"));
        lock (Prompts) Prompts.Add((system, user));
        return reply(system, user) is { } content
            ? new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new { choices = new[] { new { message = new { content }, finish_reason = "stop" } } }),
            }
            : await base.SendAsync(request, ct);
    }
}
