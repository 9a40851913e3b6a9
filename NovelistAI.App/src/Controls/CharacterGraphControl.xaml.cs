/*
 * Renders characters and their relations as a zoomable, pannable map on a canvas, with a layout
 * that is computed once and then reused. A change to any bound property, or a resize, calls
 * DrawGraph, which lays the nodes out again only when the set of character ids differs from the
 * cached positions, then hands off to DrawGraphFromPositions to rebuild every visual.
 * ComputeNodePositions seeds nodes on role-based rings around the protagonist and nudges them with
 * a few rounds of repulsion, relation springs and a pull to the centre. Mouse handlers share the
 * pan and node-drag flags: node presses start a drag, other left presses pan, and the wheel zooms
 * around the cursor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.Characters;

namespace NovelistAI.App.Controls;

/// <summary>角色关系图可视化控件 - 支持鼠标拖拽平移、滚轮缩放、节点拖拽</summary>
public partial class CharacterGraphControl : UserControl
{
    /// <summary>
    /// Bounds for the uniform zoom factor applied by the wheel handler; the scale is clamped so
    /// repeated wheel steps stop at these limits.
    /// </summary>
    private const double MinScale = 0.3;
    private const double MaxScale = 5.0;
    /// <summary>
    /// Each wheel notch multiplies the scale by this factor, or divides by it, so one step in and
    /// one step out return to the same scale.
    /// </summary>
    private const double ZoomFactor = 1.1;

    // 拖拽状态
    private bool _isPanning;
    /// <summary>
    /// Mouse position and translate offset at the moment panning began; movement is applied
    /// relative to these, so the drag doesn't drift.
    /// </summary>
    private Point _panStart;
    private double _panStartX;
    private double _panStartY;

    // 节点拖拽状态
    private bool _isDraggingNode;
    /// <summary>
    /// Id of the node being dragged and the cached layout in canvas coordinates; null positions
    /// mean the layout must be computed again.
    /// </summary>
    private Guid _draggedNodeId;
    private Dictionary<Guid, Point>? _nodePositions;

    /// <summary>
    /// Assigning a new collection triggers a redraw; adding items to the same collection raises no
    /// callback here, because nothing subscribes to its change events.
    /// </summary>
    public static readonly DependencyProperty CharactersProperty =
        DependencyProperty.Register(nameof(Characters), typeof(ObservableCollection<Character>),
            typeof(CharacterGraphControl), new PropertyMetadata(null, OnDataChanged));

    public static readonly DependencyProperty RelationsProperty =
        DependencyProperty.Register(nameof(Relations), typeof(ObservableCollection<CharacterRelation>),
            typeof(CharacterGraphControl), new PropertyMetadata(null, OnDataChanged));

    /// <summary>
    /// Changing the selection only redraws, because the cached positions still match the character
    /// ids and the layout is kept.
    /// </summary>
    public static readonly DependencyProperty SelectedCharacterIdProperty =
        DependencyProperty.Register(nameof(SelectedCharacterId), typeof(Guid?),
            typeof(CharacterGraphControl), new PropertyMetadata(null, OnSelectedChanged));

    public ObservableCollection<Character>? Characters
    {
        get => (ObservableCollection<Character>?)GetValue(CharactersProperty);
        set => SetValue(CharactersProperty, value);
    }

    public ObservableCollection<CharacterRelation>? Relations
    {
        get => (ObservableCollection<CharacterRelation>?)GetValue(RelationsProperty);
        set => SetValue(RelationsProperty, value);
    }

    public Guid? SelectedCharacterId
    {
        get => (Guid?)GetValue(SelectedCharacterIdProperty);
        set => SetValue(SelectedCharacterIdProperty, value);
    }

    public CharacterGraphControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shared by Characters and Relations, so replacing either collection rebuilds the whole
    /// canvas.
    /// </summary>
    private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CharacterGraphControl control)
            control.DrawGraph();
    }

    private static void OnSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CharacterGraphControl control)
            control.DrawGraph();
    }

    /// <summary>
    /// Redrawing on resize keeps cached positions but refreshes the fallback canvas size; a first
    /// layout made before the control had a size used a 600×400 area.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        DrawGraph();
    }

    /// <summary>
    /// Zooms so that the canvas point under the cursor stays put: it is found by undoing the
    /// current transform, then the new translate is chosen to map it back to the same screen spot.
    /// </summary>
    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var position = e.GetPosition(this);
        var zoomStep = e.Delta > 0 ? ZoomFactor : 1 / ZoomFactor;

        // Positive Delta zooms in; the result is clamped to MinScale..MaxScale.
        var newScale = Math.Clamp(ScaleTransform.ScaleX * zoomStep, MinScale, MaxScale);

        // 以鼠标位置为中心缩放
        var offsetX = (position.X - TranslateTransform.X) / ScaleTransform.ScaleX;
        var offsetY = (position.Y - TranslateTransform.Y) / ScaleTransform.ScaleY;

        // Example: translate 0, scale 1, cursor at X 100 gives offsetX 100; with new scale 1.1 the
        // translate becomes 100 − 110 = −10, so canvas X 100 still lands at screen X 100.
        TranslateTransform.X = position.X - offsetX * newScale;
        TranslateTransform.Y = position.Y - offsetY * newScale;
        ScaleTransform.ScaleX = newScale;
        ScaleTransform.ScaleY = newScale;
        e.Handled = true;
    }

    /// <summary>
    /// Runs only for presses that no node or name label handled, because those set Handled and stop
    /// the bubbling event before it reaches the control.
    /// </summary>
    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isPanning = true;
        _panStart = e.GetPosition(this);
        _panStartX = TranslateTransform.X;
        _panStartY = TranslateTransform.Y;
        // Capturing on the control keeps move and release events coming even when the pointer
        // leaves its bounds.
        CaptureMouse();
        Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        try
        {
            // Node dragging takes precedence; a node press never sets the pan flag, so the two
            // modes don't run together.
            if (_isDraggingNode)
            {
                var pos = e.GetPosition(this);
                // Converts the pointer from control coordinates to canvas coordinates by removing
                // the translate and then the scale, so the node follows the cursor at any zoom.
                var newX = (pos.X - TranslateTransform.X) / ScaleTransform.ScaleX;
                var newY = (pos.Y - TranslateTransform.Y) / ScaleTransform.ScaleY;

                if (_nodePositions != null)
                {
                    // Every move rebuilds the canvas, which discards the ellipse under the
                    // pointer; the drag keeps working because capture is held by the control, not
                    // by the node.
                    _nodePositions[_draggedNodeId] = new Point(newX, newY);
                    DrawGraphFromPositions();
                }
                return;
            }

            if (!_isPanning) return;

            var position = e.GetPosition(this);
            // Offset is the total movement since the press added to the translate saved then, not
            // an accumulation of small deltas.
            TranslateTransform.X = _panStartX + (position.X - _panStart.X);
            TranslateTransform.Y = _panStartY + (position.Y - _panStart.Y);
        }
        catch { }
    }

    /// <summary>
    /// Ends whichever mode is active and releases capture; setting Cursor to null restores the
    /// inherited cursor.
    /// </summary>
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDraggingNode)
        {
            _isDraggingNode = false;
            ReleaseMouseCapture();
            Cursor = null;
            return;
        }

        if (!_isPanning) return;

        _isPanning = false;
        ReleaseMouseCapture();
        Cursor = null;
    }

    /// <summary>
    /// Right click returns to scale 1 with no offset and drops the cached layout, so any dragged
    /// node positions are lost and ComputeNodePositions runs again.
    /// </summary>
    private void OnResetView(object sender, MouseButtonEventArgs e)
    {
        ScaleTransform.ScaleX = 1;
        ScaleTransform.ScaleY = 1;
        TranslateTransform.X = 0;
        TranslateTransform.Y = 0;
        _nodePositions = null; // 重置位置也重新布局
        e.Handled = true;
        DrawGraph();
    }

    /// <summary>绘制角色关系图（含布局计算）</summary>
    private void DrawGraph()
    {
        try
        {
            // With no characters, clears the canvas, shows the hint and drops the cache, so
            // characters added later get a fresh layout.
            if (Characters == null || Characters.Count == 0)
            {
                GraphCanvas.Children.Clear();
                EmptyHint.Visibility = Visibility.Visible;
                _nodePositions = null;
                return;
            }

            EmptyHint.Visibility = Visibility.Collapsed;

            // 计算节点布局（只在角色变化时重新布局）
            if (_nodePositions == null || !_nodePositions.Keys.ToHashSet().SetEquals(Characters.Select(c => c.Id)))
                _nodePositions = ComputeNodePositions();

            DrawGraphFromPositions();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>根据缓存的位置绘制图形</summary>
    private void DrawGraphFromPositions()
    {
        // Needs both the cache and characters; the drag path calls this directly without going
        // through DrawGraph.
        if (_nodePositions == null || Characters == null) return;
        try
        {
            GraphCanvas.Children.Clear();

            // Falls back to 600×400 before the control has been measured; these values only set
            // the minimum canvas size below.
            var actualWidth = ActualWidth > 0 ? ActualWidth : 600;
            var actualHeight = ActualHeight > 0 ? ActualHeight : 400;

            // 绘制连接线
            if (Relations != null)
            {
            foreach (var rel in Relations)
            {
                // Relations whose source or target has no cached position are skipped rather than
                // drawn to a default point.
                if (_nodePositions.TryGetValue(rel.SourceCharacterId, out var sourcePos) &&
                    _nodePositions.TryGetValue(rel.TargetCharacterId, out var targetPos))
                {
                    var relColor = GetRelationshipBrush(rel.Type);
                    var mid = new Point((sourcePos.X + targetPos.X) / 2, (sourcePos.Y + targetPos.Y) / 2);

                    // 贝塞尔线路径来模拟曲线
                    var dx = targetPos.X - sourcePos.X;
                    // The control point sits off the midpoint by one tenth of the segment length,
                    // perpendicular to it; for source (0,0) and target (100,0) it is (50,10).
                    // Reversing the direction flips its side, so A→B and B→A curves don't overlap.
                    var dy = targetPos.Y - sourcePos.Y;
                    var ctrlX = mid.X - dy * 0.1;
                    var ctrlY = mid.Y + dx * 0.1;

                    // Thickness is Strength × 0.8 with a floor of 1, so strength 5 gives 4 and
                    // strength 1 gives 1. One-way relations are dashed and bidirectional ones
                    // solid.
                    var line = new System.Windows.Shapes.Path
                    {
                        Stroke = relColor,
                        StrokeThickness = Math.Max(1, rel.Strength * 0.8),
                        StrokeDashArray = rel.IsBidirectional ? null : new DoubleCollection { 5, 3 },
                        Opacity = 0.6,
                        IsHitTestVisible = false,
                        Data = new PathGeometry(new[]
                        {
                            new PathFigure(sourcePos, new[] { new QuadraticBezierSegment(
                                new Point(ctrlX, ctrlY), targetPos, true)
                            }, false)
                        })
                    };
                    GraphCanvas.Children.Add(line);

                    // 关系标签
                    if (!string.IsNullOrEmpty(rel.Description) || rel.Type != RelationshipType.Other)
                    {
                        var label = new TextBlock
                        {
                            Text = GetRelationshipLabel(rel.Type, rel.Description),
                            FontSize = 10,
                            Foreground = FindResource("TextSecondaryBrush") as Brush,
                            Background = new SolidColorBrush(Color.FromArgb(200, 30, 30, 46)),
                            Padding = new Thickness(4, 1, 4, 1),
                            IsHitTestVisible = false
                        };
                        // The label is placed near the curve's control point and shifted left by
                        // about three pixels per character to roughly centre it; it is not
                        // measured.
                        Canvas.SetLeft(label, ctrlX - label.Text.Length * 3);
                        Canvas.SetTop(label, ctrlY - 8);
                        GraphCanvas.Children.Add(label);
                    }
                }
            }
            }

            // 绘制角色节点
            foreach (var character in Characters)
            {
                // Characters without a cached position are left undrawn.
                if (!_nodePositions.TryGetValue(character.Id, out var pos))
                    continue;

                var isSelected = SelectedCharacterId == character.Id;
                var nodeBrush = new SolidColorBrush(ParseHexColor(character.Color));
                // This value is used as the ellipse's width and height; every value, including the
                // +8 for selection, is even, so the halves used for centring below are exact.
                var nodeSize = character.Role switch
                {
                    CharacterRole.Protagonist => 40,
                    CharacterRole.Deuteragonist => 32,
                    CharacterRole.Antagonist => 32,
                    CharacterRole.Supporting => 26,
                    _ => 20
                };

                // Example: a selected protagonist becomes 48 wide, and its glow ring 72 wide,
                // drawn from pos.X − 36.
                if (isSelected) nodeSize += 8; // 选中放大

                // 选中节点的发光环
                if (isSelected)
                {
                    // The glow ring is added before the node so the node draws on top of it.
                    var glow = new Ellipse
                    {
                        Width = nodeSize + 24,
                        Height = nodeSize + 24,
                        Fill = new SolidColorBrush(Color.FromArgb(60, nodeBrush.Color.R, nodeBrush.Color.G, nodeBrush.Color.B)),
                        Stroke = nodeBrush,
                        StrokeThickness = 2,
                        StrokeDashArray = new DoubleCollection { 4, 2 },
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(glow, pos.X - (nodeSize + 24) / 2);
                    Canvas.SetTop(glow, pos.Y - (nodeSize + 24) / 2);
                    GraphCanvas.Children.Add(glow);
                }
                else
                {
                    // 主角/主要角色/反派静态光环
                    var role = character.Role;
                    if (role == CharacterRole.Protagonist || role == CharacterRole.Deuteragonist || role == CharacterRole.Antagonist)
                    {
                        // Unselected protagonist, major and antagonist nodes get a softer filled
                        // halo 12 pixels wider than the node instead of the glow ring.
                        var halo = new Ellipse
                        {
                            Width = nodeSize + 12,
                            Height = nodeSize + 12,
                            Fill = new SolidColorBrush(Color.FromArgb(40, nodeBrush.Color.R, nodeBrush.Color.G, nodeBrush.Color.B)),
                            IsHitTestVisible = false
                        };
                        Canvas.SetLeft(halo, pos.X - (nodeSize + 12) / 2);
                        Canvas.SetTop(halo, pos.Y - (nodeSize + 12) / 2);
                        GraphCanvas.Children.Add(halo);
                    }
                }

                // 节点
                var ellipse = new Ellipse
                {
                    Width = nodeSize,
                    Height = nodeSize,
                    Fill = nodeBrush,
                    Stroke = isSelected ? nodeBrush : FindResource("SurfaceBrush") as Brush,
                    StrokeThickness = isSelected ? 3 : 2,
                    Cursor = Cursors.Hand,
                    ToolTip = $"{character.Name} ({GetRoleLabel(character.Role)})"
                };
                // Canvas.Left and Top set the corner, so half the width is subtracted to centre
                // the node on its stored position.
                Canvas.SetLeft(ellipse, pos.X - nodeSize / 2);
                Canvas.SetTop(ellipse, pos.Y - nodeSize / 2);

                // 捕获当前角色ID用于拖拽
                var nodeId = character.Id;
                // Node and name label start a drag with identical handlers; marking the event
                // handled keeps the control from starting a pan as well.
                ellipse.MouseLeftButtonDown += (_, e) =>
                {
                    _isDraggingNode = true;
                    _draggedNodeId = nodeId;
                    CaptureMouse();
                    Cursor = Cursors.SizeAll;
                    e.Handled = true;
                };

                GraphCanvas.Children.Add(ellipse);

                // 名字标签背景 + 文字（带hover高亮）
                var nameBg = new Border
                {
                    Background = isSelected
                        ? new SolidColorBrush(Color.FromArgb(240, 50, 50, 70))
                        : new SolidColorBrush(Color.FromArgb(200, 30, 30, 46)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2),
                    BorderBrush = isSelected ? nodeBrush : Brushes.Transparent,
                    BorderThickness = new Thickness(isSelected ? 2 : 1),
                    Cursor = Cursors.Hand
                };

                // Font size and weight follow the role, with bold also applied to the selected
                // node; only protagonists and major roles get the larger size.
                var nameText = new TextBlock
                {
                    Text = character.Name,
                    FontSize = character.Role is CharacterRole.Protagonist or CharacterRole.Deuteragonist ? 12 : 10,
                    FontWeight = character.Role == CharacterRole.Protagonist ||
                                 character.Role == CharacterRole.Antagonist ||
                                 isSelected ? FontWeights.Bold : FontWeights.Medium,
                    Foreground = isSelected ? nodeBrush : FindResource("TextPrimaryBrush") as Brush
                };
                nameBg.Child = nameText;

                // The label is centred by an estimate of about eight pixels per character and
                // placed 4 pixels below the node's lower edge.
                Canvas.SetLeft(nameBg, pos.X - character.Name.Length * 4);
                Canvas.SetTop(nameBg, pos.Y + nodeSize / 2 + 4);
                nameBg.MouseLeftButtonDown += (_, e) =>
                {
                    _isDraggingNode = true;
                    _draggedNodeId = nodeId;
                    CaptureMouse();
                    Cursor = Cursors.SizeAll;
                    e.Handled = true;
                };

                // 悬浮高亮
                var savedZIndex = 0;
                // Each label's closure keeps its own saved z-index, so leaving restores the value
                // it had before hovering.
                nameBg.MouseEnter += (_, _) =>
                {
                    savedZIndex = Panel.GetZIndex(nameBg);
                    Panel.SetZIndex(nameBg, 9999);
                    nameBg.Background = new SolidColorBrush(Color.FromArgb(240, 50, 50, 70));
                    nameBg.BorderBrush = nodeBrush;
                    nameBg.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = nodeBrush.Color, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.6
                    };
                };
                // Restores the unselected look even on the selected label, until the next redraw
                // brings back its selected style.
                nameBg.MouseLeave += (_, _) =>
                {
                    Panel.SetZIndex(nameBg, savedZIndex);
                    nameBg.Background = new SolidColorBrush(Color.FromArgb(200, 30, 30, 46));
                    nameBg.BorderBrush = Brushes.Transparent;
                    nameBg.Effect = null;
                };

                GraphCanvas.Children.Add(nameBg);
            }

            // 根据节点分布自动扩展画布大小
            if (_nodePositions.Count > 0)
            {
                // Canvas size spans the nodes' extent plus 80 pixels on each side, at least the
                // control size and capped at 4000×3000.
                var minX = _nodePositions.Values.Min(p => p.X) - 80;
                var maxX = _nodePositions.Values.Max(p => p.X) + 80;
                var minY = _nodePositions.Values.Min(p => p.Y) - 80;
                var maxY = _nodePositions.Values.Max(p => p.Y) + 80;
                GraphCanvas.Width = Math.Min(4000, Math.Max(actualWidth, maxX - minX));
                GraphCanvas.Height = Math.Min(3000, Math.Max(actualHeight, maxY - minY));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>力导向布局计算节点位置</summary>
    private Dictionary<Guid, Point> ComputeNodePositions()
    {
        // Returns canvas coordinates keyed by character id; the result becomes the cache compared
        // in DrawGraph.
        var positions = new Dictionary<Guid, Point>();
        if (Characters == null) return positions;

        // Same 600×400 fallback as drawing; the rings and centre pull are sized from these values.
        var width = ActualWidth > 0 ? ActualWidth : 600;
        var height = ActualHeight > 0 ? ActualHeight : 400;
        var centerX = width / 2;
        var centerY = height / 2;

        // 主角放在中心
        var protagonist = Characters.FirstOrDefault(c => c.Role == CharacterRole.Protagonist);
        // Only the first protagonist found takes the centre; any further protagonists join the
        // inner ring.
        var others = Characters.ToList();
        if (protagonist != null)
        {
            positions[protagonist.Id] = new Point(centerX, centerY);
            others.Remove(protagonist);
        }

        // 其余角色按角色类型分层环形分布
        var roleGroups = new[]
        {
            others.Where(c => c.Role is CharacterRole.Protagonist or CharacterRole.Deuteragonist or CharacterRole.Antagonist).ToList(),
            others.Where(c => c.Role == CharacterRole.Supporting).ToList(),
            others.Where(c => c.Role is CharacterRole.Minor or CharacterRole.Background).ToList()
        };

        // Ring radii are fractions of the smaller dimension; for a 600×400 area they are 72, 140
        // and 200.
        var baseRadii = new[]
        {
            Math.Min(width, height) * 0.18,
            Math.Min(width, height) * 0.35,
            Math.Min(width, height) * 0.5
        };

        // A fixed seed makes the jitter, and so the layout, repeat for the same characters in the
        // same order.
        var random = new Random(42); // 固定种子保证一致性

        for (int groupIdx = 0; groupIdx < roleGroups.Length; groupIdx++)
        {
            var group = roleGroups[groupIdx];
            if (group.Count == 0) continue;

            var baseRadius = baseRadii[groupIdx];

            for (int i = 0; i < group.Count; i++)
            {
                // Members are spread evenly around their ring, with each angle jittered by up to
                // ±0.2 radians.
                var angle = 2 * Math.PI * i / group.Count + random.NextDouble() * 0.4 - 0.2;
                // Radius jitter is ±15% of the ring radius; at 140 the distance falls between 119
                // and 161.
                var radius = baseRadius + random.NextDouble() * baseRadius * 0.3 - baseRadius * 0.15;

                positions[group[i].Id] = new Point(
                    centerX + radius * Math.Cos(angle),
                    centerY + radius * Math.Sin(angle)
                );
            }
        }

        // 如果有未分配位置的角色，放到外圈
        var unassigned = others.Where(c => !positions.ContainsKey(c.Id)).ToList();
        // Characters whose role matches none of the three groups go on an outer ring at 0.62 of
        // the smaller dimension, starting directly above the centre since WPF's Y axis points
        // down.
        if (unassigned.Count > 0)
        {
            var outerRadius = Math.Min(width, height) * 0.62;
            for (int i = 0; i < unassigned.Count; i++)
            {
                var angle = 2 * Math.PI * i / unassigned.Count - Math.PI / 2;
                positions[unassigned[i].Id] = new Point(
                    centerX + outerRadius * Math.Cos(angle),
                    centerY + outerRadius * Math.Sin(angle)
                );
            }
        }

        // 力导向迭代优化（弹簧力+斥力，保持节点分散）
        var k = 5000.0; // 强斥力常数
        // Forces are recomputed each round and applied as direct displacements; damping only
        // scales each step, and no velocity carries over between rounds.
        var spring = 0.005; // 弹簧常数
        var damping = 0.85;

        // Iterations are at most 50 and shrink as the cast grows, using integer division: 10
        // characters get 50, 100 get 20, and more than 2000 get none.
        for (int iter = 0; iter < Math.Min(50, 2000 / Math.Max(1, Characters.Count)); iter++)
        {
            // Each round starts with zero force for every positioned id.
            var forces = positions.ToDictionary(kv => kv.Key, _ => new Point(0, 0));

            // 库伦斥力（每对角色之间）
            for (int i = 0; i < Characters.Count; i++)
            {
                for (int j = i + 1; j < Characters.Count; j++)
                {
                    var id1 = Characters[i].Id;
                    var id2 = Characters[j].Id;
                    if (!positions.ContainsKey(id1) || !positions.ContainsKey(id2)) continue;

                    var p1 = positions[id1];
                    var p2 = positions[id2];
                    var dx = p1.X - p2.X;
                    var dy = p1.Y - p2.Y;
                    // Distance is floored at 1, so nodes closer than one pixel get the force of
                    // one-pixel separation.
                    var dist = Math.Max(1.0, Math.Sqrt(dx * dx + dy * dy));

                    // Repulsion falls with the square of distance: two nodes 100 apart push each
                    // other by 0.5 per round before damping.
                    var force = k / (dist * dist);
                    var nx = dx / dist * force;
                    var ny = dy / dist * force;

                    forces[id1] = new Point(forces[id1].X + nx, forces[id1].Y + ny);
                    forces[id2] = new Point(forces[id2].X - nx, forces[id2].Y - ny);
                }
            }

            // 弹簧引力（有关系的角色之间，轻微吸引）
            if (Relations != null)
            {
                foreach (var rel in Relations)
                {
                    if (!positions.ContainsKey(rel.SourceCharacterId) || !positions.ContainsKey(rel.TargetCharacterId)) continue;

                    var p1 = positions[rel.SourceCharacterId];
                    var p2 = positions[rel.TargetCharacterId];
                    var dx = p2.X - p1.X;
                    var dy = p2.Y - p1.Y;
                    // Floored at 1 as in repulsion, so a self-relation or coinciding pair gets no
                    // push instead of a NaN from dividing by zero.
                    var dist = Math.Max(1.0, Math.Sqrt(dx * dx + dy * dy));
                    // Ideal length shrinks as strength rises: strength 5 gives 100 and strength 1
                    // gives 220.
                    var idealLength = 100 + (5 - rel.Strength) * 30;
                    // Positive when the pair is farther apart than ideal, pulling the source
                    // toward the target and the target back; at distance 300 with ideal 100 the
                    // force is 1.0.
                    var force = spring * (dist - idealLength);

                    var nx = dx / dist * force;
                    var ny = dy / dist * force;

                    forces[rel.SourceCharacterId] = new Point(forces[rel.SourceCharacterId].X + nx, forces[rel.SourceCharacterId].Y + ny);
                    forces[rel.TargetCharacterId] = new Point(forces[rel.TargetCharacterId].X - nx, forces[rel.TargetCharacterId].Y - ny);
                }
            }

            // 向中心引力
            foreach (var id in positions.Keys.ToList())
            {
                // A weak pull of 0.001 per pixel of offset toward the centre keeps isolated nodes
                // from drifting outward under repulsion alone.
                var dx = centerX - positions[id].X;
                var dy = centerY - positions[id].Y;
                forces[id] = new Point(
                    forces[id].X + dx * 0.001,
                    forces[id].Y + dy * 0.001
                );
            }

            // 应用力
            foreach (var id in positions.Keys.ToList())
            {
                var f = forces[id];
                // All forces are summed before any position moves, so the order of ids doesn't
                // change the result of a round.
                positions[id] = new Point(
                    positions[id].X + f.X * damping,
                    positions[id].Y + f.Y * damping
                );
            }
        }

        return positions;
    }

    /// <summary>
    /// Parses "#RRGGBB"; an alpha channel is not read. A null, short or non-hex string lands in the
    /// catch and gets the fixed fallback colour, as does any string without a leading "#".
    /// </summary>
    private static Color ParseHexColor(string hex)
    {
        try
        {
            if (hex.StartsWith("#"))
                return Color.FromRgb(
                    Convert.ToByte(hex.Substring(1, 2), 16),
                    Convert.ToByte(hex.Substring(3, 2), 16),
                    Convert.ToByte(hex.Substring(5, 2), 16));
        }
        catch { }
        return Color.FromRgb(99, 102, 241);
    }

    /// <summary>
    /// Returns a new brush on each call; Mentor and Master share a colour, and any other type gets
    /// the grey default.
    /// </summary>
    private static Brush GetRelationshipBrush(RelationshipType type) => type switch
    {
        RelationshipType.Family => new SolidColorBrush(Color.FromRgb(255, 107, 107)),
        RelationshipType.Love => new SolidColorBrush(Color.FromRgb(255, 77, 157)),
        RelationshipType.Friendship => new SolidColorBrush(Color.FromRgb(0, 212, 170)),
        RelationshipType.Rivalry => new SolidColorBrush(Color.FromRgb(255, 165, 0)),
        RelationshipType.Mentor => new SolidColorBrush(Color.FromRgb(124, 92, 252)),
        RelationshipType.Master => new SolidColorBrush(Color.FromRgb(124, 92, 252)),
        RelationshipType.Ally => new SolidColorBrush(Color.FromRgb(0, 191, 255)),
        RelationshipType.Enemy => new SolidColorBrush(Color.FromRgb(255, 92, 92)),
        _ => new SolidColorBrush(Color.FromRgb(160, 160, 184))
    };

    /// <summary>
    /// Combines the type's word with the description after a "·"; for a type without a word, the
    /// label is just "·" plus the description.
    /// </summary>
    private static string GetRelationshipLabel(RelationshipType type, string? desc) => type switch
    {
        RelationshipType.Family => "亲属",
        RelationshipType.Love => "恋人",
        RelationshipType.Friendship => "朋友",
        RelationshipType.Rivalry => "对手",
        RelationshipType.Mentor => "师徒",
        RelationshipType.Master => "主仆",
        RelationshipType.Ally => "盟友",
        RelationshipType.Enemy => "敌人",
        _ => ""
    } + (!string.IsNullOrEmpty(desc) ? $"·{desc}" : "");

    /// <summary>
    /// Background and any role not listed share the final label.
    /// </summary>
    private static string GetRoleLabel(CharacterRole role) => role switch
    {
        CharacterRole.Protagonist => "主角",
        CharacterRole.Deuteragonist => "重要角色",
        CharacterRole.Antagonist => "反派",
        CharacterRole.Supporting => "配角",
        CharacterRole.Minor => "次要",
        _ => "背景"
    };
}
