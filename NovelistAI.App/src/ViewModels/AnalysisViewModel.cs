/*
 * Drives the book analysis screen. Text comes from a chosen file or is pasted into BookContent.
 * Analyze sends it to the analysis service, stores the report and shows the system prompt built
 * from the derived style settings, and SaveStyle writes those settings to a JSON file. Saving
 * needs a report from a finished analysis, and ClearAll resets every field so the screen starts
 * empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NovelistAI.Core.Models.Analysis;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;
using System.IO;
using System.Text.Json;

namespace NovelistAI.App.ViewModels;

/// <summary>
/// 书籍分析ViewModel
/// </summary>
public partial class AnalysisViewModel : ObservableObject
{
    private readonly IBookAnalysisService _analysisService;
    private readonly IStyleService _styleService;

    [ObservableProperty]
    private string _bookContent = string.Empty;

    [ObservableProperty]
    private string _filePath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReport))]
    private BookAnalysisReport? _report;

    [ObservableProperty]
    private bool _isAnalyzing;

    [ObservableProperty]
    private string _analysisProgress = string.Empty;

    [ObservableProperty]
    private string _stylePreview = string.Empty;

    public bool HasReport => Report != null;

    public AnalysisViewModel(IBookAnalysisService analysisService, IStyleService styleService)
    {
        _analysisService = analysisService;
        _styleService = styleService;
    }

    [RelayCommand]
    private void BrowseFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "文本文件|*.txt|所有文件|*.*",
            Title = "选择要分析的书籍文件"
        };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                // The whole file is read at once. On failure the message goes to AnalysisProgress
                // and BookContent and FilePath keep their earlier values.
                BookContent = File.ReadAllText(dialog.FileName);
                FilePath = dialog.FileName;
                AnalysisProgress = $"已加载文件：{Path.GetFileName(FilePath)}（{BookContent.Length}字符）";
            }
            catch (Exception ex)
            {
                AnalysisProgress = $"加载失败：{ex.Message}";
            }
        }
    }

    [RelayCommand]
    private async Task Analyze()
    {
        // Whitespace-only text counts as empty and is never sent to the service.
        if (string.IsNullOrWhiteSpace(BookContent))
        {
            AnalysisProgress = "请先加载或粘贴书籍内容。";
            return;
        }

        // The finally block resets IsAnalyzing on both success and failure.
        IsAnalyzing = true;
        AnalysisProgress = "正在分析...";

        try
        {
            Report = await _analysisService.AnalyzeBookAsync(BookContent);
            AnalysisProgress = $"分析完成！生成时间：{Report.AnalyzedAt:HH:mm:ss}";

            // The style settings are not kept; only their prompt text is shown, and SaveStyle asks
            // the service for them again from the same report.
            var generatedStyle = await _analysisService.GenerateStyleSettingsFromAnalysisAsync(Report);
            StylePreview = _styleService.BuildSystemPrompt(generatedStyle);
        }
        catch (Exception ex)
        {
            AnalysisProgress = $"分析失败：{ex.Message}";
        }
        finally
        {
            IsAnalyzing = false;
        }
    }

    [RelayCommand]
    private async Task SaveStyle()
    {
        // Report is set only by Analyze, so saving does nothing when no analysis has finished or
        // after ClearAll.
        if (Report == null) return;

        try
        {
            var style = await _analysisService.GenerateStyleSettingsFromAnalysisAsync(Report);
            var dialog = new SaveFileDialog
            {
                Filter = "JSON文件|*.json|所有文件|*.*",
                Title = "保存文风设定",
                FileName = "style_" + Report.Title + ".json"
            };

            if (dialog.ShowDialog() == true)
            {
                var json = JsonSerializer.Serialize(style, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(dialog.FileName, json);
                AnalysisProgress = $"文风设定已保存到：{dialog.FileName}";
            }
        }
        catch (Exception ex)
        {
            AnalysisProgress = $"保存失败：{ex.Message}";
        }
    }

    [RelayCommand]
    private void ClearAll()
    {
        BookContent = string.Empty;
        FilePath = string.Empty;
        // Clearing Report also raises HasReport, which turns false.
        Report = null;
        StylePreview = string.Empty;
        AnalysisProgress = string.Empty;
    }
}
