/*
 * Holds the style editor's state for one project. A service supplies the presets, the project's
 * stored style and the prompt text built from a style. Setting ProjectId starts a load that
 * replaces the preset list and then either adopts the stored style or starts a blank one tied to
 * the project. StyleExists is set by loading and by the first save, and it decides whether Save
 * updates or creates the record. The preview text is rebuilt from CurrentStyle after a load that
 * finds a style, after each save, and by the preview and preset commands, while the many list
 * properties feed the choice controls.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovelistAI.Core;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;

namespace NovelistAI.App.ViewModels;

public partial class StyleViewModel : ObservableObject
{
    private readonly IStyleService _styleService;
    /// <summary>
    /// Backing value for ProjectId. It is written without a change notification, so views bound to
    /// ProjectId are not told when it changes.
    /// </summary>
    private Guid? _projectId;

    [ObservableProperty]
    private ObservableCollection<StyleSettings> _presets = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStyle))]
    private StyleSettings _currentStyle = new();

    /// <summary>
    /// True once the service is known to hold a style for the current project. Save reads it to
    /// choose update over create.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStyle))]
    private bool _styleExists;

    [ObservableProperty]
    private string _systemPromptPreview = string.Empty;

    public Guid? ProjectId
    {
        get => _projectId;
        set
        {
            _projectId = value;
            // The load task is discarded, so the setter returns before presets and style arrive,
            // and the bound properties change later as each awaited result lands.
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// CurrentStyle starts as a new instance, so this is true unless CurrentStyle is set to null.
    /// Both source properties re-raise it when they change.
    /// </summary>
    public bool HasStyle => StyleExists || CurrentStyle != null;

    /// <summary>
    /// Each of these getters builds a fresh list on every read, pairing each key from EnumDisplay
    /// with its display value as an EnumItem.
    /// </summary>
    public List<EnumItem> TextRatios => EnumDisplay.GetItems<TextRatio>(EnumDisplay.TextRatioNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> VocabularyDifficulties => EnumDisplay.GetItems<VocabularyDifficulty>(EnumDisplay.VocabNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> RhetoricDensities => EnumDisplay.GetItems<RhetoricDensity>(EnumDisplay.RhetoricNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> NarrativePOVs => EnumDisplay.GetItems<NarrativePOV>(EnumDisplay.POVNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> NarrativeTimelines => EnumDisplay.GetItems<NarrativeTimeline>(EnumDisplay.TimelineNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> NarrativePacings => EnumDisplay.GetItems<NarrativePacing>(EnumDisplay.PacingNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> InfoRevealStrategies => EnumDisplay.GetItems<InfoRevealStrategy>(EnumDisplay.InfoRevealNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> SuspenseStrategies => EnumDisplay.GetItems<SuspenseStrategy>(EnumDisplay.SuspenseNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> DescriptionDepths => EnumDisplay.GetItems<DescriptionDepth>(EnumDisplay.DescriptionDepthNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> PsychologicalDepths => EnumDisplay.GetItems<PsychologicalDepth>(EnumDisplay.PsychDepthNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> ActionDescriptions => EnumDisplay.GetItems<ActionDescription>(EnumDisplay.ActionNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> AppearanceDescriptions => EnumDisplay.GetItems<AppearanceDescription>(EnumDisplay.AppearanceNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> SceneTransitions => EnumDisplay.GetItems<SceneTransition>(EnumDisplay.SceneTransitionNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> SentenceLengths => EnumDisplay.GetItems<SentenceLength>(EnumDisplay.SentenceLengthNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> SentenceRhythms => EnumDisplay.GetItems<SentenceRhythm>(EnumDisplay.RhythmNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> ParagraphLengths => EnumDisplay.GetItems<ParagraphLength>(EnumDisplay.ParagraphNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> PunctuationStyles => EnumDisplay.GetItems<PunctuationStyle>(EnumDisplay.PunctuationNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> EmotionCurves => EnumDisplay.GetItems<EmotionCurve>(EnumDisplay.EmotionCurveNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> EmotionIntensities => EnumDisplay.GetItems<EmotionIntensity>(EnumDisplay.EmotionIntensityNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> EmotionPaces => EnumDisplay.GetItems<EmotionPace>(EnumDisplay.EmotionPaceNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> AgeRatings => EnumDisplay.GetItems<AgeRating>(EnumDisplay.AgeRatingNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> ViolenceLevels => EnumDisplay.GetItems<ViolenceLevel>(EnumDisplay.ViolenceNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> RomanceLevels => EnumDisplay.GetItems<RomanceLevel>(EnumDisplay.RomanceLevelNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();
    public List<EnumItem> HorrorLevels => EnumDisplay.GetItems<HorrorLevel>(EnumDisplay.HorrorNames).Select(kv => new EnumItem(kv.Key, kv.Value)).ToList();

    public StyleViewModel(IStyleService styleService)
    {
        _styleService = styleService;
        // ProjectId is still null at this point, so this first load fills only the presets.
        _ = LoadAsync();
    }

    [RelayCommand]
    public async Task Load()
    {
        // Unlike the constructor and the ProjectId setter, this awaits the load, so the generated
        // command stays running until presets and style are in.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var projectId = ProjectId;
        var presets = await _styleService.GetPresetsAsync();
        if (ProjectId != projectId) return;
        // A new collection replaces the old one, so the generated Presets property raises a change
        // and bound lists rebind.
        Presets = new ObservableCollection<StyleSettings>(presets);

        // With no project set, CurrentStyle is left as it was.
        if (ProjectId.HasValue)
        {
            var style = await _styleService.GetProjectStyleAsync(ProjectId.Value);
            if (ProjectId != projectId) return;
            if (style != null)
            {
                CurrentStyle = style;
                StyleExists = true;
                RefreshPreview();
            }
            else
            {
                // 没有找到文风，创建一个新的（带 ProjectId）
                CurrentStyle = new StyleSettings { ProjectId = ProjectId };
                // For example, a project with nothing stored gets a blank style carrying its id
                // and StyleExists false, so its first Save takes the create path.
                StyleExists = false;
            }
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        if (ProjectId == null)
            return;

        // A preset picked from the list is CurrentStyle itself; it is stored as the project's own
        // copy, under the id of the project's stored style if there is one, and the preset stays.
        if (CurrentStyle.IsPreset)
        {
            var copy = JsonSerializer.Deserialize<StyleSettings>(JsonSerializer.Serialize(CurrentStyle))!;
            copy.Id = (await _styleService.GetProjectStyleAsync(ProjectId.Value))?.Id ?? Guid.NewGuid();
            copy.IsPreset = false;
            CurrentStyle = copy;
        }

        // Ties the saved record to the current project, whatever id CurrentStyle held before.
        CurrentStyle.ProjectId = ProjectId;

        if (StyleExists)
        {
            await _styleService.UpdateStyleAsync(CurrentStyle);
        }
        else
        {
            await _styleService.CreateStyleAsync(CurrentStyle);
            // After the first create, later saves take the update path.
            StyleExists = true;
        }

        RefreshPreview();
    }

    [RelayCommand]
    private async Task SaveAsPreset()
    {
        var dialog = new Views.InputDialog("保存为预设", "请输入预设名称：", CurrentStyle.Name);
        // ShowDialog returns a nullable bool. Only an explicit true with a non-blank name saves,
        // so a cancel or an empty name does nothing.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
        {
            await _styleService.SaveAsPresetAsync(CurrentStyle, dialog.InputText);
            // Reloads only the preset list, so unsaved edits in CurrentStyle stay. Replacing the list
            // can clear the preset box's selection, which is bound to CurrentStyle, so it is put back.
            var current = CurrentStyle;
            Presets = new ObservableCollection<StyleSettings>(await _styleService.GetPresetsAsync());
            CurrentStyle = current;
        }
    }

    [RelayCommand]
    private void ApplyPreset()
    {
        // Rebuilds the preview from whatever CurrentStyle holds now.
        RefreshPreview();
    }

    [RelayCommand]
    private void UpdatePreview()
    {
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        // The text is built once per call, so later edits to CurrentStyle show only after one of
        // the refreshing paths runs again.
        SystemPromptPreview = _styleService.BuildSystemPrompt(CurrentStyle);
    }
}
