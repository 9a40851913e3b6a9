/*
 * Job 9 (chapters page) through ChapterViewModel as the program's container builds it: save with
 * the project's word total, delete with the chapter count and the order gaps closed. The exports
 * open a save dialog before they build any text, so they are not run here.
 */
using System.Reflection;
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class ChapterPageTests
{
    /// <summary>
    /// Saving and deleting raise ProjectListViewModel.ProjectListChanged, whose handlers from
    /// MainViewModels built by earlier tests reach for WPF; they belong to disposed containers.
    /// </summary>
    internal static void DropStaleProjectListHandlers() =>
        typeof(ProjectListViewModel).GetField(nameof(ProjectListViewModel.ProjectListChanged),
            BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);

    [Fact]
    public async Task Save_and_delete_update_the_totals_and_close_the_order_gap()
    {
        DropStaleProjectListHandlers();
        using var app = new TestApp();
        var projects = app.Get<IProjectService>();
        var chapters = app.Get<IChapterService>();
        var project = await projects.CreateProjectAsync(new NovelProject { Title = "雾港", CurrentChapterCount = 3 });
        for (var i = 1; i <= 3; i++)
            await chapters.CreateChapterAsync(new Chapter
            {
                ProjectId = project.Id, Order = i, Title = $"第{i}章", Content = new string('字', i * 100), WordCount = i * 100,
            });

        var page = app.Get<ChapterViewModel>();
        page.ProjectId = project.Id;
        await page.Load();
        page.SelectedChapter = page.Chapters[1];
        Assert.Equal(new string('字', 200), page.EditorContent);

        page.EditorTitle = "第九章 雨夜";
        page.EditorContent = new string('新', 250);
        page.EditorSynopsis = "码头雨夜。";
        page.MarkModifiedCommand.Execute(null);
        await page.SaveChapterCommand.ExecuteAsync(null);

        var saved = (await chapters.GetProjectChaptersAsync(project.Id))[1];
        Assert.Equal(("第二章 雨夜", 250, "码头雨夜。"), (saved.Title, saved.WordCount, saved.Synopsis));
        Assert.False(page.IsModified);
        Assert.Equal(100 + 250 + 300, (await projects.GetProjectAsync(project.Id))!.CurrentWordCount);

        await page.DeleteChapterCommand.ExecuteAsync(null);
        await page.ReloadAsync();

        var left = await chapters.GetProjectChaptersAsync(project.Id);
        Assert.Equal([(1, 100), (2, 300)], left.Select(c => (c.Order, c.WordCount)));
        Assert.Equal([1, 2], page.Chapters.Select(c => c.Order));
        Assert.Null(page.SelectedChapter);
        var after = (await projects.GetProjectAsync(project.Id))!;
        Assert.Equal((2, 400), (after.CurrentChapterCount, after.CurrentWordCount));
    }
}
