/*
 * Job 3 (projects) through the program's container: the project list page reloads, keeps its
 * selection by Id and follows an update; MainViewModel's selection reaches the list page, and its
 * progress figures come from the stored chapters. Also holds Wait, the polling the App tests use
 * for work the program starts without awaiting.
 */
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class ProjectsTests
{
    [Fact]
    public async Task Project_list_reload_keeps_the_selection_by_id_and_follows_an_update()
    {
        using var app = new TestApp();
        var store = app.Get<IProjectService>();
        var first = await store.CreateProjectAsync(new NovelProject { Title = "雾港" });
        await store.CreateProjectAsync(new NovelProject { Title = "长夜" });
        var list = app.Get<ProjectListViewModel>();

        await list.ReloadAndSelectAsync(first.Id);
        Assert.Equal(2, list.Projects.Count);
        Assert.Equal(first.Id, list.SelectedProject!.Id);

        list.SelectedProject.Title = "雾港新版";
        await list.UpdateProjectCommand.ExecuteAsync(null);
        await list.ReloadAndSelectAsync();
        Assert.Equal("雾港新版", list.SelectedProject!.Title);
        Assert.Contains(list.SelectedProject, list.Projects);
        Assert.Equal("雾港新版", (await store.GetProjectAsync(first.Id))!.Title);
    }

    [Fact]
    public async Task Main_window_selection_reaches_the_list_page_and_progress_comes_from_the_chapters()
    {
        using var app = new TestApp();
        var store = app.Get<IProjectService>();
        var book = await store.CreateProjectAsync(new NovelProject { Title = "雾港", TargetChapterCount = 10, TargetWordCount = 900 });
        await store.CreateProjectAsync(new NovelProject { Title = "长夜" });
        foreach (var (order, words) in new[] { (1, 100), (2, 200), (5, 300) })
            await app.Get<IChapterService>().CreateChapterAsync(new Chapter { ProjectId = book.Id, Order = order, WordCount = words });
        var list = app.Get<ProjectListViewModel>();
        var main = app.Get<MainViewModel>();

        await main.LoadProjectsCommand.ExecuteAsync(null);
        Assert.Equal(2, main.Projects.Count);
        main.SelectedProject = main.Projects.Single(p => p.Id == book.Id);

        Assert.Equal(book.Id, list.SelectedProject?.Id);
        await Wait.Until(() => main.ChapterProgress == "5 / 10 章");
        Assert.Equal("600 / 900 字", main.WordCountProgress);
        Assert.Equal(50, main.OverallProgress);
    }
}

internal static class Wait
{
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
            await Task.Delay(50);
        Assert.True(done(), "condition not reached in 5 s");
    }
}
