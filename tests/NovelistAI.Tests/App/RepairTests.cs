/*
 * Job 16 (novel repair) through the program's container and the LLM stand-in: RepairNovelAsync
 * runs each segment of a three-chapter text (also one with a title and preface before the first
 * heading, which stays in the result) through its three "editing" passes and reports it;
 * the repair page saves the result beside the source without overwriting an earlier result, and a
 * cancel mid-run, also during the last segment's review, ends the run as cancelled. The page's progress callbacks run inline here, as they
 * would on the UI thread, so what they show is in place when a step is checked.
 */
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class RepairTests
{
    [Theory]
    [InlineData("")]
    [InlineData("雾港夜航\n\n序：这是守夜人沈岸最后一年的故事。\n\n")]
    public async Task Three_chapter_text_is_repaired_segment_by_segment_and_each_segment_reported(string preface)
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        var text = preface + Chapters(3);
        var reports = new List<NovelRepairProgress>();

        var result = await app.Get<INovelRepairService>().RepairNovelAsync(text, new Inline<NovelRepairProgress>(reports.Add));

        var done = reports.Where(r => r.RepairedSegment != null).ToList();
        Assert.Equal([1, 2, 3], done.Select(r => r.CurrentSegment));
        Assert.Equal([33, 67, 100], done.Select(r => r.Percent));
        Assert.Equal(3, reports.Count(r => r.Message.Contains("AI审查完成")));
        Assert.Equal(string.Join("\n\n", done.Select(r => r.RepairedSegment)), result);
        Assert.Equal(text, result);
    }

    [Fact]
    public async Task Repair_saves_beside_the_source_without_overwriting_an_earlier_result()
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        using var dir = new TempDir();
        var earlier = dir.Write("雾港_修复版.txt", "旧的修复稿");
        var vm = app.Get<NovelRepairViewModel>();
        vm.SourceFilePath = dir.Write("雾港.txt", Chapters(1));
        vm.SourceContent = File.ReadAllText(vm.SourceFilePath);

        await RunInline(() => vm.RepairCommand.ExecuteAsync(null));

        Assert.Equal(Path.Combine(dir.Path, "雾港_修复版(1).txt"), vm.OutputFilePath);
        Assert.Equal(Chapters(1), File.ReadAllText(vm.OutputFilePath));
        Assert.Equal(vm.RepairedContent, File.ReadAllText(vm.OutputFilePath));
        Assert.Equal("旧的修复稿", File.ReadAllText(earlier));
        Assert.Equal((100, false), (vm.ProgressValue, vm.IsRepairing));
    }

    [Theory]
    [InlineData("正在修复第 2/3 段", "第二章")]
    [InlineData("正在审查第 3/3 段", "第三章")]
    public async Task Cancel_mid_run_ends_as_cancelled_with_no_file_and_clear_all_resets(string cancelAt, string interrupted)
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        using var dir = new TempDir();
        var vm = app.Get<NovelRepairViewModel>();
        vm.SourceFilePath = dir.Write("长夜.txt", Chapters(3));
        vm.SourceContent = File.ReadAllText(vm.SourceFilePath);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.StatusText) && vm.StatusText.StartsWith(cancelAt))
                vm.CancelCommand.Execute(null);
        };

        await RunInline(() => vm.RepairCommand.ExecuteAsync(null));

        Assert.Equal("已取消修复。", vm.StatusText);
        Assert.StartsWith("第一章", vm.RepairedContent);
        Assert.DoesNotContain(interrupted, vm.RepairedContent);
        Assert.Equal(("", false), (vm.OutputFilePath, vm.IsRepairing));
        Assert.Single(Directory.GetFiles(dir.Path));

        vm.ClearAllCommand.Execute(null);
        Assert.Equal(("", "", "", 0), (vm.SourceFilePath, vm.SourceContent, vm.RepairedContent, vm.ProgressValue));
        Assert.False(vm.RepairCommand.CanExecute(null));
    }

    /// <summary>Chapters of about 4,800 characters each, so that each becomes a segment of its own.</summary>
    private static string Chapters(int count) => string.Join("\n\n", Enumerable.Range(0, count).Select(n =>
        $"第{"一二三"[n]}章 夜航\n\n" + string.Join("\n\n", Enumerable.Repeat(
            $"守夜人沈岸提着灯走下第{n + 1}道石阶，潮水已经漫过了脚背。他把旧账册塞进怀里，回头看了一眼灯塔，塔顶的灯还亮着。" +
            "码头那边有人喊他的名字，声音被风吹散，他没有应，只是把灯举高了一些，照见栈桥尽头停着的那条小船。", 46))));

    /// <summary>Starts a page command with its progress callbacks and continuations run inline.</summary>
    private static Task RunInline(Func<Task> start)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        try { return start(); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    private sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }

    private sealed class TempDir : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("novelistai-repair-").FullName;

        public string Write(string name, string text)
        {
            var file = System.IO.Path.Combine(Path, name);
            File.WriteAllText(file, text);
            return file;
        }

        public void Dispose() => Directory.Delete(Path, true);
    }
}
