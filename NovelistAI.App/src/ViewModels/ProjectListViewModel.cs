/*
 * Keeps the list of book projects and keeps its selection in step with the main window through two
 * static events. A selection change made by the user raises ProjectSelectionChanged. Every
 * selection set by code wraps the assignment in _suppressSelectionChanged, so the change is not
 * echoed back. Static methods reach the most recently constructed instance through _instance. A
 * reload builds a new list of new objects, so the previous project is reselected by Id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.App.ViewModels;

public partial class ProjectListViewModel : ObservableObject
{
    private readonly IProjectService _projectService;
    /// <summary>
    /// True only while code is setting SelectedProject itself; while it is true,
    /// OnSelectedProjectChanged skips raising ProjectSelectionChanged.
    /// </summary>
    private bool _suppressSelectionChanged;

    [ObservableProperty] private ObservableCollection<NovelProject> _projects = new();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelectedProject))]
    private NovelProject? _selectedProject;

    public bool HasSelectedProject => SelectedProject != null;

    /// <summary>项目列表发生变化时触发，供其他视图刷新。</summary>
    public static event Action? ProjectListChanged;

    /// <summary>与主窗口项目列表选中项联动。</summary>
    public static event Action<NovelProject?>? ProjectSelectionChanged;

    /// <summary>主窗口切换项目后同步选中项，避免回环。</summary>
    public static void SyncSelectionFromMain(NovelProject? project)
    {
        // Does nothing until a view model has been constructed.
        if (_instance == null) return;

        // The match is found by Id, so the selection points at the object held in this list rather
        // than the caller's instance. If no Id matches, nothing is selected.
        var match = project != null
            ? _instance.Projects.FirstOrDefault(p => p.Id == project.Id)
            : null;

        // The finally block clears the flag even if a change handler throws.
        _instance._suppressSelectionChanged = true;
        try
        {
            _instance.SelectedProject = match;
        }
        finally
        {
            _instance._suppressSelectionChanged = false;
        }
    }

    public static void NotifyProjectListChanged() => ProjectListChanged?.Invoke();

    /// <summary>
    /// Set by each constructor, so the static methods act on the latest instance.
    /// </summary>
    private static ProjectListViewModel? _instance;

    public ProjectListViewModel(IProjectService projectService)
    {
        _projectService = projectService;
        _instance = this;
        // The first load is not awaited, so Projects stays empty until the service returns.
        _ = LoadAsync();
    }

    [RelayCommand]
    public async Task Load()
    {
        await LoadAsync();
    }

    partial void OnSelectedProjectChanged(NovelProject? value)
    {
        if (_suppressSelectionChanged) return;
        ProjectSelectionChanged?.Invoke(value);
    }

    private async Task LoadAsync()
    {
        // The Id is captured before the list is replaced. For example, if project A was selected,
        // the A in the new list is reselected, or nothing is selected if A is gone.
        var selectedId = SelectedProject?.Id;
        var list = await _projectService.GetAllProjectsAsync();
        Projects = new ObservableCollection<NovelProject>(list);

        var match = selectedId.HasValue
            ? Projects.FirstOrDefault(p => p.Id == selectedId.Value)
            : null;

        _suppressSelectionChanged = true;
        try
        {
            SelectedProject = match;
        }
        finally
        {
            _suppressSelectionChanged = false;
        }
    }

    /// <summary>从数据库重新加载列表，并在有指定则选中该项目。</summary>
    public async Task ReloadAndSelectAsync(Guid? projectId = null)
    {
        // An explicit projectId takes priority over the current selection; if there is neither,
        // the selection is cleared.
        var selectedId = projectId ?? SelectedProject?.Id;
        var list = await _projectService.GetAllProjectsAsync();
        Projects = new ObservableCollection<NovelProject>(list);

        var match = selectedId.HasValue
            ? Projects.FirstOrDefault(p => p.Id == selectedId.Value)
            : null;

        _suppressSelectionChanged = true;
        try
        {
            SelectedProject = match;
        }
        finally
        {
            _suppressSelectionChanged = false;
        }
    }

    /// <summary>将项目写入列表（新建/更新后即时显示）。</summary>
    public void AddOrUpdateProject(NovelProject project, bool selectProject = false)
    {
        var existing = Projects.FirstOrDefault(p => p.Id == project.Id);
        if (existing == null)
        {
            Projects.Add(project);
            existing = project;
        }
        else
        {
            var index = Projects.IndexOf(existing);
            // Replacing the item at the same index keeps the project's position in the list.
            Projects[index] = project;
            existing = project;
        }

        if (selectProject)
        {
            _suppressSelectionChanged = true;
            try
            {
                SelectedProject = existing;
            }
            finally
            {
                _suppressSelectionChanged = false;
            }
        }
    }

    [RelayCommand]
    private async Task DeleteProject(NovelProject? project)
    {
        if (project == null) return;

        // Any answer other than Yes, including closing the dialog, cancels without touching data.
        if (System.Windows.MessageBox.Show(
                $"确定要删除项目《{project.Title}》吗？\n\n所有章节、人物、情节等数据将一并删除，且无法恢复。",
                "确认删除项目",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;

        await _projectService.DeleteProjectAsync(project.Id);
        Projects.Remove(project);
        // This assignment is not suppressed, so ProjectSelectionChanged reports null to its
        // listeners.
        if (SelectedProject == project) SelectedProject = null;
        ProjectListChanged?.Invoke();
    }

    [RelayCommand]
    private async Task UpdateProject()
    {
        if (SelectedProject == null) return;
        // Saves the selected object as currently edited; the list is not reloaded afterwards.
        await _projectService.UpdateProjectAsync(SelectedProject);
    }
}
