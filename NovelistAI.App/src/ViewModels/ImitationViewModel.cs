/*
 * Loads writing styles and turns a style and prompt into generated text, either in one call or as
 * a stream. RefreshStylesAsync merges presets with styles of the current ProjectId, sorts them and
 * keeps the prior selection where possible; it runs on construction and whenever ProjectId
 * changes. Both generate commands check the style and prompt first, then set IsGenerating, clear
 * Output and write the result or an error message into Output.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;

namespace NovelistAI.App.ViewModels;

public partial class ImitationViewModel : ObservableObject
{
    private readonly IStyleService _styleService;
    private readonly IStyleImitationService _imitationService;
    private Guid? _projectId;

    [ObservableProperty]
    private ObservableCollection<StyleSettings> _presets = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedStyle))]
    private StyleSettings? _selectedStyle;

    [ObservableProperty]
    private string _prompt = string.Empty;

    [ObservableProperty]
    private string _output = string.Empty;

    [ObservableProperty]
    private bool _isGenerating;

    public Guid? ProjectId
    {
        get => _projectId;
        set
        {
            // Skipping an unchanged value avoids a redundant reload of the style list.
            if (_projectId == value) return;
            _projectId = value;
            // Not awaited; any failure is absorbed by the catch inside RefreshStylesAsync.
            _ = RefreshStylesAsync();
        }
    }

    public bool HasSelectedStyle => SelectedStyle is not null;

    public ImitationViewModel(IStyleService styleService, IStyleImitationService imitationService)
    {
        _styleService = styleService;
        _imitationService = imitationService;
        _ = RefreshStylesAsync();
    }

    public async Task RefreshStylesAsync()
    {
        try
        {
            // Captured before the reload so the same style can be reselected from the rebuilt
            // list.
            var selectedId = SelectedStyle?.Id;
            var projectId = ProjectId;
            var presets = await _styleService.GetPresetsAsync();
            if (ProjectId != projectId) return;

            var all = new List<StyleSettings>(presets);
            if (projectId is { } id)
            {
                var projectStyles = await _styleService.GetProjectStylesAsync(id);
                if (ProjectId != projectId) return;
                foreach (var s in projectStyles)
                {
                    // Matching by Id means a project style sharing an Id with a preset is dropped
                    // and the preset is kept.
                    if (!all.Any(x => x.Id == s.Id))
                        all.Add(s);
                }
            }

            all.Sort((a, b) =>
            {
                // Operands are reversed so true sorts before false: a preset named "Zeta" comes
                // before a project style named "Alpha".
                var presetCompare = b.IsPreset.CompareTo(a.IsPreset);
                if (presetCompare != 0) return presetCompare;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            Presets = new ObservableCollection<StyleSettings>(all);
            // Falls back to the first entry when the old Id is gone, or to null when the list is
            // empty.
            SelectedStyle = all.FirstOrDefault(s => s.Id == selectedId) ?? all.FirstOrDefault();
        }
        catch
        {
            // Leave the current state intact if styles cannot be refreshed.
        }
    }

    [RelayCommand]
    private async Task Generate()
    {
        if (SelectedStyle is null)
        {
            Output = "请先选择一个文风设定。";
            return;
        }

        if (string.IsNullOrWhiteSpace(Prompt))
        {
            Output = "请输入创作提示。";
            return;
        }

        IsGenerating = true;
        Output = string.Empty;

        try
        {
            // The style Id and Prompt are read once, when the call starts.
            Output = await _imitationService.ImitateAsync(SelectedStyle.Id, Prompt);
        }
        catch (Exception ex)
        {
            Output = "生成失败：" + ex.Message;
        }
        finally
        {
            // Runs after success and failure alike, so IsGenerating never stays set.
            IsGenerating = false;
        }
    }

    [RelayCommand]
    private async Task StreamGenerate()
    {
        if (SelectedStyle is null)
        {
            Output = "请先选择一个文风设定。";
            return;
        }

        if (string.IsNullOrWhiteSpace(Prompt))
        {
            Output = "请输入创作提示。";
            return;
        }

        IsGenerating = true;
        Output = string.Empty;

        try
        {
            var sb = new StringBuilder();
            await foreach (var chunk in _imitationService.StreamImitateAsync(SelectedStyle.Id, Prompt))
            {
                sb.Append(chunk);
                // The whole accumulated text is reassigned on each chunk, so Output raises change
                // notification every time.
                Output = sb.ToString();
            }
        }
        catch (Exception ex)
        {
            // Any text streamed before the failure is replaced by the error message.
            Output = "生成失败：" + ex.Message;
        }
        finally
        {
            IsGenerating = false;
        }
    }

    [RelayCommand]
    private void ClearOutput()
    {
        Output = string.Empty;
    }
}
