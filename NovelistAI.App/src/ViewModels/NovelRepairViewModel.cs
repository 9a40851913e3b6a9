/*
 * Holds the state behind the novel repair screen: the source text (loaded from a file or pasted),
 * the repaired result, the progress percent, the status line and a timestamped log. Browsing loads
 * a file and clears earlier output. Repair passes the text to the repair service with a progress
 * reporter that streams segments into the result, then saves the service's final text to a path
 * that does not overwrite an existing file. Cancel signals the cancellation source created for the
 * current run. IsRepairing enables Repair and Cancel and blocks ClearAll while a run is in
 * progress.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.App.ViewModels;

public partial class NovelRepairViewModel : ObservableObject
{
    private readonly INovelRepairService _repairService;
    /// <summary>
    /// A new source is created for each Repair run. The previous one is disposed only when the next
    /// run starts.
    /// </summary>
    private CancellationTokenSource? _repairCts;

    [ObservableProperty]
    private string _sourceFilePath = string.Empty;

    /// <summary>
    /// Any edit, including pasted text, re-evaluates CanRepair, so the Repair button updates as
    /// soon as text appears or is cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRepair))]
    [NotifyCanExecuteChangedFor(nameof(RepairCommand))]
    private string _sourceContent = string.Empty;

    [ObservableProperty]
    private string _repairedContent = string.Empty;

    [ObservableProperty]
    private string _outputFilePath = string.Empty;

    [ObservableProperty]
    private string _statusText = "请选择或粘贴需要修复的AI小说。";

    [ObservableProperty]
    private string _reviewLog = string.Empty;

    [ObservableProperty]
    private int _progressValue;

    /// <summary>
    /// Toggling this also refreshes Cancel, which can execute only while a run is in progress.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRepair))]
    [NotifyCanExecuteChangedFor(nameof(RepairCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isRepairing;

    public bool CanRepair => !IsRepairing && !string.IsNullOrWhiteSpace(SourceContent);

    public NovelRepairViewModel(INovelRepairService repairService)
    {
        _repairService = repairService;
    }

    [RelayCommand]
    private async Task BrowseFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "文本文件|*.txt|所有文件|*.*",
            Title = "选择需要修复的AI小说"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var content = await File.ReadAllTextAsync(dialog.FileName);
            SourceFilePath = dialog.FileName;
            SourceContent = content;
            // A newly loaded file clears the previous run's result, output path, log and progress.
            RepairedContent = string.Empty;
            OutputFilePath = string.Empty;
            ReviewLog = string.Empty;
            ProgressValue = 0;
            StatusText = $"已加载：{Path.GetFileName(SourceFilePath)}（{SourceContent.Length:N0}字）";
        }
        catch (Exception ex)
        {
            StatusText = "加载失败：" + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRepair))]
    private async Task Repair()
    {
        // Repeats the CanRepair text check in case the command runs while the text is blank.
        if (string.IsNullOrWhiteSpace(SourceContent))
        {
            StatusText = "请先打开或粘贴需要修复的小说。";
            return;
        }

        _repairCts?.Dispose();
        _repairCts = new CancellationTokenSource();
        IsRepairing = true;
        ProgressValue = 0;
        RepairedContent = string.Empty;
        OutputFilePath = string.Empty;
        ReviewLog = string.Empty;
        StatusText = "正在准备修复...";

        try
        {
            // Progress<T> captures the context it is created on, so when Repair starts on the UI
            // thread these callbacks also run there and can update bound properties.
            var progress = new Progress<NovelRepairProgress>(p =>
            {
                ProgressValue = p.Percent;
                StatusText = p.Message;
                AppendReviewLog(p.Message);

                // 实时将修复后的片段追加到修复结果框
                if (!string.IsNullOrWhiteSpace(p.RepairedSegment))
                {
                    // A blank line goes only between segments. For example, segments "A" then "B"
                    // give "A", a newline twice, then "B".
                    if (!string.IsNullOrWhiteSpace(RepairedContent))
                    {
                        RepairedContent += Environment.NewLine + Environment.NewLine;
                    }

                    RepairedContent += p.RepairedSegment;
                }
            });

            var content = await _repairService.RepairNovelAsync(SourceContent, progress, _repairCts.Token);
            // Replaces the streamed segments with the service's full return value, so the saved
            // file always matches what the service returned.
            RepairedContent = content;

            // Pasted text with no source path is saved to the desktop.
            var outputPath = GetDefaultOutputPath(SourceFilePath);
            await File.WriteAllTextAsync(outputPath, content);
            OutputFilePath = outputPath;

            ProgressValue = 100;
            StatusText = "修复完成，已保存到：" + outputPath;
        }
        catch (OperationCanceledException)
        {
            // A cancelled run keeps the segments that already arrived and writes no file.
            StatusText = "已取消修复。";
        }
        catch (Exception ex)
        {
            StatusText = "修复失败：" + ex.Message;
        }
        finally
        {
            // Always reached, so the Repair and Cancel buttons are restored after success, failure
            // or cancellation.
            IsRepairing = false;
        }
    }

    [RelayCommand(CanExecute = nameof(IsRepairing))]
    private void Cancel()
    {
        // Does nothing if no run has ever started.
        _repairCts?.Cancel();
    }

    [RelayCommand]
    private void ClearAll()
    {
        // Ignored during a run, so progress callbacks cannot refill fields after they are cleared.
        if (IsRepairing)
        {
            return;
        }

        SourceFilePath = string.Empty;
        SourceContent = string.Empty;
        RepairedContent = string.Empty;
        OutputFilePath = string.Empty;
        ReviewLog = string.Empty;
        ProgressValue = 0;
        StatusText = "请选择或粘贴需要修复的AI小说。";
    }

    private void AppendReviewLog(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // For example, "done" at 14:03:09 becomes "[14:03:09] done".
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        ReviewLog = string.IsNullOrWhiteSpace(ReviewLog) ? line : ReviewLog + Environment.NewLine + line;
    }

    private static string GetDefaultOutputPath(string sourceFilePath)
    {
        var folder = string.IsNullOrWhiteSpace(sourceFilePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            : Path.GetDirectoryName(sourceFilePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        // Pasted text gets a timestamped name. A file keeps its own name plus the "_修复版" suffix.
        var baseName = string.IsNullOrWhiteSpace(sourceFilePath)
            ? $"AI小说_修复版_{DateTime.Now:yyyyMMdd_HHmmss}"
            : Path.GetFileNameWithoutExtension(sourceFilePath) + "_修复版";

        var ext = string.IsNullOrWhiteSpace(sourceFilePath) ? ".txt" : Path.GetExtension(sourceFilePath);
        if (string.IsNullOrWhiteSpace(ext))
        {
            ext = ".txt";
        }

        var path = Path.Combine(folder, baseName + ext);
        var index = 1;
        // Counts up until a name is free. For example, "story.txt" gives "story_修复版.txt", then
        // "story_修复版(1).txt", then "(2)" and so on.
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{baseName}({index}){ext}");
            index++;
        }

        return path;
    }
}
