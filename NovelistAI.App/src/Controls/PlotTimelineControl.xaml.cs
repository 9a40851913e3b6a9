/*
 * Draws the bound plot nodes as a chapter timeline on a canvas. Each redraw clears the canvas,
 * sizes it from the highest end chapter and the node count, draws the chapter ruler and grid, and
 * then places one bar per node in the first row that is free from overlap. A redraw runs when the
 * PlotNodes property is set to a different collection or when the control resizes. Adding or
 * removing items in the same collection does not redraw. The mouse wheel scrolls the timeline
 * sideways.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NovelistAI.Core.Models.Plot;

namespace NovelistAI.App.Controls;

public partial class PlotTimelineControl : UserControl
{
    // 依赖属性：绑定剧情节点列表
    public static readonly DependencyProperty PlotNodesProperty =
        DependencyProperty.Register(
            nameof(PlotNodes),
            typeof(ObservableCollection<PlotNode>),
            typeof(PlotTimelineControl),
            new PropertyMetadata(null, OnDataChanged));

    // 布局常量
    private const double ChapterWidth = 40;   // 每章宽度（水平像素）
    private const double NodeHeight = 50;     // 线程条高度（垂直像素）
    private const double RowSpacing = 8;      // 线程行间距
    private const double LeftPadding = 100;   // 左侧标题区宽度
    private const double TopPadding = 40;     // 顶部章节轴高度

    public ObservableCollection<PlotNode>? PlotNodes
    {
        get => (ObservableCollection<PlotNode>?)GetValue(PlotNodesProperty);
        set => SetValue(PlotNodesProperty, value);
    }

    public PlotTimelineControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Static property-changed callback, so it must find the instance from d before it can redraw.
    /// </summary>
    private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PlotTimelineControl control)
        {
            control.DrawTimeline();
        }
    }

    /// <summary>
    /// The layout uses fixed constants rather than the control's size, so a resize rebuilds the
    /// same canvas.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        DrawTimeline();
    }

    /// <summary>
    /// Preview tunnels, so this runs before the ScrollViewer's own wheel handling. Setting Handled
    /// stops the default vertical scroll. One notch up (Delta 120) moves the view 120 pixels left.
    /// </summary>
    private void TimelineScroller_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer scroller)
        {
            scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset - e.Delta);
            e.Handled = true;
        }
    }

    private void DrawTimeline()
    {
        // Clearing first, on the empty path as well, means each call fully replaces the earlier
        // drawing.
        TimelineCanvas.Children.Clear();

        if (PlotNodes is null || PlotNodes.Count == 0)
        {
            EmptyHint.Visibility = Visibility.Visible;
            return;
        }

        EmptyHint.Visibility = Visibility.Collapsed;

        // Row packing below depends on this start-chapter order. Order only breaks ties between
        // nodes that start on the same chapter.
        var nodes = PlotNodes.OrderBy(n => n.StartChapter).ThenBy(n => n.Order).ToList();

        // 计算画布尺寸
        int maxChapter = Math.Max(10, nodes.Max(n => n.EndChapter));
        // The ruler always spans at least 10 chapters. A highest end chapter of 23 gives 100 +
        // 23*40 + 50 = 1070 pixels. Ends of 10 or less give 550.
        double canvasWidth = LeftPadding + maxChapter * ChapterWidth + 50;
        // Height reserves one row per node, which covers the case where no two nodes share a row.
        // Three nodes give 40 + 3*58 + 20 = 234 pixels.
        double canvasHeight = TopPadding + nodes.Count * (NodeHeight + RowSpacing) + 20;

        TimelineCanvas.Width = canvasWidth;
        TimelineCanvas.Height = canvasHeight;

        // 绘制章节标尺
        DrawAxis(maxChapter, LeftPadding, TopPadding, ChapterWidth, canvasHeight);

        // 绘制剧情节点线程条
        var rowEndChapters = new List<(int start, int end)>();

        for (int i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];

            // 找到可以放在哪个行（避免重叠）
            int row = 0;
            // Greedy packing: skip each row whose last bar ends on or after this node's start,
            // because chapter ranges are inclusive. If row 0 holds chapters 1-5, a node starting
            // at 5 goes to row 1, and a node starting at 6 reuses row 0.
            while (rowEndChapters.Count > row && rowEndChapters[row].end >= node.StartChapter)
                row++;

            // Either opens a new row or records this node as the row's latest occupant. Only its
            // end chapter is read later, and it is the drawn end: a single-chapter bar is widened
            // to two chapters below, so one at chapter 3 keeps its row through chapter 4.
            if (rowEndChapters.Count <= row)
                rowEndChapters.Add((node.StartChapter, Math.Max(node.EndChapter, node.StartChapter + 1)));
            else
                rowEndChapters[row] = (node.StartChapter, Math.Max(node.EndChapter, node.StartChapter + 1));

            // Chapters are 1-based, so chapter 1 starts right at LeftPadding.
            double x = LeftPadding + (node.StartChapter - 1) * ChapterWidth;
            double y = TopPadding + row * (NodeHeight + RowSpacing);
            // The span counts both end chapters, with at least two chapter widths. Chapters 3-7
            // give 200 pixels, and a single chapter 3-3 widens from 40 to 80.
            double width = Math.Max(ChapterWidth * 2, (node.EndChapter - node.StartChapter + 1) * ChapterWidth);

            var brush = GetTypeBrush(node.Type);

            // Resolved nodes are drawn at half opacity. The tooltip repeats the title, type and
            // chapter range and adds the summary when there is one.
            var border = new Border
            {
                Width = width,
                Height = NodeHeight,
                Background = brush,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x3D, 0x3D, 0x55)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Opacity = node.IsResolved ? 0.5 : 1.0,
                ToolTip = $"{node.Title}\n类型: {GetTypeLabel(node.Type)}\n章节: {node.StartChapter}-{node.EndChapter}\n{node.Summary}"
            };

            var stack = new StackPanel { Margin = new Thickness(6, 4, 6, 4) };
            stack.Children.Add(new TextBlock
            {
                Text = node.Title,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"{GetTypeLabel(node.Type)} · 第{node.StartChapter}-{node.EndChapter}章",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                Margin = new Thickness(0, 2, 0, 0)
            });

            // The third line appears only when a tone is set, so bars without one show two lines.
            if (!string.IsNullOrEmpty(node.EmotionalTone))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = node.EmotionalTone,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)),
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }

            border.Child = stack;

            Canvas.SetLeft(border, x);
            Canvas.SetTop(border, y);
            TimelineCanvas.Children.Add(border);

            // 伏笔标记
            if (node.IsForeshadowing && !node.IsResolved)
            {
                // Flags a set-up that is not yet paid off; resolved ones get no flag.
                var markerText = new TextBlock
                {
                    Text = "伏",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x00)),
                    Padding = new Thickness(3, 1, 3, 1)
                };
                // Sits 20 pixels in from the bar's right edge and 12 pixels above its top, in the
                // row gap or the row above.
                Canvas.SetLeft(markerText, x + width - 20);
                Canvas.SetTop(markerText, y - 12);
                TimelineCanvas.Children.Add(markerText);
            }
        }
    }

    /// <summary>
    /// Draws a baseline 8 pixels above the bars across all chapters. Every chapter gets a faint
    /// grid line down to the canvas bottom, but only some chapters get a tick and a label.
    /// </summary>
    private void DrawAxis(int maxChapter, double leftPadding, double topPadding, double chapterWidth, double totalHeight)
    {
        var axisColor = new SolidColorBrush(Color.FromRgb(0x3D, 0x3D, 0x55));

        // 水平基准线
        var baseline = new System.Windows.Shapes.Line
        {
            X1 = leftPadding,
            Y1 = topPadding - 8,
            X2 = leftPadding + maxChapter * chapterWidth,
            Y2 = topPadding - 8,
            Stroke = axisColor,
            StrokeThickness = 1
        };
        TimelineCanvas.Children.Add(baseline);

        // 每章刻度
        for (int i = 1; i <= maxChapter; i++)
        {
            double x = leftPadding + (i - 1) * chapterWidth;
            // For 12 chapters, labelled ticks appear at 1, 5, 10 and 12.
            if (i == 1 || i % 5 == 0 || i == maxChapter)
            {
                // 刻度线
                var tick = new System.Windows.Shapes.Line
                {
                    X1 = x,
                    Y1 = topPadding - 12,
                    X2 = x,
                    Y2 = topPadding - 4,
                    Stroke = axisColor,
                    StrokeThickness = 1
                };
                TimelineCanvas.Children.Add(tick);

                // 刻度标签
                var label = new TextBlock
                {
                    Text = $"第{i}章",
                    FontSize = 10,
                    Foreground = FindResource("TextSecondaryBrush") as Brush
                };
                // Shifts the label 10 pixels left so it sits roughly centred on its tick, above
                // the baseline.
                Canvas.SetLeft(label, x - 10);
                Canvas.SetTop(label, topPadding - 28);
                TimelineCanvas.Children.Add(label);
            }

            // 辅助网格线
            var gridLine = new System.Windows.Shapes.Line
            {
                X1 = x,
                Y1 = topPadding,
                X2 = x,
                Y2 = totalHeight,
                Stroke = new SolidColorBrush(Color.FromArgb(0x14, 0x3D, 0x3D, 0x55)), // 约8%不透明度
                StrokeThickness = 0.5
            };
            TimelineCanvas.Children.Add(gridLine);
        }
    }

    /// <summary>
    /// Any type other than Act, Chapter or Scene falls to the default colour.
    /// </summary>
    private static Brush GetTypeBrush(NovelistAI.Core.Enums.PlotNodeType type) => type switch
    {
        NovelistAI.Core.Enums.PlotNodeType.Act => new SolidColorBrush(Color.FromRgb(0x7C, 0x5C, 0xFC)),
        NovelistAI.Core.Enums.PlotNodeType.Chapter => new SolidColorBrush(Color.FromRgb(0x00, 0xBF, 0xFF)),
        NovelistAI.Core.Enums.PlotNodeType.Scene => new SolidColorBrush(Color.FromRgb(0x00, 0xD4, 0xAA)),
        _ => new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x00)) // Beat
    };

    /// <summary>
    /// Uses the same fallback as GetTypeBrush, so unlisted types are shown with the Beat label.
    /// </summary>
    private static string GetTypeLabel(NovelistAI.Core.Enums.PlotNodeType type) => type switch
    {
        NovelistAI.Core.Enums.PlotNodeType.Act => "幕",
        NovelistAI.Core.Enums.PlotNodeType.Chapter => "章",
        NovelistAI.Core.Enums.PlotNodeType.Scene => "场",
        _ => "节拍"
    };
}
