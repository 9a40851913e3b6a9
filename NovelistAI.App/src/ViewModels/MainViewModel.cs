/*
 * Drives the main window: it keeps the project list and the selected project, switches the page
 * view model shown, and blocks most pages and commands until a local licence check passes. Page
 * view models and services come from the service provider; longer operations create a scope so
 * that their services live only for that call. Chapter writing goes through an auto-writing
 * engine, whose progress, streaming and stop events are subscribed per run and moved onto the UI
 * dispatcher. For imitation and continuation projects, the reference text is copied and turned
 * into a prompt context. Characters are then pulled out in stages: a text scan finds candidates,
 * AI verifies them in batches, and co-occurrence windows are used to find relations. Every Log
 * call appends to the visible log and also saves the entry in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.AI.Management;
using NovelistAI.Activation;
using NovelistAI.App.Views;
using NovelistAI.Core;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Models.Analysis;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;

namespace NovelistAI.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Used in two ways: page view models and the auto-writing engine for continuous runs are
    /// resolved from it directly each time, while one-off operations create a scope from it.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IProjectService _projectService;
    private readonly AIEngineManager _engineManager;
    private readonly ActivationLicenseService _activationService;
    private readonly IAppLogService _appLogService;
    /// <summary>
    /// Token source for the current continuous run. A new one is created on every start, and it is
    /// cancelled when the user stops the run.
    /// </summary>
    private CancellationTokenSource? _autoWriteCts;

    #region Observable Properties

    /// <summary>
    /// Replaced with a new collection by LoadProjectsAsync rather than changed in place, so
    /// bindings see a collection swap.
    /// </summary>
    [ObservableProperty] private ObservableCollection<NovelProject> _projects = new();

    /// <summary>
    /// The attribute re-raises the listed computed properties whenever the selection changes.
    /// CurrentTitle is raised separately in OnSelectedProjectChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChapterProgress),
        nameof(WordCountProgress), nameof(OverallProgress), nameof(ProjectGenre),
        nameof(ProjectStatusText), nameof(HasSelectedProject), nameof(AutoWriteButtonVisibility))]
    private NovelProject? _selectedProject;

    /// <summary>
    /// Shows the project title when a project is selected, and otherwise the label of the current
    /// navigation page.
    /// </summary>
    public string CurrentTitle => SelectedProject?.Title ?? CurrentNav;

    /// <summary>
    /// Holds whichever page view model the Navigate methods last resolved. Nothing else assigns it.
    /// </summary>
    [ObservableProperty] private object? _currentViewModel;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTitle))]
    private string _currentNav = "项目列表";
    /// <summary>
    /// LogOutput collects timestamped lines for the whole session. LiveOutput holds only the
    /// streamed chapter text and is cut down in OnAutoStreamingText.
    /// </summary>
    [ObservableProperty] private string _logOutput = string.Empty;
    [ObservableProperty] private string _liveOutput = string.Empty;
    [ObservableProperty] private string _progressText = string.Empty;
    /// <summary>
    /// Percentage reported by the engine's progress event; ProgressPercent formats it, so 42 is
    /// shown as "42%".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressPercent))]
    private int _progressValue;
    /// <summary>
    /// Either this flag or IsGeneratingSingleChapter makes the progress and output panels visible.
    /// GenerateNextChapter refuses to start while either one is true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutoWriteButtonText), nameof(ProgressVisibility), nameof(WritingOutputVisibility))]
    private bool _isAutoWriting;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GenerateNextChapterButtonText), nameof(ProgressVisibility), nameof(WritingOutputVisibility))]
    private bool _isGeneratingSingleChapter;
    /// <summary>
    /// Becomes true only after a manual stop in ToggleAutoWrite. It is cleared when the project
    /// changes, when a chapter completes and when the engine reports a natural stop.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutoWriteButtonText))]
    private bool _canResumeAutoWrite;
    /// <summary>
    /// AutoWriteButtonVisibility also depends on this flag but is not listed in an attribute, so
    /// RefreshActivationStatus raises that property by hand.
    /// </summary>
    [ObservableProperty] private bool _isAppActivated;
    [ObservableProperty] private string _activationStatusText = "未激活";
    /// <summary>
    /// Each IsNav flag opens its page through its change hook when it turns true. Turning false
    /// does nothing, and setting a flag that is already true raises no change, so nothing happens.
    /// </summary>
    [ObservableProperty] private bool _isNavProjects;
    [ObservableProperty] private bool _isNavCharacters;
    [ObservableProperty] private bool _isNavPlot;
    [ObservableProperty] private bool _isNavChapters;
    [ObservableProperty] private bool _isNavStyle;
    [ObservableProperty] private bool _isNavAnalysis;
    [ObservableProperty] private bool _isNavImitation;
    [ObservableProperty] private bool _isNavNovelRepair;
    [ObservableProperty] private bool _isNavAISettings;
    [ObservableProperty] private bool _isNavActivation;

    #endregion

    #region Computed Properties

    /// <summary>
    /// Raised automatically whenever ProgressValue changes, through the attribute on that field.
    /// </summary>
    public string ProgressPercent => $"{ProgressValue}%";

    /// <summary>
    /// Example: a project with 12 of 100 target chapters shows "12 / 100 章". The count comes from
    /// the highest stored chapter order, set in RefreshProjectProgressAsync.
    /// </summary>
    public string ChapterProgress => SelectedProject is null ? "—" : $"{SelectedProject.CurrentChapterCount} / {SelectedProject.TargetChapterCount} 章";
    public string WordCountProgress => SelectedProject is null ? "—" : $"{SelectedProject.CurrentWordCount:N0} / {SelectedProject.TargetWordCount:N0} 字";
    /// <summary>
    /// Guards against a zero target by returning 0. Example: 25 current chapters of a target of 100
    /// gives 25.0.
    /// </summary>
    public double OverallProgress => SelectedProject is not null && SelectedProject.TargetChapterCount > 0
        ? (double)SelectedProject.CurrentChapterCount / SelectedProject.TargetChapterCount * 100 : 0;

    /// <summary>
    /// Static, so one extraction flag is shared by every instance. The lock covers only the two
    /// writes of the flag, and other code can read the flag to tell whether extraction is still
    /// running.
    /// </summary>
    private static readonly object _extractionLock = new();
    public static bool IsCharacterExtractionRunning { get; private set; }

    /// <summary>
    /// Looks up a display name for the genre and falls back to the enum member name when the table
    /// has no entry for it.
    /// </summary>
    public string ProjectGenre => SelectedProject is null ? "—" : (EnumDisplay.GenreNames.TryGetValue(SelectedProject.Genre, out var g) ? g : SelectedProject.Genre.ToString());
    public string ProjectStatusText => SelectedProject is null ? "—" : (EnumDisplay.ProjectStatusNames.TryGetValue(SelectedProject.Status, out var s) ? s : SelectedProject.Status.ToString());
    public bool HasSelectedProject => SelectedProject is not null;
    /// <summary>
    /// The auto-write button is shown only when there is a selection and the app is activated.
    /// </summary>
    public Visibility AutoWriteButtonVisibility => HasSelectedProject && IsAppActivated ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ProgressVisibility => IsAutoWriting || IsGeneratingSingleChapter ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WritingOutputVisibility => IsAutoWriting || IsGeneratingSingleChapter ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// While running the button offers to stop; after a manual stop it offers to continue;
    /// otherwise it offers to start.
    /// </summary>
    public string AutoWriteButtonText => IsAutoWriting ? "停止当前章" : (CanResumeAutoWrite ? "继续生成" : "开始写作");
    public string GenerateNextChapterButtonText => IsGeneratingSingleChapter ? "生成中..." : "生成下一章";
    public string ActivationStatus => ActivationStatusText;
    /// <summary>
    /// The engine count is read once for the check and again for the text. With no engines it shows
    /// a "not configured" message.
    /// </summary>
    public string EngineStatus => _engineManager.GetAllEngines().Count > 0 ? $"引擎：{_engineManager.GetAllEngines().Count}个" : "未配置AI引擎";

    #endregion

    /// <summary>
    /// Order matters here. Activation is checked first so the start page can be chosen; project
    /// loading is started without waiting for it, so Projects may still be empty when the first
    /// page appears. The handlers added to the static events are never removed.
    /// </summary>
    public MainViewModel(IServiceProvider services, IProjectService projectService, AIEngineManager engineManager)
    {
        _services = services;
        _projectService = projectService;
        _engineManager = engineManager;
        _appLogService = services.GetRequiredService<IAppLogService>();
        _activationService = new ActivationLicenseService();
        RefreshActivationStatus();

        // 订阅全局激活状态变化事件
        ActivationGlobalService.ActivationChanged += (_, _) =>
            Application.Current.Dispatcher.Invoke(() => RefreshActivationStatus());

        // Not awaited, so exceptions from the first load are not observed here.
        _ = LoadProjectsAsync();

        // The project list page raises this static event after it changes the stored projects. The
        // reload runs on the dispatcher because it replaces bound collections.
        ProjectListViewModel.ProjectListChanged += async () =>
        {
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await LoadProjectsAsync();
            });
        };

        // Matches by Id against this view model's own Projects, so SelectedProject is always an
        // instance from that list. If the Id is not there yet, the current selection is kept.
        ProjectListViewModel.ProjectSelectionChanged += project =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (project is not null)
                {
                    var target = Projects.FirstOrDefault(p => p.Id == project.Id);
                    if (target is not null)
                        SelectedProject = target;
                }
            });
        };

        // An unactivated app always starts on the activation page instead of the project list.
        if (!IsAppActivated)
        {
            NavigateToActivation();
            return;
        }
        NavigateToProjects();
    }

    /// <summary>
    /// Builds the machine code from the hardware fingerprint and validates the stored licence
    /// against it. Any exception, including one from the fingerprint step, leaves the app marked as
    /// not activated with a fixed failure message.
    /// </summary>
    public void RefreshActivationStatus()
    {
        try
        {
            var hardware = new HardwareFingerprint();
            var machine = hardware.GenerateMachineCode();
            var (valid, message, _) = _activationService.ValidateLocalLicense(machine);
            IsAppActivated = valid;
            ActivationStatusText = message;
        }
        catch
        {
            IsAppActivated = false;
            ActivationStatusText = "激活校验失败";
        }
        OnPropertyChanged(nameof(AutoWriteButtonVisibility));
    }

    /// <summary>
    /// Recomputes progress from the stored chapters. The chapter count is the highest Order value,
    /// not the number of rows: orders 1, 2 and 5 give 5. Only the in-memory project is updated,
    /// nothing is saved, and every error is swallowed.
    /// </summary>
    private async Task RefreshProjectProgressAsync()
    {
        if (SelectedProject is null) return;
        try
        {
            var chapterService = _services.GetRequiredService<IChapterService>();
            var chapters = await chapterService.GetProjectChaptersAsync(SelectedProject.Id);
            SelectedProject.CurrentChapterCount = chapters.Count == 0 ? 0 : chapters.Max(c => c.Order);
            SelectedProject.CurrentWordCount = chapters.Sum(c => c.WordCount);
            OnPropertyChanged(nameof(ChapterProgress));
            OnPropertyChanged(nameof(WordCountProgress));
            OnPropertyChanged(nameof(OverallProgress));
        }
        catch { }
    }

    /// <summary>
    /// Passes the new project Id (or null) to the five page view models that load data per project.
    /// It also clears the resume flag so that a stopped run cannot be continued on a different
    /// project, then syncs the project list page and starts a background progress refresh.
    /// </summary>
    partial void OnSelectedProjectChanged(NovelProject? value)
    {
        OnPropertyChanged(nameof(CurrentTitle));
        CanResumeAutoWrite = false;
        _services.GetRequiredService<CharacterViewModel>().ProjectId = value?.Id;
        _services.GetRequiredService<PlotViewModel>().ProjectId = value?.Id;
        _services.GetRequiredService<ChapterViewModel>().ProjectId = value?.Id;
        _services.GetRequiredService<StyleViewModel>().ProjectId = value?.Id;
        _services.GetRequiredService<ImitationViewModel>().ProjectId = value?.Id;

        // 同步创作项目页的选中状态
        ProjectListViewModel.SyncSelectionFromMain(value);

        _ = RefreshProjectProgressAsync();
    }

    #region Navigation

    partial void OnIsNavProjectsChanged(bool value) { if (value) NavigateToProjects(); }
    partial void OnIsNavCharactersChanged(bool value) { if (value) NavigateToCharacters(); }
    partial void OnIsNavPlotChanged(bool value) { if (value) NavigateToPlot(); }
    partial void OnIsNavChaptersChanged(bool value) { if (value) NavigateToChapters(); }
    partial void OnIsNavStyleChanged(bool value) { if (value) NavigateToStyle(); }
    partial void OnIsNavAnalysisChanged(bool value) { if (value) NavigateToAnalysis(); }
    partial void OnIsNavImitationChanged(bool value) { if (value) NavigateToImitation(); }
    partial void OnIsNavNovelRepairChanged(bool value) { if (value) NavigateToNovelRepair(); }
    partial void OnIsNavAISettingsChanged(bool value) { if (value) NavigateToAISettings(); }
    partial void OnIsNavActivationChanged(bool value) { if (value) NavigateToActivation(); }

    /// <summary>
    /// The project list and the activation page are the only pages that skip the activation check.
    /// </summary>
    private void NavigateToProjects() { CurrentNav = "项目列表"; CurrentViewModel = _services.GetRequiredService<ProjectListViewModel>(); }

    private void NavigateToCharacters()
    {
        if (!EnsureActivated()) return;
        CurrentNav = "人物图谱";
        var vm = _services.GetRequiredService<CharacterViewModel>();
        CurrentViewModel = vm;
        // CurrentViewModel is assigned before Load, so the page switches right away and then loads
        // data for the ProjectId set in OnSelectedProjectChanged.
        vm.Load();
    }

    private void NavigateToPlot()
    {
        if (!EnsureActivated()) return;
        CurrentNav = "情节架构";
        var vm = _services.GetRequiredService<PlotViewModel>();
        CurrentViewModel = vm;
        vm.Load();
    }

    private void NavigateToChapters()
    {
        if (!EnsureActivated()) return;
        CurrentNav = "章节管理";
        var vm = _services.GetRequiredService<ChapterViewModel>();
        CurrentViewModel = vm;
        vm.Load();
    }

    /// <summary>
    /// The style and analysis pages are shown without any explicit load call.
    /// </summary>
    private void NavigateToStyle() { if (!EnsureActivated()) return; CurrentNav = "风格设定"; CurrentViewModel = _services.GetRequiredService<StyleViewModel>(); }

    private void NavigateToAnalysis() { if (!EnsureActivated()) return; CurrentNav = "拆书分析"; CurrentViewModel = _services.GetRequiredService<AnalysisViewModel>(); }

    private void NavigateToImitation()
    {
        if (!EnsureActivated()) return;
        CurrentNav = "文风仿写";
        var vm = _services.GetRequiredService<ImitationViewModel>();
        CurrentViewModel = vm;
        // The style refresh is started but not awaited, so the page can appear before its style
        // list is filled.
        _ = vm.RefreshStylesAsync();
    }

    private void NavigateToNovelRepair() { if (!EnsureActivated()) return; CurrentNav = "AI小说修复"; CurrentViewModel = _services.GetRequiredService<NovelRepairViewModel>(); }

    private void NavigateToAISettings() { if (!EnsureActivated()) return; CurrentNav = "AI设置"; CurrentViewModel = _services.GetRequiredService<AISettingsViewModel>(); }

    private void NavigateToActivation() { CurrentNav = "激活管理"; CurrentViewModel = _services.GetRequiredService<ActivationViewModel>(); }

    /// <summary>
    /// On failure it shows an information box and redirects by setting IsNavActivation, whose
    /// change hook opens the activation page. Callers must return as soon as this returns false.
    /// </summary>
    private bool EnsureActivated()
    {
        if (IsAppActivated)
            return true;

        MessageBox.Show(
            "当前软件尚未激活，此功能需要激活后才能使用。\n\n请在【激活管理】页面完成激活。",
            "需要激活",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        IsNavActivation = true;
        return false;
    }

    #endregion

    #region Commands

    /// <summary>
    /// Creates the project from the dialog result, reloads the list with the new Id preferred, and
    /// reloads the project list page selected on that Id. Only Imitate and Continue projects then
    /// go on to style setup, which handles its own errors, so a style failure never undoes the
    /// creation.
    /// </summary>
    [RelayCommand]
    private async Task NewProject()
    {
        if (!EnsureActivated()) return;
        try
        {
            var dialog = new NewProjectDialog { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() == true && dialog.Result is not null)
            {
                var project = await _projectService.CreateProjectAsync(dialog.Result);
                await LoadProjectsAsync(project.Id);
                // 在创作项目页中重新加载并选中新项目
                await _services.GetRequiredService<ProjectListViewModel>().ReloadAndSelectAsync(project.Id);
                // After the reloads, SelectedProject is the new project's instance taken from the
                // fresh list.
                ProjectListViewModel.SyncSelectionFromMain(SelectedProject);
                Log($"项目已创建：{project.Title}");
                if (project.Mode == CreationMode.Imitation || project.Mode == CreationMode.Continuation)
                    await SetupImitationStyleAsync(project, dialog);
            }
        }
        catch (Exception ex)
        {
            Log($"新建项目失败：{ex.Message}");
            MessageBox.Show($"新建项目失败：\n{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { NewProjectCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>
    /// Takes the style from the first source given, in this priority: reference file, style JSON
    /// file, then preset. The reference-file path copies the file, stores the prompt context and
    /// saves the project before analysis, so that memory survives a later analysis failure. If no
    /// source is given it throws into its own catch, which only logs and warns.
    /// </summary>
    private async Task SetupImitationStyleAsync(NovelProject project, NewProjectDialog dialog)
    {
        try
        {
            using var scope = _services.CreateScope();
            var styleService = scope.ServiceProvider.GetRequiredService<IStyleService>();
            StyleSettings? settings = null;

            if (!string.IsNullOrWhiteSpace(dialog.ImitationReferenceFilePath))
            {
                var analysisService = scope.ServiceProvider.GetRequiredService<IBookAnalysisService>();
                var referenceContent = await File.ReadAllTextAsync(dialog.ImitationReferenceFilePath);
                // Stores the path of the copied file, not the user's original path.
                project.ReferenceSourcePath = await StoreReferenceSourceAsync(project.Id, dialog.ImitationReferenceFilePath);
                project.ContinuationContext = project.Mode == CreationMode.Imitation
                    ? BuildImitationReferenceContext(referenceContent)
                    : BuildContinuationContext(referenceContent);
                // Marks the long-term reference memory as ready once ContinuationContext is
                // filled; the project is saved right away.
                project.ReferenceMemoryReady = true;
                await _projectService.UpdateProjectAsync(project);
                Log(GetStylePurposeLabel(project.Mode) + "参考内容已保存为项目长期记忆。");

                // 续写模式：从原文自动抽取角色信息
                if (project.Mode == CreationMode.Continuation)
                    await ExtractCharactersFromReferenceAsync(project, dialog.ImitationReferenceFilePath);

                // The analysis report feeds the generation of style settings; the result is
                // renamed after the project and the purpose label.
                var report = await analysisService.AnalyzeBookAsync(referenceContent);
                settings = await analysisService.GenerateStyleSettingsFromAnalysisAsync(report);
                settings.Name = $"{project.Title}-{GetStylePurposeLabel(project.Mode)}风格";
                var fileName = Path.GetFileName(dialog.ImitationReferenceFilePath);
                Log(GetStylePurposeLabel(project.Mode) + "风格已从参考原文生成：" + fileName);
            }
            else if (!string.IsNullOrWhiteSpace(dialog.StyleJsonFilePath))
            {
                var importService = scope.ServiceProvider.GetRequiredService<IStyleImitationService>();
                var importedStyle = await importService.GenerateStyleFromFileAsync(dialog.StyleJsonFilePath);
                settings = CloneStyleForProject(importedStyle, project.Id, project.Title, project.Mode);
                // Only the JSON path records a preset Id on the project, namely the Id of the
                // imported style, not of the clone.
                project.StylePresetId = importedStyle.Id;
                var name = Path.GetFileName(dialog.StyleJsonFilePath);
                Log(GetStylePurposeLabel(project.Mode) + "风格已从 JSON 导入：" + name);
            }
            else if (dialog.SelectedStylePresetId.HasValue)
            {
                var preset = await styleService.GetStyleAsync(dialog.SelectedStylePresetId.Value);
                if (preset is null)
                    throw new InvalidOperationException("未找到所选的文风预设。");
                settings = CloneStyleForProject(preset, project.Id, project.Title, project.Mode);
                Log(GetStylePurposeLabel(project.Mode) + "风格已套用预设：" + preset.Name);
            }

            // Reached when none of the three sources produced settings, or when the reference
            // branch yielded nothing.
            if (settings is null)
                throw new InvalidOperationException(GetStylePurposeLabel(project.Mode) + "模式需要参考原文、文风 JSON 或文风预设之一。当前未生成项目风格。");

            // Whatever the source, the created style is owned by this project and is never a
            // preset. The project is saved again so that a changed StylePresetId is stored.
            settings.ProjectId = project.Id;
            settings.IsPreset = false;
            await styleService.CreateStyleAsync(settings);
            await _projectService.UpdateProjectAsync(project);
        }
        catch (Exception ex)
        {
            Log("项目已创建，但" + GetStylePurposeLabel(project.Mode) + "风格初始化失败：" + ex.Message);
            MessageBox.Show($"项目已创建，但{GetStylePurposeLabel(project.Mode)}风格初始化失败：\n{ex.Message}\n\n可以稍后进入“创作风格设定”页手动补齐。", $"{GetStylePurposeLabel(project.Mode)}初始化失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Gives the copy a fresh Id so the source style is left alone. Names are prefixed with the
    /// project title: title "A" and source name "B" give "A-B", and an empty source name gives "A-"
    /// plus the purpose label plus "风格".
    /// </summary>
    private static StyleSettings CloneStyleForProject(StyleSettings source, Guid projectId, string projectTitle, CreationMode mode) => new()
    {
        Id = Guid.NewGuid(),
        ProjectId = projectId,
        Name = string.IsNullOrWhiteSpace(source.Name) ? projectTitle + "-" + GetStylePurposeLabel(mode) + "风格" : projectTitle + "-" + source.Name,
        IsPreset = false,
        Language = source.Language,
        Narrative = source.Narrative,
        Tone = source.Tone,
        Description = source.Description,
        Dialogue = source.Dialogue,
        Sentence = source.Sentence,
        Emotion = source.Emotion,
        Rating = source.Rating,
        Theme = source.Theme,
        Audience = source.Audience,
        CreatedAt = DateTime.Now
    };

    /// <summary>
    /// Only Continue maps to the continuation label; every other mode, including Imitate, gets the
    /// imitation label.
    /// </summary>
    private static string GetStylePurposeLabel(CreationMode mode) => mode == CreationMode.Continuation ? "续写" : "仿写";

    /// <summary>
    /// Copies the file to reference plus the original extension, inside a per-project folder under
    /// the local application data folder named by the Id in 32-digit "N" format. File.Create
    /// overwrites an earlier copy, and the method either returns the path or throws.
    /// </summary>
    private static async Task<string?> StoreReferenceSourceAsync(Guid projectId, string sourcePath)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NovelistAI", "References", projectId.ToString("N"));
        Directory.CreateDirectory(root);
        var extension = Path.GetExtension(sourcePath);
        var storedPath = Path.Combine(root, "reference" + extension);
        await using var source = File.OpenRead(sourcePath);
        await using var destination = File.Create(storedPath);
        await source.CopyToAsync(destination);
        return storedPath;
    }

    /// <summary>
    /// Keeps the context near a 12,000-character budget. Texts up to that length are used whole.
    /// Longer texts get the first 1,500 characters, a tail of min(6000, length/5), and middle
    /// samples filling the rest. Example: 20,000 characters gives a tail of 4,000, so 6,500 remain;
    /// since the text is not over 30,000 characters, one middle block of 6,500 starting at 6,750 is
    /// added.
    /// </summary>
    private static string BuildContinuationContext(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return string.Empty;
        if (content.Length <= 12000) return "【原作全文】\n" + content + "\n\n【续写要求】从原作最后的时间、地点、人物状态、动作和未解决事件自然接续，不得重启或改写既有剧情。";

        var builder = new StringBuilder();
        // Because the text here is always over 12,000 characters, headCount is always 1,500, and
        // remaining is at least 12,000 − 6,000 − 1,500 = 4,500.
        var tailCount = Math.Min(6000, content.Length / 5);
        var headCount = Math.Min(1500, content.Length);
        var remaining = 12000 - tailCount - headCount;
        builder.AppendLine("【原作开篇】\n" + content[..headCount]);
        // Texts over 30,000 characters get two or three evenly spaced samples instead of one
        // middle block. Example: 100,000 characters gives a tail of 6,000, 4,500 remaining, and
        // two samples of 2,250 characters.
        if (remaining > 1000 && content.Length > 30000)
        {
            var sampleCount = content.Length > 200000 ? 3 : 2;
            var sampleSize = remaining / sampleCount;
            for (var i = 0; i < sampleCount; i++)
            {
                // Spreads the starts at (i+1)/(n+1) of the length minus one sample, so no sample
                // runs past the end. In the 100,000 example the starts are 32,583 and 65,166.
                var start = (int)((i + 1d) / (sampleCount + 1) * (content.Length - sampleSize));
                builder.AppendLine($"\n【剧情发展节点{i + 1}（字{start:N0}起）】\n" + content.Substring(start, Math.Min(sampleSize, content.Length - start)));
            }
        }
        else if (remaining > 500)
        {
            var start = content.Length / 2 - remaining / 2;
            builder.AppendLine("\n【原作中段】\n" + content.Substring(start, Math.Min(remaining, content.Length - start)));
        }
        // The tail is labelled as the direct starting point and given top priority, because
        // continuation must pick up from the last scene.
        builder.AppendLine("\n【原作结尾·续写直接起点，优先级最高】\n" + content[^tailCount..]);
        builder.AppendLine("\n【续写要求】从结尾的时间、地点、人物状态、最后动作/对白和未解决事件自然接续，不得重启故事或改写既有剧情。");
        return builder.ToString();
    }

    /// <summary>
    /// Imitation uses at most the first 8,000 characters, as a style sample only, and tells the
    /// model to build the story from the project's own characters and plot.
    /// </summary>
    private static string BuildImitationReferenceContext(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return string.Empty;
        var sample = content.Length <= 8000 ? content : content[..8000];
        return "【仿写风格参考样本】\n" + sample + "\n\n【仿写说明】以上仅为文风参考样本，用于学习其语言风格、叙事节奏、对话习惯和情感表达方式。\n请使用项目中【人物图谱】里的角色和【情节架构】中的剧情大纲来创作全新故事，\n不要沿用参考原文中的任何人物姓名、具体剧情或未完成事件。";
    }

    /// <summary>
    /// First stage: scan the text for up to 160 candidates and verify them through AI five at a
    /// time. If nothing is confirmed, fall back to the first 1,200 characters. Second stage: when
    /// there are at least two characters, find co-occurrence windows and extract relations. Finally
    /// save the characters, then the relations whose names resolve. The extraction flag is cleared
    /// in finally on every exit path.
    /// </summary>
    private async Task ExtractCharactersFromReferenceAsync(NovelProject project, string filePath)
    {
        lock (_extractionLock) { IsCharacterExtractionRunning = true; }
        try
        {
            Log("正在从参考原文中抽取角色信息...");
            using var scope = _services.CreateScope();
            var charSvc = scope.ServiceProvider.GetRequiredService<ICharacterService>();
            var aiEngine = scope.ServiceProvider.GetRequiredService<AIEngineManager>();

            var referenceContent = await File.ReadAllTextAsync(filePath);

            // The role and type values listed here are the ones ParseRole and the RelationshipType
            // parse later accept; other values fall back to Supporting and Other.
            const string systemPrompt = "/no_think\n" +
                "从小说候选名中筛选真实人物，删除普通词/动作词/地点/门派/称谓。只返回JSON：\n" +
                """{"characters":[{"name":"名","role":"Protagonist","gender":"性别","identity":"身份","personality":"性格","background":"背景"}],""" +
                "\"" + """relations":[{"sourceName":"A","targetName":"B","type":"Family","strength":3,"description":"关系"}]}""" +
                "\nrole: Protagonist/Deuteragonist/Antagonist/Supporting/Minor\n" +
                "type: Family/Love/Friendship/Rivalry/Mentor/Ally/Enemy/Other\n" +
                "重要：不要思考，直接输出JSON结果。如果候选不是人物，跳过它。";

            // The whole text is scanned, not just a sample; the cap only limits how many
            // candidates reach the AI.
            var candidates = ScanCharacterCandidates(referenceContent, 160);
            Log($"已完整扫描原文 {referenceContent.Length:N0} 字，发现 {candidates.Count} 个高频人物候选，正在分批交给AI核验...");

            // 分批处理候选：每批5个，逐批让AI核验
            var allCharacters = new Dictionary<string, Core.Models.Characters.Character>(StringComparer.Ordinal);
            // Relations stay as name-based tuples until the characters are saved and their Ids are
            // known.
            var allRelations = new List<(string src, string tgt, RelationshipType type, int strength, string desc, bool bi)>();

            // Batches of five: 23 candidates make 5 batches. With no candidates the count is still
            // 1, but the empty batch breaks out at once, which leads to the fallback below.
            var batchCount = Math.Max(1, (int)Math.Ceiling(candidates.Count / 5.0));
            for (int i = 0; i < batchCount; i++)
            {
                // The 2-second pause runs only between batches, so a single batch costs one
                // request and no delay.
                var batch = candidates.Skip(i * 5).Take(5).ToList();
                if (batch.Count == 0) break;

                var batchPrompt = BuildCandidateVerificationPrompt(referenceContent, batch);
                Log($"正在核验第 {i + 1}/{batchCount} 批候选（{string.Join("、", batch.Select(c => c.Name))}）...");

                var (chars, rels) = await TryExtractCharactersAsync(project.Id, aiEngine, systemPrompt, batchPrompt);
                foreach (var ch in chars)
                {
                    if (string.IsNullOrWhiteSpace(ch.Name)) continue;
                    var key = ch.Name.Trim();
                    // Duplicate names are keyed on the trimmed name, and the entry with more
                    // filled descriptive fields wins. On a tie the first one seen is kept.
                    if (!allCharacters.ContainsKey(key) || CountNonEmptyFields(ch) > CountNonEmptyFields(allCharacters[key]))
                        allCharacters[key] = ch;
                }
                foreach (var rel in rels)
                {
                    // Relations are unique by source, target and type. Direction counts, so A→B
                    // and B→A of the same type are both kept.
                    if (!allRelations.Any(r => r.src == rel.src && r.tgt == rel.tgt && r.type == rel.type))
                        allRelations.Add(rel);
                }

                // 每批之间等待，避免API速率限制
                if (i < batchCount - 1) await Task.Delay(2000);
            }

            // The fallback sends the raw opening text instead of a candidate list. Its relations
            // are added without the duplicate check.
            if (allCharacters.Count == 0)
            {
                Log("AI未确认任何候选，尝试使用原文开头 1200 字最后兜底...");
                var sample = referenceContent.Length > 1200 ? referenceContent[..1200] : referenceContent;
                var (chars, rels) = await TryExtractCharactersAsync(project.Id, aiEngine, systemPrompt, sample);
                foreach (var ch in chars)
                {
                    if (!string.IsNullOrWhiteSpace(ch.Name)) allCharacters[ch.Name.Trim()] = ch;
                }
                allRelations.AddRange(rels);
            }

            // Returning here still runs finally, so the extraction flag is reset and no characters
            // or relations are saved.
            if (allCharacters.Count == 0)
            {
                Log("参考原文中未识别到有效角色，续写将使用AI自动生成的角色。");
                return;
            }

            // 第二阶段：从原文中找角色互动段落，专门为关系提取
            if (allCharacters.Count >= 2)
            {
                // Relation extraction needs at least two confirmed characters; with one, only that
                // character is saved.
                Log("正在从原文中寻找角色互动段落，提取人物关系...");
                var characterNames = allCharacters.Keys.ToList();
                // With maxPairs 5 the search returns up to 10 pairs, which the 8-per-batch loop
                // below sends in at most two requests.
                var coOccurrences = FindCharacterCoOccurrences(referenceContent, characterNames, windowSize: 300, maxPairs: 5);
                Log($"发现 {coOccurrences.Count} 组角色互动段落，正在分批提取关系...");

                var relBatchCount = Math.Max(1, (int)Math.Ceiling(coOccurrences.Count / 8.0));
                for (int i = 0; i < relBatchCount; i++)
                {
                    var batch = coOccurrences.Skip(i * 8).Take(8).ToList();
                    if (batch.Count == 0) break;
                    Log($"正在提取第 {i + 1}/{relBatchCount} 批关系...");

                    const string relSystemPrompt = "/no_think\n" +
                        "从角色互动段落中提取人物关系。只返回JSON：\n" +
                        """{"relations":[{"sourceName":"A","targetName":"B","type":"Family","strength":3,"description":"关系"}]}""" +
                        "\ntype: Family/Love/Friendship/Rivalry/Mentor/Ally/Enemy/Other\n不要思考，直接输出JSON。";

                    var relPrompt = BuildRelationExtractionPrompt(batch);
                    // This call only wants relations, so any characters in the reply are thrown
                    // away.
                    var (_, rels) = await TryExtractCharactersAsync(project.Id, aiEngine, relSystemPrompt, relPrompt);
                    foreach (var rel in rels)
                    {
                        if (!allRelations.Any(r => r.src == rel.src && r.tgt == rel.tgt && r.type == rel.type))
                            allRelations.Add(rel);
                    }
                    if (i < relBatchCount - 1) await Task.Delay(1500);
                }
                // The number logged is the total relation count so far, including relations found
                // during candidate verification.
                Log($"关系提取完成，新增 {allRelations.Count} 条关系。");
            }

            // Characters are saved first so their Ids exist. A relation is kept only when both of
            // its names exactly match a saved character's Name; all others are dropped.
            var nameToId = new Dictionary<string, Guid>();
            foreach (var ch in allCharacters.Values)
            {
                await charSvc.CreateCharacterAsync(ch);
                nameToId[ch.Name] = ch.Id;
            }

            foreach (var rel in allRelations)
            {
                if (nameToId.TryGetValue(rel.src, out var srcId) && nameToId.TryGetValue(rel.tgt, out var tgtId))
                {
                    await charSvc.CreateRelationAsync(new Core.Models.Characters.CharacterRelation
                    {
                        ProjectId = project.Id,
                        SourceCharacterId = srcId,
                        TargetCharacterId = tgtId,
                        Type = rel.type,
                        Strength = rel.strength,
                        Description = rel.desc,
                        IsBidirectional = rel.bi
                    });
                }
            }
            Log($"从参考原文中抽取到 {allCharacters.Count} 个角色、{allRelations.Count} 条关系。续写时 AI 将沿用这些角色。");
        }
        catch (Exception ex)
        {
            Log("角色抽取过程出错（不影响项目创建）：" + ex.Message);
        }
        finally
        {
            lock (_extractionLock) { IsCharacterExtractionRunning = false; }
        }
    }

    // ========== 第一层：全文扫描候选 ==========
    // 模式：取发言/心理动词前的汉字串，以常见姓氏开头的 2-4 字后缀作为候选名
    // 只保留出现≥2次的候选，并去除普通词
    private sealed record CharacterCandidate(string Name, int Count);

    /// <summary>
    /// Takes the run of 2 to 10 CJK characters right before a speech or thought verb, strips
    /// trailing action words, then counts each 2- to 4-character suffix that begins with a surname
    /// character. Example: "张三笑道" captures "张三笑", which is stripped to "张三" and counted. Only names
    /// seen at least twice and not on the blacklist survive, ordered by count and then by ordinal
    /// name.
    /// </summary>
    private static List<CharacterCandidate> ScanCharacterCandidates(string content, int maxCandidates)
    {
        var counter = new Dictionary<string, int>(StringComparer.Ordinal);

        var speakerPatterns = new System.Text.RegularExpressions.Regex(
            "([\\p{IsCJKUnifiedIdeographs}]{2,10})(?=说道|说罢|说|问道|问|答道|答|叫道|叫|喊道|喊|笑道|笑|怒道|怒|喝道|喝|叹道|叹|心想|暗想|道)",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        foreach (System.Text.RegularExpressions.Match m in speakerPatterns.Matches(content))
        {
            var raw = StripCharacterActionSuffix(m.Groups[1].Value);
            for (int len = 2; len <= Math.Min(4, raw.Length); len++)
            {
                var name = raw[^len..];
                // Only the first character of the suffix is tested against the surname list; the
                // rest of the name is not checked here.
                var surnames = "赵钱孙李周吴郑王冯陈褚卫蒋沈韩杨朱秦尤许何吕施张孔曹严华金魏陶姜戚谢邹喻柏水窦章云苏潘葛奚范彭郎鲁韦昌马苗凤花方俞任袁柳酆鲍史唐费廉岑薛雷贺倪汤滕殷罗毕郝邬安常乐于时傅皮卞齐康伍余元卜顾孟平黄和穆萧尹姚邵湛汪祁毛禹狄米贝明臧计伏成戴谈宋茅庞熊纪舒屈项祝董梁杜阮蓝闵席季麻强贾路娄危江童颜郭梅盛林刁钟徐邱骆高夏蔡田樊胡凌霍虞万支柯昝管卢莫经房裘缪干解应宗丁宣邓郁单杭洪包诸左石崔吉龚程邢裴陆荣翁荀羊甄曲封芮羿储靳汲邴糜松井段富巫乌焦巴弓牧隗山谷车侯宓蓬全郗班仰秋仲伊宫宁仇栾暴甘钭厉戎祖武符刘景詹束龙叶幸司韶黎乔苍双闻莘党翟谭贡劳逄姬申扶堵冉宰郦雍却璩桑桂濮牛寿通边扈燕冀浦尚农温别庄晏柴瞿阎充慕连茹习宦艾鱼容向古易慎戈廖庾终暨居衡步都耿满弘匡国文寇广禄阙东欧殳沃利蔚越夔隆师巩厍聂晁勾敖融冷訾辛阚那简饶空曾毋沙乜养鞠须丰巢关蒯相查后荆红游竺权逯盖益桓公";
                if (surnames.Contains(name[0]))
                {
                    // 排除含"的/了/是/在/有"等助词的
                    var hasFunctionWord = name.Any(ch => "的了是在有与和也都就又而被把让向从给对将这那只却便才仍更已正很一不人他她它我你们".Contains(ch));
                    // Skips only this suffix length; shorter and longer suffixes of the same
                    // capture are still tried.
                    if (hasFunctionWord) continue;
                    counter[name] = counter.GetValueOrDefault(name) + 1;
                }
            }
        }

        // Sorting by name after count makes the order of tied candidates fixed, so the same text
        // always gives the same batches.
        return counter
            .Where(pair => pair.Value >= 2)
            .Where(pair => !IsBlacklistedCandidate(pair.Key))
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Take(maxCandidates)
            .Select(pair => new CharacterCandidate(pair.Key, pair.Value))
            .ToList();
    }

    // 纯描述性词黑名单：无论出现多少次都不作为角色
    private static bool IsBlacklistedCandidate(string name)
    {
        // The set is rebuilt on every call. Repeated entries in the initializer are harmless
        // because HashSet.Add returns false instead of throwing.
        var blacklist = new HashSet<string>(StringComparer.Ordinal)
        {
            "冷笑", "苦笑", "微笑", "大笑", "惨笑", "干笑", "嘿嘿", "哈哈", "嘻嘻",
            "厉声", "高声", "低声", "大声", "朗声", "连声", "齐声", "厉叫", "厉喝",
            "闻言", "忽然", "终于", "须得", "师父", "公子", "花生", "那人", "先生",
            "闻言", "冷冷", "冷然", "冷声", "冷哼", "强笑", "怒喝", "高叫", "仰天", "胡说",
            "古话", "张口", "施礼", "红着", "红袍", "文士", "华服", "终于"
        };
        if (blacklist.Contains(name)) return true;
        // 同时排除以动词/副词结尾的
        if (name.EndsWith("冷笑") || name.EndsWith("厉声") || name.EndsWith("高叫")) return true;
        return false;
    }

    // ========== 第二层：角色共现分析 ==========
    private sealed record CharacterCoOccurrence(string NameA, string NameB, string Context);

    /// <summary>
    /// Records every non-overlapping ordinal position of each name and drops names that never
    /// occur. For each pair of names it walks both sorted position lists together; positions within
    /// windowSize count as one meeting, and the context of the latest meeting is kept. Example: A
    /// at 1,000 and B at 1,200 differ by 200 ≤ 300, so the 250-character context starts at 1,000,
    /// that is 100 before the midpoint 1,100.
    /// </summary>
    private static List<CharacterCoOccurrence> FindCharacterCoOccurrences(
        string content, List<string> characterNames, int windowSize, int maxPairs)
    {
        var pairCounts = new Dictionary<string, (int Count, string Context)>(StringComparer.Ordinal);
        var indices = new Dictionary<string, List<int>>(StringComparer.Ordinal);

        foreach (var name in characterNames)
        {
            var list = new List<int>();
            int searchStart = 0;
            while (searchStart < content.Length)
            {
                int found = content.IndexOf(name, searchStart, StringComparison.Ordinal);
                if (found < 0) break;
                list.Add(found);
                searchStart = found + name.Length;
            }
            if (list.Count > 0) indices[name] = list;
        }

        var validNames = indices.Keys.ToList();
        for (int a = 0; a < validNames.Count; a++)
        {
            for (int b = a + 1; b < validNames.Count; b++)
            {
                var nameA = validNames[a];
                var nameB = validNames[b];
                var idxA = indices[nameA];
                var idxB = indices[nameB];

                int i = 0, j = 0;
                while (i < idxA.Count && j < idxB.Count)
                {
                    var diff = idxA[i] - idxB[j];
                    if (Math.Abs(diff) <= windowSize)
                    {
                        var key = $"{nameA}|{nameB}";
                        var mid = (idxA[i] + idxB[j]) / 2;
                        var ctxStart = Math.Max(0, mid - 100);
                        // Shortens the context near the end of the text so Substring never goes
                        // past the last character.
                        var ctxLen = Math.Min(250, content.Length - ctxStart);
                        var context = content.Substring(ctxStart, ctxLen).ReplaceLineEndings(" ");

                        if (pairCounts.TryGetValue(key, out var existing))
                            pairCounts[key] = (existing.Count + 1, context);
                        else
                            pairCounts[key] = (1, context);

                        // On a meeting, the pointer of the later position advances, so one
                        // occurrence can pair with several nearby occurrences of the other name.
                        // Outside the window, the earlier position advances.
                        if (diff < 0) j++; else i++;
                    }
                    else if (diff < 0) i++;
                    else j++;
                }
            }
        }

        // Pairs with the most meetings come first, and the result is capped at twice maxPairs.
        return pairCounts
            .Where(p => p.Value.Count >= 1)
            .OrderByDescending(p => p.Value.Count)
            .Take(maxPairs * 2)
            .Select(p =>
            {
                // Splits the pair key on "|" to get the two names back in their original order.
                var parts = p.Key.Split('|');
                return new CharacterCoOccurrence(parts[0], parts[1], p.Value.Context);
            })
            .ToList();
    }

    /// <summary>
    /// Numbers each pair so the model sees the two names next to their shared passage, with line
    /// breaks already flattened.
    /// </summary>
    private static string BuildRelationExtractionPrompt(List<CharacterCoOccurrence> coOccurrences)
    {
        var sb = new StringBuilder();
        sb.AppendLine("/no_think");
        sb.AppendLine("请从以下角色互动段落中提取人物关系。只返回JSON格式的relations数组：");
        for (int i = 0; i < coOccurrences.Count; i++)
        {
            var co = coOccurrences[i];
            sb.AppendLine($"\n[{i + 1}] {co.NameA} 与 {co.NameB} 的互动：{co.Context}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The trailing group repeats, so several action fragments come off the end together: "张三冷笑"
    /// becomes "张三". If less than two characters would remain, the input is returned unchanged;
    /// "大笑" stays as it is and is later removed by the blacklist.
    /// </summary>
    private static string StripCharacterActionSuffix(string value)
    {
        var stripped = System.Text.RegularExpressions.Regex.Replace(
            value,
            "(冷笑|苦笑|微笑|大笑|惨笑|干笑|嘿嘿笑|哈哈笑|嘻嘻笑|笑|说|问|答|喊|奇|心|冷|怒|叹|急|惊|淡然|从容|摆手|挥手|点头|摇头|皱眉|沉吟|忖|厉声|高声|低声|大声|朗声|连声|齐声|厉|声|叫|喝|啐|哭|含|动容|诧|赞|忙|忽|知|微苦|苦笑|喝|微微|动|失|寻思|暗|忖|大|冷然|然)+$",
            string.Empty);
        return stripped.Length >= 2 ? stripped : value;
    }

    // ========== 构建核验提示词 ==========
    // 不是让AI自由发现人物，而是逐条确认候选

    private static string BuildCandidateVerificationPrompt(string content, List<CharacterCandidate> candidates)
    {
        // For each candidate the prompt gives the name, its count, and one context window around
        // the first occurrence: up to 160 characters starting 60 before it, with line breaks
        // flattened so each context stays on one line.
        var sb = new StringBuilder();
        sb.AppendLine("/no_think");
        sb.AppendLine("请核验以下全文扫描候选。括号中是人物发言/心理描写出现次数。只输出真实人物及候选之间明确可判断的关系：");

        foreach (var c in candidates)
        {
            sb.AppendLine($"\n候选：{c.Name}（{c.Count}次）");
            // 提供该候选首次出现的上下文
            int searchStart = 0;
            for (int i = 0; i < 1; i++)
            {
                var idx = content.IndexOf(c.Name, searchStart, StringComparison.Ordinal);
                if (idx < 0) break;
                var ctxStart = Math.Max(0, idx - 60);
                var ctxLen = Math.Min(160, content.Length - ctxStart);
                sb.AppendLine($"上下文：{content.Substring(ctxStart, ctxLen).ReplaceLineEndings(" ")}");
                searchStart = idx + c.Name.Length;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Counts only the eight descriptive text fields; Name, Gender and Role are left out. Used to
    /// pick the richer of two duplicate characters.
    /// </summary>
    private static int CountNonEmptyFields(Core.Models.Characters.Character ch)
    {
        int count = 0;
        if (!string.IsNullOrWhiteSpace(ch.Identity)) count++;
        if (!string.IsNullOrWhiteSpace(ch.Personality)) count++;
        if (!string.IsNullOrWhiteSpace(ch.Background)) count++;
        if (!string.IsNullOrWhiteSpace(ch.Motivation)) count++;
        if (!string.IsNullOrWhiteSpace(ch.Goal)) count++;
        if (!string.IsNullOrWhiteSpace(ch.Appearance)) count++;
        if (!string.IsNullOrWhiteSpace(ch.Arc)) count++;
        if (!string.IsNullOrWhiteSpace(ch.DialogueStyle)) count++;
        return count;
    }

    /// <summary>
    /// Every failure path returns two empty lists after an indented log line, so callers simply
    /// merge whatever comes back. Nothing is sent when the character_design route is disabled. The
    /// low temperature of 0.2 keeps the JSON output steady.
    /// </summary>
    private async Task<(List<Core.Models.Characters.Character> chars, List<(string src, string tgt, RelationshipType type, int strength, string desc, bool bi)> rels)> TryExtractCharactersAsync(Guid projectId, AIEngineManager aiEngine, string systemPrompt, string sample)
    {
        // 人物设计路由未启用时，直接跳过人物抽取
        if (!aiEngine.IsTaskEnabled("character_design"))
        {
            Log("  ↳ 人物设计路由已设为不启用：已跳过人物抽取。");
            return ([], []);
        }
        var request = new ChatRequest
        {
            SystemPrompt = systemPrompt,
            UserPrompt = "原文片段：\n" + sample,
            Config = new AIModelConfig { Temperature = 0.2, MaxTokens = 8192 }
        };
        var response = await aiEngine.ChatAsync("character_design", request);
        if (!response.Success)
        {
            Log("  ↳ AI返回失败：" + response.Error);
            return ([], []);
        }

        var result = response.Content ?? "";
        if (string.IsNullOrWhiteSpace(result))
        {
            Log("  ↳ AI返回内容为空");
            return ([], []);
        }
        Log($"  ↳ AI返回 {result.Length} 字，尝试解析...");

        var parsed = ParseCharacterJsonFromResponse(result, projectId);
        // A reply counts as useful when it yields at least one character or one relation;
        // otherwise the batch adds nothing.
        if (parsed.chars.Count > 0 || parsed.rels.Count > 0)
        {
            Log($"  ↳ JSON解析成功：{parsed.chars.Count} 个角色，{parsed.rels.Count} 条关系");
            return parsed;
        }

        // Logs at most the first 200 characters of the reply, for diagnosis.
        Log("  ↳ AI最终答案不是有效角色JSON，本批跳过，避免把推理文字误判成人物。返回前200字：" + result[..Math.Min(200, result.Length)]);

        return ([], []);
    }

    /// <summary>
    /// Strips code fences and takes the text from the first "{" to the last "}". Missing character
    /// fields default to empty, an age of 0, or the fixed color. Relations need both names; the
    /// strength defaults to 3 and the two-way flag to false. Any exception from parsing or from
    /// reading an element falls back to pulling quoted name fields out with regular expressions.
    /// </summary>
    private static (List<Core.Models.Characters.Character> chars, List<(string src, string tgt, RelationshipType type, int strength, string desc, bool bi)> rels) ParseCharacterJsonFromResponse(string content, Guid projectId)
    {
        var characters = new List<Core.Models.Characters.Character>();
        var relations = new List<(string src, string tgt, RelationshipType type, int strength, string desc, bool bi)>();

        try
        {
            var cleaned = System.Text.RegularExpressions.Regex.Replace(content, @"```(?:json)?\s*", "").Trim('`', '\n', '\r', ' ');
            // The greedy pattern spans from the first opening brace to the last closing brace, so
            // text around the JSON is cut away.
            var match = System.Text.RegularExpressions.Regex.Match(cleaned, @"\{[\s\S]*\}");
            var json = match.Success ? match.Value : cleaned;

            // Reached only when no brace pair was found; an array is then wrapped as a characters
            // property.
            if (!json.TrimStart().StartsWith("{"))
            {
                var arrayMatch = System.Text.RegularExpressions.Regex.Match(cleaned, @"\[[\s\S]*\]");
                if (arrayMatch.Success)
                    json = "{\"characters\":" + arrayMatch.Value + "}";
            }

            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("characters", out var chars))
            {
                foreach (var el in chars.EnumerateArray())
                {
                    var ch = new Core.Models.Characters.Character
                    {
                        ProjectId = projectId,
                        Name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                        Role = ParseRole(el.TryGetProperty("role", out var r) ? r.GetString() : null),
                        Gender = el.TryGetProperty("gender", out var g) ? g.GetString() ?? "" : "",
                        Age = el.TryGetProperty("age", out var a) && a.TryGetInt32(out var ageVal) ? ageVal : 0,
                        Identity = el.TryGetProperty("identity", out var id) ? id.GetString() ?? "" : "",
                        Appearance = el.TryGetProperty("appearance", out var ap) ? ap.GetString() ?? "" : "",
                        Personality = el.TryGetProperty("personality", out var pe) ? pe.GetString() ?? "" : "",
                        MbtiType = el.TryGetProperty("mbtiType", out var mbti) ? mbti.GetString() ?? "" : "",
                        PersonalityTags = el.TryGetProperty("personalityTags", out var tags) ? tags.EnumerateArray().Select(t => t.GetString() ?? "").Where(t => !string.IsNullOrWhiteSpace(t)).ToList() : [],
                        Background = el.TryGetProperty("background", out var bg) ? bg.GetString() ?? "" : "",
                        Motivation = el.TryGetProperty("motivation", out var mo) ? mo.GetString() ?? "" : "",
                        Goal = el.TryGetProperty("goal", out var go) ? go.GetString() ?? "" : "",
                        Abilities = el.TryGetProperty("abilities", out var ab) ? ab.GetString() ?? "" : "",
                        Arc = el.TryGetProperty("arc", out var ar) ? ar.GetString() ?? "" : "",
                        DialogueStyle = el.TryGetProperty("dialogueStyle", out var ds) ? ds.GetString() ?? "" : "",
                        Catchphrase = el.TryGetProperty("catchphrase", out var cp) ? cp.GetString() ?? "" : "",
                        Color = el.TryGetProperty("color", out var co) ? co.GetString() ?? "#6366F1" : "#6366F1",
                    };
                    // Elements without a name are dropped, so a relations-only reply gives an
                    // empty character list.
                    if (!string.IsNullOrWhiteSpace(ch.Name))
                        characters.Add(ch);
                }
            }

            if (root.TryGetProperty("relations", out var rels))
            {
                foreach (var el in rels.EnumerateArray())
                {
                    var src = el.TryGetProperty("sourceName", out var s) ? s.GetString() ?? "" : "";
                    var tgt = el.TryGetProperty("targetName", out var t) ? t.GetString() ?? "" : "";
                    if (!string.IsNullOrWhiteSpace(src) && !string.IsNullOrWhiteSpace(tgt))
                    {
                        var type = el.TryGetProperty("type", out var ty) ? ty.GetString() ?? "Other" : "Other";
                        // The type is parsed ignoring case and anything unknown becomes Other; as
                        // with any Enum.TryParse, a numeric string parses to the member with that
                        // value.
                        var parsedType = Enum.TryParse<RelationshipType>(type, true, out var rt) ? rt : RelationshipType.Other;
                        relations.Add((src, tgt, parsedType,
                            el.TryGetProperty("strength", out var st) && st.TryGetInt32(out var sv) ? sv : 3,
                            el.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                            el.TryGetProperty("isBidirectional", out var bi) && bi.GetBoolean()));
                    }
                }
            }
        }
        catch (Exception)
        {
            // 终极兜底：用正则直接从 content 中抓姓名
            try
            {
                // The fallback reads only six string fields from the raw reply, with no nesting,
                // and gives no relations of its own.
                var namePattern = new System.Text.RegularExpressions.Regex("\"name\"\\s*:\\s*\"([^\"]+)\"");
                var rolePattern = new System.Text.RegularExpressions.Regex("\"role\"\\s*:\\s*\"([^\"]+)\"");
                var genderPattern = new System.Text.RegularExpressions.Regex("\"gender\"\\s*:\\s*\"([^\"]+)\"");
                var identityPattern = new System.Text.RegularExpressions.Regex("\"identity\"\\s*:\\s*\"([^\"]+)\"");
                var personalityPattern = new System.Text.RegularExpressions.Regex("\"personality\"\\s*:\\s*\"([^\"]+)\"");
                var backgroundPattern = new System.Text.RegularExpressions.Regex("\"background\"\\s*:\\s*\"([^\"]+)\"");

                var nameMatches = namePattern.Matches(content);
                var roleMatches = rolePattern.Matches(content);
                var genderMatches = genderPattern.Matches(content);
                var identityMatches = identityPattern.Matches(content);
                var personalityMatches = personalityPattern.Matches(content);
                var backgroundMatches = backgroundPattern.Matches(content);

                // Matches are paired purely by position, so the i-th role, gender or identity goes
                // with the i-th name no matter which object it came from. Missing trailing fields
                // become empty. Each fallback character gets a random six-digit hex color such as
                // "#3FA2C0".
                for (int i = 0; i < nameMatches.Count; i++)
                {
                    var name = nameMatches[i].Groups[1].Value;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        var ch = new Core.Models.Characters.Character
                        {
                            ProjectId = projectId,
                            Name = name,
                            Role = ParseRole(i < roleMatches.Count ? roleMatches[i].Groups[1].Value : null),
                            Gender = i < genderMatches.Count ? genderMatches[i].Groups[1].Value : "",
                            Identity = i < identityMatches.Count ? identityMatches[i].Groups[1].Value : "",
                            Personality = i < personalityMatches.Count ? personalityMatches[i].Groups[1].Value : "",
                            Background = i < backgroundMatches.Count ? backgroundMatches[i].Groups[1].Value : "",
                            Color = $"#{Random.Shared.Next(0x1000000):X6}"
                        };
                        characters.Add(ch);
                    }
                }
            }
            catch { }
        }
        return (characters, relations);
    }

    /// <summary>
    /// Case-insensitive. "background" is also accepted though the prompts do not offer it, and null
    /// or unknown values become Supporting.
    /// </summary>
    private static CharacterRole ParseRole(string? role) => role?.ToLowerInvariant() switch
    {
        "protagonist" => CharacterRole.Protagonist,
        "deuteragonist" => CharacterRole.Deuteragonist,
        "antagonist" => CharacterRole.Antagonist,
        "supporting" => CharacterRole.Supporting,
        "minor" => CharacterRole.Minor,
        "background" => CharacterRole.Background,
        _ => CharacterRole.Supporting
    };

    /// <summary>
    /// Opens the dialog on the selected project and saves the result.
    /// </summary>
    [RelayCommand]
    private async Task EditProject()
    {
        if (SelectedProject is null) return;
        try
        {
            var dialog = new NewProjectDialog(SelectedProject) { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() == true && dialog.Result is not null)
            {
                await _projectService.UpdateProjectAsync(dialog.Result);
                // Raising the name makes bindings on SelectedProject read it again. The setter
                // does not run, so neither OnSelectedProjectChanged nor the properties listed in
                // the attribute are raised.
                OnPropertyChanged(nameof(SelectedProject));
                Log($"项目设置已更新：{dialog.Result.Title}");
            }
        }
        catch (Exception ex)
        {
            Log($"编辑项目失败：{ex.Message}");
            MessageBox.Show($"编辑项目失败：\n{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task LoadProjects() => await LoadProjectsAsync();

    /// <summary>
    /// The next order is the highest stored order plus one: orders 1, 2 and 4 lead to chapter 5.
    /// The scope and the engine's event handlers last for the whole call, and the handlers are
    /// removed in finally. Generation runs on a worker through Task.Run; errors are only logged.
    /// </summary>
    [RelayCommand]
    private async Task GenerateNextChapter()
    {
        if (!EnsureActivated()) return;
        if (SelectedProject is null) return;
        if (IsGeneratingSingleChapter || IsAutoWriting) return;

        var projectId = SelectedProject.Id;
        IsGeneratingSingleChapter = true;
        LiveOutput = string.Empty;

        IAutoWritingEngine? autoWriting = null;
        try
        {
            using var scope = _services.CreateScope();
            autoWriting = scope.ServiceProvider.GetRequiredService<IAutoWritingEngine>();
            autoWriting.ProgressChanged += OnAutoProgressChanged;
            autoWriting.ErrorOccurred += OnAutoError;
            autoWriting.StreamingText += OnAutoStreamingText;

            var chapterSvc = scope.ServiceProvider.GetRequiredService<IChapterService>();
            var existing = await chapterSvc.GetProjectChaptersAsync(projectId);
            int nextChapterOrder = existing.Count == 0 ? 1 : existing.Max(c => c.Order) + 1;
            Log($"正在生成第 {nextChapterOrder} 章...");
            ProgressText = $"正在生成第 {nextChapterOrder} 章...";

            // Task.Run keeps the long generation off the UI thread; the engine's handlers dispatch
            // back on their own.
            var chapter = await Task.Run(() => autoWriting.GenerateChapterAsync(projectId, nextChapterOrder));

            var completedChapters = await chapterSvc.GetProjectChaptersAsync(projectId);
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // The counts are saved only if the same project is still selected, so a selection
                // change during generation does not write progress into another project.
                if (SelectedProject?.Id == projectId)
                {
                    SelectedProject.CurrentChapterCount = completedChapters.Count == 0 ? 0 : completedChapters.Max(c => c.Order);
                    SelectedProject.CurrentWordCount = completedChapters.Sum(c => c.WordCount);
                    await _projectService.UpdateProjectAsync(SelectedProject);
                }

                Log($"第 {chapter.Order} 章《{chapter.Title}》已完成（{chapter.WordCount}字）");
                await _services.GetRequiredService<ChapterViewModel>().ReloadAsync();
            }).Task.Unwrap();
        }
        catch (Exception ex)
        {
            Log($"生成失败：{ex.Message}");
        }
        finally
        {
            if (autoWriting is not null)
            {
                autoWriting.ProgressChanged -= OnAutoProgressChanged;
                autoWriting.ErrorOccurred -= OnAutoError;
                autoWriting.StreamingText -= OnAutoStreamingText;
            }
            IsGeneratingSingleChapter = false;
            await RefreshProjectProgressAsync();
        }
    }

    /// <summary>
    /// Opens the character page first so the page whose command runs is the one on screen, then
    /// waits for its AI generation command to finish.
    /// </summary>
    [RelayCommand]
    private async Task GenerateCharacters()
    {
        if (!EnsureActivated()) return;
        if (SelectedProject is null) return;
        Log("AI正在生成人物图谱...");
        NavigateToCharacters();
        await _services.GetRequiredService<CharacterViewModel>().AIGenerateCommand.ExecuteAsync(null);
        Log("人物图谱生成完成。");
    }

    [RelayCommand]
    private async Task GeneratePlot()
    {
        if (!EnsureActivated()) return;
        if (SelectedProject is null) return;
        Log("AI正在生成情节架构...");
        NavigateToPlot();
        await _services.GetRequiredService<PlotViewModel>().AIGenerateCommand.ExecuteAsync(null);
        Log("情节架构生成完成。");
    }

    /// <summary>
    /// Only opens the style page; the completed task keeps the async command signature.
    /// </summary>
    [RelayCommand]
    private async Task GenerateStyle()
    {
        if (!EnsureActivated()) return;
        if (SelectedProject is null) return;
        Log("风格设定功能在风格设定页面配置。");
        NavigateToStyle();
        await Task.CompletedTask;
    }

    /// <summary>
    /// One button both starts and stops. Stopping tells the engine to stop, cancels the token,
    /// marks the run as resumable and removes all five handlers. Starting adds the handlers before
    /// starting the engine, so no early event is missed. If the engine reports that it did not
    /// start, the flag is reset and the handlers are removed again.
    /// </summary>
    [RelayCommand]
    private async Task ToggleAutoWrite()
    {
        if (!EnsureActivated()) return;
        if (SelectedProject is null) return;

        // The engine comes from the root provider, so later calls and OnAutoWritingStopped reach
        // it the same way.
        var autoWriting = _services.GetRequiredService<IAutoWritingEngine>();
        if (IsAutoWriting)
        {
            await autoWriting.StopAutoWritingAsync();
            _autoWriteCts?.Cancel();
            IsAutoWriting = false;
            CanResumeAutoWrite = true;
            ProgressText = "已停止当前章节，可点击继续生成，从当前章节重新开始。";
            Log("已停止当前章节，下一次将从这一章重新生成。");
            autoWriting.ChapterGenerated -= OnAutoChapterGenerated;
            autoWriting.ProgressChanged -= OnAutoProgressChanged;
            autoWriting.ErrorOccurred -= OnAutoError;
            autoWriting.StreamingText -= OnAutoStreamingText;
            autoWriting.WritingStopped -= OnAutoWritingStopped;
            await RefreshProjectProgressAsync();
            return;
        }

        autoWriting.ChapterGenerated += OnAutoChapterGenerated;
        autoWriting.ProgressChanged += OnAutoProgressChanged;
        autoWriting.ErrorOccurred += OnAutoError;
        autoWriting.StreamingText += OnAutoStreamingText;
        autoWriting.WritingStopped += OnAutoWritingStopped;

        LiveOutput = string.Empty;
        _autoWriteCts = new CancellationTokenSource();
        IsAutoWriting = true;
        CanResumeAutoWrite = false;
        Log("启动自动化写作...");
        if (!await autoWriting.StartAutoWritingAsync(SelectedProject.Id, _autoWriteCts.Token))
        {
            IsAutoWriting = false;
            Log("写作引擎启动失败，可能已在运行中。");
            autoWriting.ChapterGenerated -= OnAutoChapterGenerated;
            autoWriting.ProgressChanged -= OnAutoProgressChanged;
            autoWriting.ErrorOccurred -= OnAutoError;
            autoWriting.StreamingText -= OnAutoStreamingText;
            autoWriting.WritingStopped -= OnAutoWritingStopped;
        }
    }

    /// <summary>
    /// async void because it is an event handler. After each chapter it appends a visible separator
    /// to the live output and clears the resume flag, since the run is making progress.
    /// </summary>
    private async void OnAutoChapterGenerated(int order, string title, int words)
    {
        await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            Log($"第 {order} 章《{title}》已完成（{words}字）");
            await RefreshProjectProgressAsync();
            await _services.GetRequiredService<ChapterViewModel>().ReloadAsync();
            LiveOutput += $"\n\n═══════════════════════════════\n第 {order} 章《{title}》已完成（{words}字）\n\n";
            CanResumeAutoWrite = false;
        });
    }

    /// <summary>
    /// Invoke is synchronous, so the engine waits until the UI has applied each update. A message
    /// announcing a new chapter that does not say it is finished clears the live output for that
    /// chapter.
    /// </summary>
    private void OnAutoProgressChanged(string msg, int progress, int chapter)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            ProgressText = msg;
            ProgressValue = progress;
            OnPropertyChanged(nameof(ProgressPercent));
            Log(msg);
            // 新章节开始，清空输出
            if (msg.Contains("正在生成第") && !msg.Contains("已完成"))
                LiveOutput = string.Empty;
        });
    }

    /// <summary>
    /// The "错误：" prefix is what makes PersistLogAsync save the entry at Error level.
    /// </summary>
    private void OnAutoError(string err) { Application.Current.Dispatcher.Invoke(() => Log($"错误：{err}")); }

    /// <summary>
    /// Once the text passes 50,000 characters, everything before position 40,000 is dropped.
    /// Example: at 50,010 characters the last 10,010 are kept before the new text is added.
    /// </summary>
    private void OnAutoStreamingText(int chapter, string text)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // 限制输出窗口内容长度，避免长时间运行后界面卡顿
            if (LiveOutput.Length > 50000)
            {
                LiveOutput = LiveOutput[40000..];
            }
            LiveOutput += text;
        });
    }

    /// <summary>
    /// Handles the engine's own stop: it removes all handlers and resets the flags. The resume flag
    /// is cleared here, unlike after a manual stop, because a finished run has nothing to continue.
    /// </summary>
    private async void OnAutoWritingStopped()
    {
        await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            var autoWriting = _services.GetRequiredService<IAutoWritingEngine>();
            autoWriting.ChapterGenerated -= OnAutoChapterGenerated;
            autoWriting.ProgressChanged -= OnAutoProgressChanged;
            autoWriting.ErrorOccurred -= OnAutoError;
            autoWriting.StreamingText -= OnAutoStreamingText;
            autoWriting.WritingStopped -= OnAutoWritingStopped;
            IsAutoWriting = false;
            CanResumeAutoWrite = false;
            ProgressText = "自动写作已结束。";
            Log("自动写作已结束，按钮已复位。");
            await RefreshProjectProgressAsync();
        });
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Keeps the current or preferred selection by Id; when that Id is gone, it falls back to the
    /// first project, and an empty list clears the selection. Assigning SelectedProject runs
    /// OnSelectedProjectChanged whenever the value differs, so the pages reload for the chosen
    /// project.
    /// </summary>
    private async Task LoadProjectsAsync(Guid? preferredProjectId = null)
    {
        var selectedId = preferredProjectId ?? SelectedProject?.Id;
        var items = await _projectService.GetAllProjectsAsync();
        Projects = new ObservableCollection<NovelProject>(items);
        if (!Projects.Any())
        {
            SelectedProject = null;
            return;
        }
        SelectedProject = selectedId.HasValue
            ? Projects.FirstOrDefault(p => p.Id == selectedId.Value) ?? Projects.First()
            : Projects.First();
    }

    /// <summary>
    /// The visible line carries a time-of-day stamp, while the saved entry holds the bare message.
    /// Saving is started without waiting for it.
    /// </summary>
    public void Log(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        LogOutput = string.IsNullOrEmpty(LogOutput) ? line : LogOutput + "\n" + line;
        _ = PersistLogAsync(message);
    }

    /// <summary>
    /// The entry is linked to the project selected when Log was called. Only messages starting with
    /// "错误：" get the Error level.
    /// </summary>
    private async Task PersistLogAsync(string message)
    {
        try
        {
            await _appLogService.AddLogAsync(new AppLogEntry
            {
                ProjectId = SelectedProject?.Id,
                Scope = "Main",
                Level = message.StartsWith("错误：", StringComparison.Ordinal) ? "Error" : "Info",
                Message = message,
                CreatedAt = DateTime.Now
            });
        }
        catch
        {
            // Logging must never break the main workflow.
        }
    }

    /// <summary>
    /// The default file name carries a timestamp down to seconds, and the export takes the stored
    /// entries for the selected project Id, or for null when there is no selection.
    /// </summary>
    [RelayCommand]
    private async Task ExportLogs()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出运行日志",
            Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
            FileName = $"NovelistAI_运行日志_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
        };
        if (dialog.ShowDialog() != true) return;

        var logs = await _appLogService.GetLogsAsync(SelectedProject?.Id);
        var builder = new StringBuilder();
        builder.AppendLine("NovelistAI 运行日志导出");
        builder.AppendLine($"导出时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        if (SelectedProject is not null)
            builder.AppendLine($"项目：{SelectedProject.Title} ({SelectedProject.Id})");
        builder.AppendLine();

        foreach (var log in logs)
        {
            builder.AppendLine($"[{log.CreatedAt:yyyy-MM-dd HH:mm:ss}] [{log.Level}] {log.Message}");
        }

        // Encoding.UTF8 writes a byte order mark at the start of the file.
        await File.WriteAllTextAsync(dialog.FileName, builder.ToString(), Encoding.UTF8);
        Log("运行日志已导出：" + dialog.FileName);
    }
    #endregion
}
