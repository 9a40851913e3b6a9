/*
 * Collects the settings for a novel project in a modal window and returns them as a NovelProject
 * through Result when the user confirms. The constructor fills the genre, length, mode and
 * imitation-source lists and starts loading style presets without waiting. It then either copies
 * an existing project into the controls or applies new-project defaults. Changing the length
 * rewrites the three word and chapter targets, and changing the mode or source switches which
 * reference panel is visible. On confirm the inputs are checked, then the existing project is
 * updated in place or a new one is built, and the window closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.Core;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;

namespace NovelistAI.App.Views;

/// <summary>
/// 新建项目对话框
/// </summary>
public partial class NewProjectDialog : Window
{
    /// <summary>
    /// Set once from whether a project was passed in. On confirm it decides between updating Result
    /// in place and building a new project.
    /// </summary>
    private readonly bool _isEditMode;
    private readonly IStyleService _styleService;

    /// <summary>
    /// In edit mode this holds the passed-in project from the start, so it is non-null even after
    /// Cancel. In create mode it stays null until Create succeeds.
    /// </summary>
    public NovelProject? Result { get; private set; }
    /// <summary>
    /// Filled only by the reference-file browse button. The dialog never reads the file; it only
    /// returns the chosen path.
    /// </summary>
    public string? ImitationReferenceFilePath { get; private set; }
    public string? StyleJsonFilePath { get; private set; }
    /// <summary>
    /// Seeded from the edited project and overwritten on confirm with the StylePresetId written to
    /// Result. LoadPresetsAsync uses it to preselect a preset.
    /// </summary>
    public Guid? SelectedStylePresetId { get; private set; }

    public NewProjectDialog() : this(null) { }

    public NewProjectDialog(NovelProject? existingProject)
    {
        InitializeComponent();
        // Resolved from the application's service provider. GetRequiredService throws if
        // IStyleService is not registered.
        _styleService = App.Services.GetRequiredService<IStyleService>();
        _isEditMode = existingProject is not null;
        if (_isEditMode)
            Title = "编辑项目设置";

        // 填充题材下拉
        GenreBox.ItemsSource = EnumDisplay.GetItems<NovelGenre>(EnumDisplay.GenreNames);
        GenreBox.DisplayMemberPath = "Value";
        GenreBox.SelectedValuePath = "Key";

        // 填充篇幅下拉
        LengthBox.ItemsSource = EnumDisplay.GetItems<NovelLength>(EnumDisplay.LengthNames);
        LengthBox.DisplayMemberPath = "Value";
        LengthBox.SelectedValuePath = "Key";
        // The handlers are attached before any selection is made, so the selections set below
        // already run ApplyLengthDefaults and the visibility update.
        LengthBox.SelectionChanged += LengthBox_SelectionChanged;

        // 填充创作模式下拉
        ModeBox.ItemsSource = EnumDisplay.GetItems<CreationMode>(EnumDisplay.ModeNames);
        ModeBox.DisplayMemberPath = "Value";
        ModeBox.SelectedValuePath = "Key";
        ModeBox.SelectionChanged += ModeBox_SelectionChanged;

        ImitationSourceBox.ItemsSource = new[]
        {
            new ImitationSourceOption(ImitationSource.ReferenceText, "参考原文自动拆书（推荐）"),
            new ImitationSourceOption(ImitationSource.ExistingPreset, "套用已有文风预设"),
            new ImitationSourceOption(ImitationSource.StyleJsonFile, "导入拆书生成的文风 JSON")
        };
        ImitationSourceBox.DisplayMemberPath = "Label";
        ImitationSourceBox.SelectedValuePath = "Source";
        // Reference text is preselected, so imitation or continuation mode shows the
        // reference-file panel first.
        ImitationSourceBox.SelectedValue = ImitationSource.ReferenceText;

        // Started without awaiting, so the window opens at once and the preset list fills in when
        // the service call completes.
        _ = LoadPresetsAsync();

        if (existingProject is not null)
        {
            TitleBox.Text = existingProject.Title;
            AuthorBox.Text = existingProject.Author;
            DescBox.Text = existingProject.Description;
            PromptBox.Text = existingProject.WritingPrompt;
            GenreBox.SelectedValue = existingProject.Genre;
            // Selecting the length fires LengthBox_SelectionChanged, which overwrites the three
            // target boxes with length defaults. The stored targets are written on the next lines,
            // after that, so they win.
            LengthBox.SelectedValue = existingProject.Length;
            ModeBox.SelectedValue = existingProject.Mode;
            TargetWordsBox.Text = existingProject.TargetWordCount.ToString();
            TargetChaptersBox.Text = existingProject.TargetChapterCount.ToString();
            WordsPerChapterBox.Text = existingProject.WordsPerChapter.ToString();
            SelectedStylePresetId = existingProject.StylePresetId;
            SetHumanizationSelection(existingProject.HumanizationLevel);
            Result = existingProject;
        }
        else
        {
            GenreBox.SelectedIndex = 0;
            LengthBox.SelectedIndex = 1; // 默认中篇
            ModeBox.SelectedIndex = 0;   // 原创
            HumanizationBox.SelectedIndex = 0; // 不启用
            // Repeats what the change to index 1 already did, so the targets are filled even if no
            // SelectionChanged fires.
            ApplyLengthDefaults();
        }

        // Runs once explicitly so the panels match the initial mode and source even when no
        // selection event changes them.
        UpdateImitationOptionsVisibility();
    }

    private async Task LoadPresetsAsync()
    {
        // The continuation resumes on the UI thread's context, so the combo box can be set
        // directly afterwards.
        var presets = await _styleService.GetPresetsAsync();
        PresetBox.ItemsSource = presets;
        if (SelectedStylePresetId.HasValue)
        {
            // FirstOrDefault yields null when the saved id is no longer among the presets, and the
            // next check treats that as no selection.
            PresetBox.SelectedItem = presets.FirstOrDefault(p => p.Id == SelectedStylePresetId.Value);
        }

        if (PresetBox.SelectedItem is null && presets.Count > 0)
        {
            // Falls back to the first preset, so a preset is selected whenever at least one
            // exists. An empty list leaves nothing selected.
            PresetBox.SelectedIndex = 0;
        }
    }

    private void LengthBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApplyLengthDefaults();
    }

    private void ModeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateImitationOptionsVisibility();
    }

    private void ImitationSourceBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateImitationOptionsVisibility();
    }

    private void UpdateImitationOptionsVisibility()
    {
        // A missing mode selection casts to null, and GetValueOrDefault turns it into the enum's
        // zero value. A missing source counts as reference text.
        var mode = (ModeBox.SelectedValue as CreationMode?).GetValueOrDefault();
        var requiresReferenceMode = mode is CreationMode.Imitation or CreationMode.Continuation;
        var selectedSource = (ImitationSourceBox.SelectedValue as ImitationSource?) ?? ImitationSource.ReferenceText;

        // The options block shows only for imitation and continuation, and inside it exactly one
        // of the three panels below matches the source. For example, continuation with
        // ExistingPreset shows only PresetPanel.
        ImitationOptionsBorder.Visibility = requiresReferenceMode ? Visibility.Visible : Visibility.Collapsed;
        ReferenceModeHintText.Text = mode switch
        {
            CreationMode.Imitation => "仿写建议优先参考原文自动拆书，能同时抽取文风、节奏和叙事习惯。",
            CreationMode.Continuation => "续写同样需要稳定的文风与叙事习惯。建议提供原作正文或对应文风 JSON，避免续写腔调跳变。",
            _ => string.Empty
        };
        ReferenceFilePanel.Visibility = requiresReferenceMode && selectedSource == ImitationSource.ReferenceText
            ? Visibility.Visible
            : Visibility.Collapsed;
        PresetPanel.Visibility = requiresReferenceMode && selectedSource == ImitationSource.ExistingPreset
            ? Visibility.Visible
            : Visibility.Collapsed;
        StyleJsonPanel.Visibility = requiresReferenceMode && selectedSource == ImitationSource.StyleJsonFile
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void BrowseReferenceFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "文本文件|*.txt;*.md|所有文件|*.*",
            Title = "选择仿写参考原文"
        };

        if (dialog.ShowDialog() == true)
        {
            // The path is kept in the property and in the text box. Validation on confirm checks
            // the text box.
            ImitationReferenceFilePath = dialog.FileName;
            ReferenceFileBox.Text = dialog.FileName;
        }
    }

    private void BrowseStyleJsonButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON文件|*.json|所有文件|*.*",
            Title = "选择文风 JSON 文件"
        };

        if (dialog.ShowDialog() == true)
        {
            StyleJsonFilePath = dialog.FileName;
            StyleJsonFileBox.Text = dialog.FileName;
        }
    }

    /// <summary>根据选择的篇幅自动填充字数和章数默认值</summary>
    private void ApplyLengthDefaults()
    {
        // Each length change replaces whatever targets the user typed, so edits to the three boxes
        // must come after the length is chosen.
        var selectedLength = (LengthBox.SelectedValue as NovelLength?) ?? NovelLength.Medium;
        if (!EnumDisplay.LengthDefaults.TryGetValue(selectedLength, out var defs))
        {
            defs = (60000, 30, 2000);
        }

        TargetWordsBox.Text = defs.totalWords.ToString();
        TargetChaptersBox.Text = defs.chapterCount.ToString();
        WordsPerChapterBox.Text = defs.wordsPerChapter.ToString();
    }

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        // The title is the only field required in every mode, and a whitespace-only title is
        // rejected.
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
        {
            MessageBox.Show("请输入小说标题。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var mode = (ModeBox.SelectedValue as CreationMode?).GetValueOrDefault();
        var requiresReferenceMode = mode is CreationMode.Imitation or CreationMode.Continuation;
        if (requiresReferenceMode)
        {
            // Each source is checked only against its own control, so a file picked under another
            // source does not satisfy this one.
            var selectedSource = (ImitationSourceBox.SelectedValue as ImitationSource?) ?? ImitationSource.ReferenceText;
            if (selectedSource == ImitationSource.ReferenceText && string.IsNullOrWhiteSpace(ReferenceFileBox.Text))
            {
                MessageBox.Show($"{GetModeDisplayName(mode)}模式下请先选择参考原文文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Passes whenever any StyleSettings item is selected. Because LoadPresetsAsync
            // preselects the first preset, this fails only when the list is empty or not yet
            // loaded.
            if (selectedSource == ImitationSource.ExistingPreset && PresetBox.SelectedItem is not StyleSettings)
            {
                MessageBox.Show($"{GetModeDisplayName(mode)}模式下请先选择一个文风预设。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (selectedSource == ImitationSource.StyleJsonFile && string.IsNullOrWhiteSpace(StyleJsonFileBox.Text))
            {
                MessageBox.Show($"{GetModeDisplayName(mode)}模式下请先选择文风 JSON 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the chosen source's file is returned, so a file picked before switching to
            // another source does not override it in the caller's style setup.
            if (selectedSource != ImitationSource.ReferenceText) ImitationReferenceFilePath = null;
            if (selectedSource != ImitationSource.StyleJsonFile) StyleJsonFilePath = null;
        }

        // Edit mode writes into the existing object instead of replacing it, so any references the
        // caller already holds see the new settings.
        if (_isEditMode && Result is not null)
        {
            // 编辑模式：只更新设置字段，保留已有大纲和章节
            Result.Title = TitleBox.Text.Trim();
            Result.Author = AuthorBox.Text.Trim();
            Result.Description = DescBox.Text.Trim();
            Result.WritingPrompt = PromptBox.Text.Trim();
            Result.Genre = (GenreBox.SelectedValue as NovelGenre?) ?? NovelGenre.Other;
            Result.Length = (LengthBox.SelectedValue as NovelLength?) ?? NovelLength.Medium;
            Result.Mode = mode;
            // Empty or non-numeric text falls back to fixed values: "abc" gives 50000 words, 30
            // chapters and 2500 words per chapter. Parsed values are taken as they are, so zero or
            // negative numbers pass through.
            Result.TargetWordCount = int.TryParse(TargetWordsBox.Text, out var w) ? w : 50000;
            Result.TargetChapterCount = int.TryParse(TargetChaptersBox.Text, out var c) ? c : 30;
            Result.WordsPerChapter = int.TryParse(WordsPerChapterBox.Text, out var pc) ? pc : 2500;
            // Imitation and continuation take the selected preset's id when the preset source is
            // chosen and keep the stored id under the other sources; all other modes set it to null.
            Result.StylePresetId = requiresReferenceMode && (ImitationSourceBox.SelectedValue as ImitationSource?) == ImitationSource.ExistingPreset && PresetBox.SelectedItem is StyleSettings preset ? preset.Id : requiresReferenceMode ? Result.StylePresetId : null;
            Result.HumanizationLevel = GetHumanizationSelection();
        }
        else
        {
            // 新建模式：创建全新项目
            Result = new NovelProject
            {
                Title = TitleBox.Text.Trim(),
                Author = AuthorBox.Text.Trim(),
                Description = DescBox.Text.Trim(),
                WritingPrompt = PromptBox.Text.Trim(),
                Genre = (GenreBox.SelectedValue as NovelGenre?) ?? NovelGenre.Other,
                Length = (LengthBox.SelectedValue as NovelLength?) ?? NovelLength.Medium,
                Mode = mode,
                TargetWordCount = int.TryParse(TargetWordsBox.Text, out var w) ? w : 50000,
                TargetChapterCount = int.TryParse(TargetChaptersBox.Text, out var c) ? c : 30,
                WordsPerChapter = int.TryParse(WordsPerChapterBox.Text, out var pc) ? pc : 2500,
                Status = ProjectStatus.Planning,
                StylePresetId = requiresReferenceMode && (ImitationSourceBox.SelectedValue as ImitationSource?) == ImitationSource.ExistingPreset && PresetBox.SelectedItem is StyleSettings preset ? preset.Id : null,
                HumanizationLevel = GetHumanizationSelection()
            };
        }

        // Copies the stored preset id to the dialog's property for callers. Setting DialogResult
        // then closes the window.
        SelectedStylePresetId = Result.StylePresetId;
        DialogResult = true;
    }

    private static string GetModeDisplayName(CreationMode mode) => mode switch
    {
        CreationMode.Imitation => "仿写",
        CreationMode.Continuation => "续写",
        _ => "当前"
    };

    /// <summary>获取人性化选择</summary>
    private HumanizationLevel GetHumanizationSelection()
    {
        // Levels are stored as string Tags on ComboBoxItem entries. A Tag of "2" becomes
        // (HumanizationLevel)2, and anything unparsable yields None.
        if (HumanizationBox.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string tagValue)
        {
            if (int.TryParse(tagValue, out int level))
                return (HumanizationLevel)level;
        }
        return HumanizationLevel.None;
    }

    /// <summary>设置人性化选择状态</summary>
    private void SetHumanizationSelection(HumanizationLevel level)
    {
        // Selects the first item whose numeric Tag equals the level. If none matches, the first
        // item is selected instead.
        foreach (object entry in HumanizationBox.Items)
        {
            if (entry is not System.Windows.Controls.ComboBoxItem item)
                continue;
            string? tag = item.Tag as string;
            if (tag != null && int.TryParse(tag, out int value) && (HumanizationLevel)value == level)
            {
                HumanizationBox.SelectedItem = item;
                return;
            }
        }

        HumanizationBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Both buttons close the window with DialogResult false and leave Result untouched.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void CloseButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Items of ImitationSourceBox: Label is displayed and Source is the selected value, through
    /// the paths set in the constructor.
    /// </summary>
    private sealed class ImitationSourceOption
    {
        public ImitationSourceOption(ImitationSource source, string label)
        {
            Source = source;
            Label = label;
        }

        public ImitationSource Source { get; }
        public string Label { get; }
    }

    /// <summary>
    /// Local to the dialog. It only picks which input panel is shown and validated, and it is never
    /// stored on the project.
    /// </summary>
    private enum ImitationSource
    {
        ReferenceText,
        ExistingPreset,
        StyleJsonFile
    }
}
