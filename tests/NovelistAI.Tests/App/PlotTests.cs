/*
 * Job 7 (plot page) and job 8 (AI plot outline), through the program's own container.
 */
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class PlotTests
{
    [Fact]
    public async Task Plot_page_adds_saves_deletes_nodes_and_resolves_a_foreshadowing()
    {
        using var app = new TestApp();
        var projectId = (await app.Get<IProjectService>().CreateProjectAsync(new NovelProject { Title = "雾港" })).Id;
        var page = app.Get<PlotViewModel>();
        page.ProjectId = projectId;

        await page.AddNodeCommand.ExecuteAsync(null);
        var doomed = page.SelectedNode!;
        await page.AddNodeCommand.ExecuteAsync(null);
        page.SelectedNode!.Title = "码头夜谈";
        page.SelectedNode.EndChapter = 3;
        await page.SaveNodeCommand.ExecuteAsync(null);
        page.SelectedNode = doomed;
        await page.DeleteNodeCommand.ExecuteAsync(null);
        await page.AddForeshadowingCommand.ExecuteAsync(null);
        await page.AddForeshadowingCommand.ExecuteAsync(null);
        await page.ResolveForeshadowingCommand.ExecuteAsync(null);
        var resolved = page.SelectedForeshadowing!.Id;

        await page.LoadCommand.ExecuteAsync(null);
        var node = Assert.Single(page.PlotNodes);
        Assert.Equal(("码头夜谈", 2, 3), (node.Title, node.Order, node.EndChapter));
        Assert.Equal(2, page.Foreshadowings.Count);
        Assert.True(page.Foreshadowings.Single(f => f.Id == resolved).IsResolved);
        Assert.False(page.Foreshadowings.Single(f => f.Id != resolved).IsResolved);
        Assert.Equal("已加载 1 个情节节点，2 个伏笔。", page.GenerateStatus);
    }
}
