/*
 * Backs the chapter editor of one book by loading the book's chapters in order, copying the
 * selected chapter into editable title, content and synopsis fields, and writing them back on
 * save. Setting ProjectId starts a reload, and selecting a chapter refills the editor fields and
 * clears IsModified. Saving and deleting also recompute the book's word totals from a fresh
 * chapter list and then signal the project list to refresh. Deleting also closes gaps in chapter
 * order. The export commands build plain text from the stored chapters and write it to a file
 * chosen in a save dialog.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovelistAI.Core;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.App.ViewModels;

public partial class ChapterViewModel : ObservableObject
{
    private readonly IChapterService _chapterService;
    private readonly IProjectService _projectService;
    private readonly IContextMemoryManager _contextMemoryManager;
    /// <summary>
    /// Holds the book whose chapters are shown; null means no book is open and the list is emptied.
    /// </summary>
    private Guid? _projectId;

    public Guid? ProjectId
    {
        get => _projectId;
        set
        {
            _projectId = value;
            // The load starts without being awaited, so the setter returns before the chapters
            // arrive.
            _ = LoadAsync();
        }
    }

    public bool HasSelectedChapter => SelectedChapter is not null;

    /// <summary>
    /// LoadAsync replaces this collection rather than refilling it, so bindings see a property
    /// change, not item changes.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Chapter> _chapters = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedChapter))]
    private Chapter? _selectedChapter;

    [ObservableProperty] private string _editorContent = string.Empty;
    [ObservableProperty] private string _editorTitle = string.Empty;
    [ObservableProperty] private string _editorSynopsis = string.Empty;
    [ObservableProperty] private bool _isModified;

    public ChapterViewModel(IChapterService chapterService, IProjectService projectService, IContextMemoryManager contextMemoryManager)
    {
        _chapterService = chapterService;
        _projectService = projectService;
        _contextMemoryManager = contextMemoryManager;
    }

    [RelayCommand]
    public async Task Load()
    {
        await LoadAsync();
    }

    public async Task ReloadAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (!ProjectId.HasValue)
        {
            Chapters.Clear();
            return;
        }

        // The selection is remembered by Order rather than by reference because the reload
        // produces new Chapter objects; a chapter with Order 3 stays selected if one with Order 3
        // still exists.
        var savedOrder = SelectedChapter?.Order;
        // A load overtaken by a book switch stops, so an older load finishing last cannot
        // overwrite the newer book's chapters.
        var projectId = ProjectId;
        var list = await _chapterService.GetProjectChaptersAsync(projectId.Value);
        if (ProjectId != projectId) return;
        Chapters = new ObservableCollection<Chapter>(list.OrderBy(c => c.Order));

        if (savedOrder.HasValue)
        {
            SelectedChapter = Chapters.FirstOrDefault(c => c.Order == savedOrder.Value);
        }
    }


    /// <summary>
    /// A null selection leaves the editor fields as they are, so callers that deselect must clear
    /// the fields themselves, as DeleteChapter does.
    /// </summary>
    partial void OnSelectedChapterChanged(Chapter? value)
    {
        if (value is not null)
        {
            EditorTitle = value.Title;
            EditorContent = value.Content;
            EditorSynopsis = value.Synopsis ?? string.Empty;
            IsModified = false;
        }
    }

    [RelayCommand]
    private async Task SaveChapter()
    {
        if (SelectedChapter is null) return;

        var rawTitle = EditorTitle ?? string.Empty;
        // The old chapter prefix is removed and a new one is built from the current Order, so a
        // chapter moved to Order 4 by renumbering takes the prefix for 4 on its next save. An
        // empty remaining title leaves the prefix alone.
        var pureTitle = ChineseNumber.StripChapterPrefix(rawTitle, "章节回卷部");
        var prefix = ChineseNumber.ToChapterPrefix(SelectedChapter.Order, "章");
        SelectedChapter.Title = string.IsNullOrEmpty(pureTitle) ? prefix : prefix + " " + pureTitle;
        SelectedChapter.Content = EditorContent;
        SelectedChapter.Synopsis = EditorSynopsis ?? string.Empty;
        // WordCount is the character count of the content, so 1,200 characters of text give 1,200
        // whatever the spacing.
        SelectedChapter.WordCount = EditorContent?.Length ?? 0;
        SelectedChapter.Status = ChapterStatus.Writing;

        await _chapterService.UpdateChapterAsync(SelectedChapter);
        EditorTitle = SelectedChapter.Title;
        IsModified = false;

        if (ProjectId.HasValue)
        {
            var project = await _projectService.GetProjectAsync(ProjectId.Value);
            if (project is not null)
            {
                // The total is summed from the stored chapters after the update, so other
                // chapters' counts are included, not just the one being edited.
                var allAfter = await _chapterService.GetProjectChaptersAsync(ProjectId.Value);
                project.CurrentWordCount = allAfter.Sum(c => c.WordCount);
                await _projectService.UpdateProjectAsync(project);
                ProjectListViewModel.NotifyProjectListChanged();
            }
        }
    }

    [RelayCommand]
    private async Task DeleteChapter()
    {
        if (SelectedChapter is null) return;
        // ProjectId is copied first so the whole delete uses one book id even if the property
        // changes during the awaits.
        var pid = ProjectId;

        await _chapterService.DeleteChapterAsync(SelectedChapter.Id);
        Chapters.Remove(SelectedChapter);
        SelectedChapter = null;
        EditorContent = string.Empty;
        EditorTitle = string.Empty;

        if (pid.HasValue)
        {
            var project = await _projectService.GetProjectAsync(pid.Value);
            if (project is not null)
            {
                var allChapters = await _chapterService.GetProjectChaptersAsync(pid.Value);
                // The chapter count is the number of chapters left, which is the highest Order once
                // the gaps are closed below; an empty book gives 0.
                project.CurrentChapterCount = allChapters.Count;
                project.CurrentWordCount = allChapters.Sum(c => c.WordCount);
                await _projectService.UpdateProjectAsync(project);

                if (allChapters.Count > 0)
                {
                    // Orders are closed up to run 1, 2, 3 with no gaps: after deleting chapter 3
                    // of 1, 2, 3, 4, the chapter with Order 4 becomes 3. UpdateChapterAsync leaves
                    // Order alone, so ReorderChaptersAsync writes it: each id takes its list index,
                    // and Guid.Empty, which matches no chapter, holds index 0.
                    var ordered = allChapters.OrderBy(c => c.Order).Select(c => c.Id).Prepend(Guid.Empty).ToList();
                    await _chapterService.ReorderChaptersAsync(pid.Value, ordered);
                }

                // The book's context memory is reset after chapters change, since stored order and
                // counts no longer match what it held.
                _contextMemoryManager.ResetMemory(pid.Value);
            }

            ProjectListViewModel.NotifyProjectListChanged();
            // The reload is not awaited, and because the selection was set to null no chapter is
            // reselected afterwards.
            _ = ReloadAsync();
        }
    }

    [RelayCommand]
    private void MarkModified()
    {
        IsModified = true;
    }

    [RelayCommand]
    private async Task ExportTxt()
    {
        if (ProjectId is null) return;
        var project = await _projectService.GetProjectAsync(ProjectId.Value);
        if (project is null) return;
        var chapters = await _chapterService.GetProjectChaptersAsync(ProjectId.Value);
        // Whole-book export stops with a notice when the book has no chapters, before any dialog
        // opens.
        if (chapters.Count == 0)
        {
            MessageBox.Show("还没有章节可以导出。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "文本文件 (*.txt)|*.txt",
            FileName = $"{project.Title}.txt",
            DefaultExt = ".txt",
        };

        // ShowDialog returns a nullable bool, so cancelling or closing the dialog both end the
        // export without writing.
        if (dialog.ShowDialog() != true) return;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(project.Title);
        sb.AppendLine($"作者：{project.Author}");
        sb.AppendLine(new string('═', 40));
        sb.AppendLine();

        // Chapters are written by Order, each as title, blank line, content, then a divider line
        // of 40 characters.
        foreach (var c in chapters.OrderBy(c => c.Order))
        {
            sb.AppendLine(c.Title);
            sb.AppendLine();
            sb.AppendLine(c.Content);
            sb.AppendLine();
            sb.AppendLine(new string('─', 40));
            sb.AppendLine();
        }

        // Encoding.UTF8 writes a byte order mark at the start of the file.
        await File.WriteAllTextAsync(dialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
        MessageBox.Show($"已导出到：\n{dialog.FileName}\n\n共 {chapters.Count} 章，{chapters.Sum(c => c.WordCount):N0} 字。",
            "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task ExportCurrentChapter()
    {
        if (SelectedChapter is null) return;

        // This export reads the stored SelectedChapter fields, so unsaved editor changes are not
        // included.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "文本文件 (*.txt)|*.txt",
            FileName = $"{SelectedChapter.Title}.txt",
            DefaultExt = ".txt",
        };

        if (dialog.ShowDialog() != true) return;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(SelectedChapter.Title);
        sb.AppendLine();
        sb.AppendLine(SelectedChapter.Content);

        await File.WriteAllTextAsync(dialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
        MessageBox.Show($"已导出到：\n{dialog.FileName}", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task ExportSynopsis()
    {
        if (ProjectId is null) return;
        var project = await _projectService.GetProjectAsync(ProjectId.Value);
        if (project is null) return;
        var chapters = await _chapterService.GetProjectChaptersAsync(ProjectId.Value);
        if (chapters.Count == 0)
        {
            MessageBox.Show("还没有章节可以导出。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "文本文件 (*.txt)|*.txt",
            FileName = $"{project.Title} - 章节概括.txt",
            DefaultExt = ".txt",
        };

        if (dialog.ShowDialog() != true) return;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{project.Title} - 章节概括");
        sb.AppendLine(new string('═', 40));
        sb.AppendLine();

        var ordered = chapters.OrderBy(c => c.Order).ToList();
        foreach (var c in ordered)
        {
            sb.AppendLine($"{c.DisplayTitle}");
            // A null synopsis is written as a fixed placeholder; an empty or blank one is written
            // as it stands.
            sb.AppendLine($"  {c.Synopsis ?? "（无概括）"}");
            sb.AppendLine();
            sb.AppendLine(new string('─', 40));
            sb.AppendLine();
        }

        await File.WriteAllTextAsync(dialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
        // Whitespace-only synopses count as empty here, so 10 chapters with 7 filled synopses
        // report 7 out of 10.
        var withSynopsis = ordered.Count(c => !string.IsNullOrWhiteSpace(c.Synopsis));
        MessageBox.Show($"已导出到：\n{dialog.FileName}\n\n共 {ordered.Count} 章概括，其中 {withSynopsis} 章有内容。",
            "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Lists every ChapterStatus value, as a source for a status picker.
    /// </summary>
    public Array ChapterStatuses => Enum.GetValues(typeof(ChapterStatus));
}
