/*
 * Job 18 (run log) through the program's container: MainViewModel.Log shows a line and stores the
 * entry for the selected project, which GetLogsAsync lists. ExportLogs opens its save dialog before
 * it builds the text, so only the stored entries it would export are reachable here.
 */
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class LogTests
{
    [Fact]
    public async Task Log_entry_is_stored_for_the_selected_project_and_listed()
    {
        using var app = new TestApp();
        var book = await app.Get<IProjectService>().CreateProjectAsync(new NovelProject { Title = "雾港" });
        var main = app.Get<MainViewModel>();
        await main.LoadProjectsCommand.ExecuteAsync(null);
        Assert.Equal(book.Id, main.SelectedProject?.Id);

        main.Log("第 1 章已完成");
        main.Log("错误：连接超时");

        var store = app.Get<IAppLogService>();
        List<AppLogEntry> logs = [];
        await Wait.Until(() => (logs = store.GetLogsAsync(book.Id).Result).Count == 2);
        Assert.Contains(logs, l => l.Message == "第 1 章已完成" && l.Level == "Info" && l.Scope == "Main");
        Assert.Contains(logs, l => l.Message == "错误：连接超时" && l.Level == "Error");
        Assert.Empty(await store.GetLogsAsync(Guid.NewGuid()));
        Assert.Contains("] 错误：连接超时", main.LogOutput);
    }
}
