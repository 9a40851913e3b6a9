/*
 * Holds one project's plot stages and foreshadowing clues for the plot screen and sends every edit
 * straight to IPlotService. Setting ProjectId starts a reload that replaces both collections. The
 * add, delete, save and resolve commands call the service first and then copy the change into the
 * in-memory list or selection. AI generation reports its progress through GenerateStatus and then
 * reloads so the generated nodes appear.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.Core;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.Plot;
using NovelistAI.Core.Services;

namespace NovelistAI.App.ViewModels;

public partial class PlotViewModel : ObservableObject
{
    private readonly IPlotService _plotService;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Backing field kept apart from the property so that setting ProjectId can trigger a reload.
    /// </summary>
    private Guid? _projectId;

    [ObservableProperty] private ObservableCollection<PlotNode> _plotNodes = new();
    [ObservableProperty] private ObservableCollection<Foreshadowing> _foreshadowings = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelectedNode))] private PlotNode? _selectedNode;
    [ObservableProperty] private Foreshadowing? _selectedForeshadowing;
    [ObservableProperty] private bool _isGenerating;
    [ObservableProperty] private string _generateStatus = string.Empty;

    public Guid? ProjectId
    {
        get => _projectId;
        // The reload is not awaited, so the setter returns before any data arrives. Errors from
        // the service calls end up in GenerateStatus.
        set { _projectId = value; _ = LoadAsync(); }
    }

    public bool HasSelectedNode => SelectedNode != null;

    public List<KeyValuePair<PlotNodeType, string>> PlotNodeTypes =>
        EnumDisplay.GetItems(EnumDisplay.PlotNodeTypeNames);

    public PlotViewModel(IPlotService plotService, IServiceProvider services)
    {
        _plotService = plotService;
        _services = services;
    }

    [RelayCommand]
    public async Task Load()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // With no project, both lists are emptied in place rather than replaced, and the status
        // text is left unchanged.
        if (ProjectId == null) { PlotNodes.Clear(); Foreshadowings.Clear(); return; }
        // A load overtaken by a project switch stops, so an older load finishing last cannot
        // overwrite the newer project's lists.
        var projectId = ProjectId;
        try
        {
            var nodes = await _plotService.GetProjectPlotNodesAsync(projectId.Value);
            if (ProjectId != projectId) return;
            // Assigning a new collection raises a property change, so bound lists rebind to the
            // fresh data.
            PlotNodes = new ObservableCollection<PlotNode>(nodes);

            var fs = await _plotService.GetProjectForeshadowingsAsync(projectId.Value);
            if (ProjectId != projectId) return;
            Foreshadowings = new ObservableCollection<Foreshadowing>(fs);

            GenerateStatus = $"已加载 {nodes.Count} 个情节节点，{fs.Count} 个伏笔。";
        }
        catch (Exception ex) { GenerateStatus = $"加载数据失败：{ex.Message}"; }
    }

    [RelayCommand]
    private async Task AddNode()
    {
        if (ProjectId == null) return;
        // Order is one past the current count; for example, with 3 nodes listed the new node gets
        // Order 4. The node is stored before it is listed and selected.
        var node = new PlotNode { ProjectId = ProjectId.Value, Title = "新情节节点", Summary = string.Empty, Type = PlotNodeType.Scene, Order = PlotNodes.Count + 1, StartChapter = 1, EndChapter = 5 };
        await _plotService.CreatePlotNodeAsync(node);
        PlotNodes.Add(node);
        SelectedNode = node;
    }

    [RelayCommand]
    private async Task DeleteNode()
    {
        if (SelectedNode == null) return;
        await _plotService.DeletePlotNodeAsync(SelectedNode.Id);
        PlotNodes.Remove(SelectedNode);
        SelectedNode = null;
    }

    [RelayCommand]
    private async Task SaveNode()
    {
        if (SelectedNode == null) return;
        await _plotService.UpdatePlotNodeAsync(SelectedNode);
    }

    [RelayCommand]
    private async Task AddForeshadowing()
    {
        if (ProjectId == null) return;
        var f = new Foreshadowing { ProjectId = ProjectId.Value, Content = "新伏笔", SetInChapter = 1 };
        await _plotService.CreateForeshadowingAsync(f);
        Foreshadowings.Add(f);
        SelectedForeshadowing = f;
    }

    [RelayCommand]
    private async Task ResolveForeshadowing()
    {
        if (SelectedForeshadowing == null) return;
        // The flag is set on the selected object itself, and that same object is then passed to
        // the update call.
        SelectedForeshadowing.IsResolved = true;
        await _plotService.UpdateForeshadowingAsync(SelectedForeshadowing);
    }

    [RelayCommand]
    private async Task AIGenerate()
    {
        if (ProjectId == null) return;
        IsGenerating = true;
        GenerateStatus = "AI正在生成情节架构...";
        try
        {
            // Each run gets its own scope, so it resolves its own IAIOutlineService instance,
            // which is disposed when the try block exits.
            using var scope = _services.CreateScope();
            var ai = scope.ServiceProvider.GetRequiredService<IAIOutlineService>();
            // Dispatcher.Invoke runs the assignment on the UI thread, so progress raised on
            // another thread can still update the bound status.
            ai.ProgressChanged += msg => System.Windows.Application.Current.Dispatcher.Invoke(() => GenerateStatus = msg);
            await ai.GeneratePlotAsync(ProjectId.Value);
            // The reload pulls in what the AI stored; its count message is then overwritten by the
            // completion text.
            await LoadAsync();
            GenerateStatus = "情节架构生成完成！";
        }
        catch (Exception ex) { GenerateStatus = $"生成失败：{ex.Message}"; }
        finally { IsGenerating = false; }
    }
}
