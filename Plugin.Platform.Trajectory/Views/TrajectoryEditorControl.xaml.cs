/*
 * Hosts the trajectory teaching view and binds a TrajectoryEditorViewModel. Whenever the view
 * model asks, it redraws a HelixToolkit 3D preview of point spheres, labelled arrows and an
 * interpolated path coloured by average planned speed. It also shows dry-run figures and playback
 * progress. View-model events are attached in the constructor and on Loaded and detached on
 * Unloaded, and a flag stops them from being attached twice. Each visual the control draws is
 * tracked in a field, so ClearViewport can remove exactly those before a redraw.
 * TrajectoryEditorViewProvider builds a new view model and control for each request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using Plugin.Platform.Trajectory.Services;
using Plugin.Platform.Trajectory.ViewModels;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Mvvm;
using Syncfusion.UI.Xaml.Grid;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Plugin.Platform.Trajectory.Views;

/// <summary>
/// 轨迹示教 UserControl
/// 
/// 包含：
/// 1. 入口→列表→HelixToolkit实时预览（点+曲线）
/// 2. 实时速度可视化路径（蓝→绿→红渐变）
/// 3. HelixToolkit 实时预览
/// 4. DryRun 预计算
/// 5. 速度滑块（文案：速度裕度 / 当前速度比例）
/// </summary>
public partial class TrajectoryEditorControl : ThemedUserControl
{
    /// <summary>
    /// Serves as DataContext and is the source of every event the preview reacts to.
    /// </summary>
    private readonly TrajectoryEditorViewModel _vm;
    
    // HelixToolkit 可视化元素
    private SphereVisual3D? _currentPositionMarker;
    /// <summary>
    /// Non-null only while an interpolated path is in the viewport.
    /// </summary>
    private LinesVisual3D? _interpolatedLine;
    /// <summary>
    /// Each list holds the visuals of one kind that are now in viewport3D, so ClearViewport can
    /// remove them without touching other children.
    /// </summary>
    private readonly List<SphereVisual3D> _pointSpheres = new();
    private readonly List<BillboardTextVisual3D> _pointLabels = new();
    private readonly List<BillboardTextVisual3D> _segmentLabels = new();
    private readonly List<ArrowVisual3D> _arrows = new();
    
    // Services
    private readonly TrajectoryInterpolator? _interpolator;
    /// <summary>
    /// Either may be null. Without the interpolator no path is drawn, and without the planner the
    /// path colour is scaled against a fixed base of 100.
    /// </summary>
    private readonly TrapezoidalPlanner? _planner;
    /// <summary>
    /// True while all seven view-model handlers are attached, so subscribing or unsubscribing twice
    /// does nothing.
    /// </summary>
    private bool _vmEventsSubscribed;

    /// <summary>
    /// Builds a view model from eleven null arguments and passes no interpolator or planner, so the
    /// preview shows points and arrows only.
    /// </summary>
    public TrajectoryEditorControl() : this(new TrajectoryEditorViewModel(null, null, null, null, null, null, null, null, null, null, null), null, null)
    {
    }

    public TrajectoryEditorControl(
        TrajectoryEditorViewModel viewModel, 
        TrajectoryInterpolator? interpolator,
        TrapezoidalPlanner? planner)
    {
        // These get-only properties raise no change notification, so they are assigned before
        // InitializeComponent and already hold their values when the XAML is built.
        ResetViewCommand = new RelayCommand(_ => ResetView());
        DryRunCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(RunDryRunAsync);
        InitializeComponent();
        _vm = viewModel;
        _interpolator = interpolator;
        _planner = planner;
        DataContext = _vm;

        // 订阅ViewModel属性变化（用于预览刷新）
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Handlers attach now and again on Loaded. The flag makes the Loaded call a no-op, and
        // after an Unloaded the next Loaded attaches them again.
        SubscribeVmEvents();
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => SubscribeVmEvents();
    private void OnUnloaded(object sender, RoutedEventArgs e) => UnsubscribeVmEvents();

    private void SubscribeVmEvents()
    {
        if (_vmEventsSubscribed)
            return;

        _vm.CurrentPoints.CollectionChanged += OnCurrentPointsChanged;
        _vm.PreviewResetRequested += OnPreviewResetRequested;
        _vm.PreviewRefreshRequested += OnPreviewRefreshRequested;
        _vm.PlaybackProgress += OnPlaybackProgress;
        _vm.PlaybackCompleted += OnPlaybackCompleted;
        _vm.PlaybackStarted += OnPlaybackStarted;
        _vm.PlaybackStopped += OnPlaybackStopped;
        _vmEventsSubscribed = true;
    }

    private void UnsubscribeVmEvents()
    {
        if (!_vmEventsSubscribed)
            return;

        _vm.CurrentPoints.CollectionChanged -= OnCurrentPointsChanged;
        _vm.PreviewResetRequested -= OnPreviewResetRequested;
        _vm.PreviewRefreshRequested -= OnPreviewRefreshRequested;
        _vm.PlaybackProgress -= OnPlaybackProgress;
        _vm.PlaybackCompleted -= OnPlaybackCompleted;
        _vm.PlaybackStarted -= OnPlaybackStarted;
        _vm.PlaybackStopped -= OnPlaybackStopped;
        _vmEventsSubscribed = false;
    }

    /// <summary>
    /// Every collection change renumbers all points, which keeps each Index equal to its position
    /// when points are inserted or deleted through the shared collection.
    /// </summary>
    private void OnCurrentPointsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // 集合变化时重新索引
        ReindexPoints();
    }

    /// <summary>
    /// Clears the drawn preview and the dry-run panel but leaves the yellow position marker in
    /// place.
    /// </summary>
    private void OnPreviewResetRequested(object? sender, EventArgs e)
    {
        ClearViewport();
        ResetDryRunInfo();
    }

    private void OnPreviewRefreshRequested(object? sender, EventArgs e) => UpdatePreview3D();

    /// <summary>
    /// Playback handlers queue their work on the control's dispatcher, so UI elements change on its
    /// thread whatever thread raises the event.
    /// </summary>
    private void OnPlaybackStarted(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Action(() => SetPlaybackUI(true)));

    private void OnPlaybackStopped(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Action(() =>
        {
            SetPlaybackUI(false);
            RemovePositionMarker();
        }));

    /// <summary>
    /// 重置视角命令
    /// </summary>
    public ICommand ResetViewCommand { get; }

    /// <summary>
    /// 执行预计算命令（公开属性用于XAML）
    /// </summary>
    public ICommand DryRunCommand { get; }

    #region 预览更新

    /// <summary>
    /// 完整刷新 Helix 预览
    /// </summary>
    private void UpdatePreview3D()
    {
        // Clearing first keeps repeated refreshes from stacking duplicate visuals. With fewer than
        // two points the viewport is left empty.
        ClearViewport();

        if (_vm.CurrentPoints.Count < 2)
            return;

        // Spheres and arrows are added before the path, so they stay on screen even if
        // DrawInterpolatedPath fails and logs.
        DrawTeachPoints();
        DrawTrajectoryLine();
        DrawInterpolatedPath();

        // 自动缩放以适应内容
        try
        {
            // Fits the camera to all content with a 500 ms animation. A zoom failure does not stop
            // the refresh.
            viewport3D.ZoomExtents(500);
        }
        catch
        {
            // ignore zoom errors
        }
    }

    /// <summary>
    /// Removes only the visuals this control tracks. The position marker and any children declared
    /// in XAML stay.
    /// </summary>
    private void ClearViewport()
    {
        if (_interpolatedLine != null)
        {
            viewport3D.Children.Remove(_interpolatedLine);
            _interpolatedLine = null;
        }

        foreach (var s in _pointSpheres) 
            viewport3D.Children.Remove(s);
        _pointSpheres.Clear();
        
        foreach (var l in _pointLabels) 
            viewport3D.Children.Remove(l);
        _pointLabels.Clear();
        
        foreach (var l in _segmentLabels) 
            viewport3D.Children.Remove(l);
        _segmentLabels.Clear();
        
        foreach (var a in _arrows) 
            viewport3D.Children.Remove(a);
        _arrows.Clear();
    }

    /// <summary>
    /// 在 HelixToolkit 中绘制示教点小球
    /// </summary>
    private void DrawTeachPoints()
    {
        for (var i = 0; i < _vm.CurrentPoints.Count; i++)
        {
            var p = _vm.CurrentPoints[i];
            var pos = new Point3D(p.X, p.Y, p.Z);
            // With at least two points, start and end are different indices, so no sphere is both.
            var isStart = i == 0;
            var isEnd = i == _vm.CurrentPoints.Count - 1;

            // 小球（起点绿、终点橙、中间红）
            var color = isStart ? Colors.LimeGreen
                      : isEnd ? Colors.OrangeRed
                      : Colors.Red;

            // End spheres get radius 2.5 and inner ones 1.5. Each label floats 5 units above its
            // point along +Z.
            var sphere = new SphereVisual3D
            {
                Center = pos,
                Radius = (isStart || isEnd) ? 2.5 : 1.5,
                Fill = new SolidColorBrush(color),
            };
            viewport3D.Children.Add(sphere);
            _pointSpheres.Add(sphere);

            // 编号标签
            var text = new BillboardTextVisual3D
            {
                Text = $"P{i}",
                Position = new Point3D(p.X, p.Y, p.Z + 5),
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 12,
            };
            viewport3D.Children.Add(text);
            _pointLabels.Add(text);
        }
    }

    /// <summary>
    /// 绘制示教点之间的方向箭头（带距离数值标注）
    /// </summary>
    private void DrawTrajectoryLine()
    {
        for (var i = 0; i < _vm.CurrentPoints.Count - 1; i++)
        {
            var p1 = _vm.CurrentPoints[i];
            var p2 = _vm.CurrentPoints[i + 1];
            var pt1 = new Point3D(p1.X, p1.Y, p1.Z);
            var pt2 = new Point3D(p2.X, p2.Y, p2.Z);

            var dx = pt2.X - pt1.X;
            var dy = pt2.Y - pt1.Y;
            var dz = pt2.Z - pt1.Z;
            var dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A segment shorter than 0.01 gets no arrow and no label, so _arrows may hold fewer
            // than Count - 1 entries.
            if (dist < 0.01)
                continue;

            // 用 ArrowVisual3D 直接绘制箭头（比空心圆锥更符合"路径方向"）
            var arrow = new ArrowVisual3D
            {
                Point1 = pt1,
                Point2 = pt2,
                Diameter = 1.2,
                HeadLength = Math.Min(6, dist * 0.25),
                Fill = new SolidColorBrush(Color.FromArgb(180, 100, 180, 255)),
                ThetaDiv = 8,
            };
            // HeadLength is a quarter of the segment length, capped at 6. A 10 mm segment gets
            // 2.5, and any segment from 24 mm up gets 6.
            viewport3D.Children.Add(arrow);
            _arrows.Add(arrow);

            // 距离标签放在线段中点偏上一点
            var mid = new Point3D(
                (pt1.X + pt2.X) / 2,
                (pt1.Y + pt2.Y) / 2,
                (pt1.Z + pt2.Z) / 2 + 3);

            var distText = new BillboardTextVisual3D
            {
                Text = $"{dist:F1}mm",
                Position = mid,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 200, 220)),
                FontSize = 11,
            };
            // The label reads like 12.3mm and sits 3 units above the segment midpoint.
            viewport3D.Children.Add(distText);
            _segmentLabels.Add(distText);
        }
    }

    /// <summary>
    /// Gradient stops for VelocityToColor at ratios 0, 0.5 and 1.
    /// </summary>
    private static readonly Color VelocityLow = Color.FromRgb(0, 100, 255);   // 蓝
    private static readonly Color VelocityMid = Color.FromRgb(0, 255, 100);   // 绿
    private static readonly Color VelocityHigh = Color.FromRgb(255, 80, 0);   // 红

    /// <summary>
    /// 绘制插补路径 - 支持速度颜色渐变
    /// </summary>
    private void DrawInterpolatedPath()
    {
        // Without an interpolator, or with fewer than two points, no path is drawn, and the rest
        // of the preview is unaffected.
        if (_interpolator == null || _vm.CurrentPoints.Count < 2)
            return;

        try
        {
            // ViewModel → Motion 转换
            var motionPoints = _vm.CurrentPointsToTrajectoryPoints();

            // 插补
            var segments = _interpolator.Interpolate(motionPoints, new InterpolationSettings
            {
                Type = InterpolationType.Linear,  // 预览用直线快速
                SegmentLengthMm = 2.0              // 预览精度
            });

            // At least two samples are needed to form one line piece.
            if (segments.Count < 2)
                return;

            // 如有规划器，进一步细分并获取速度
            var plannedSegments = segments;
            // Base for speed normalisation when there is no planner. The planner replaces it with
            // the maximum it reports.
            var maxVel = 100.0; // 用于颜色归一化的基准最大速度

            if (_planner != null)
            {
                // Planner limits are fixed here at 200 for velocity and 1000 for acceleration.
                var plan = _planner.Plan(segments, new PlannerSettings
                {
                    MaxVelocity = 200,
                    MaxAcceleration = 1000
                });
                plannedSegments = plan.Segments;
                // Floors the base at 1 so a zero maximum cannot cause division by zero in the
                // ratio below.
                maxVel = Math.Max(plan.MaxVelocity, 1.0);
            }

            // 构建线段点集
            var points3d = new Point3DCollection();
            // LinesVisual3D draws one line per pair of points, so each neighbouring pair of
            // samples is added as its own pair. N samples give N - 1 pieces and 2(N - 1) points,
            // with each interior sample appearing twice.
            for (var i = 0; i < plannedSegments.Count - 1; i++)
            {
                var s1 = plannedSegments[i];
                var s2 = plannedSegments[i + 1];

                // A sample without an x, y or z key is placed at 0 on that axis.
                var x1 = s1.AxisPositions.TryGetValue("x", out var v1) ? v1 : 0;
                var y1 = s1.AxisPositions.TryGetValue("y", out var v2) ? v2 : 0;
                var z1 = s1.AxisPositions.TryGetValue("z", out var v3) ? v3 : 0;

                var x2 = s2.AxisPositions.TryGetValue("x", out var v4) ? v4 : 0;
                var y2 = s2.AxisPositions.TryGetValue("y", out var v5) ? v5 : 0;
                var z2 = s2.AxisPositions.TryGetValue("z", out var v6) ? v6 : 0;

                points3d.Add(new Point3D(x1, y1, z1));
                points3d.Add(new Point3D(x2, y2, z2));
            }

            // 计算平均速度用于整体颜色映射
            var avgVel = 0.0;
            // The whole line gets one colour. The mean PlannedVelocity of all samples is divided
            // by the base and capped at 1. With base 200 and mean 100 the ratio is 0.5, which maps
            // to pure green.
            foreach (var seg in plannedSegments)
                avgVel += seg.PlannedVelocity;
            avgVel /= plannedSegments.Count;

            // 颜色映射：蓝(慢) → 绿(中) → 红(快)
            var ratio = Math.Min(1.0, avgVel / maxVel);
            var lineColor = VelocityToColor(ratio);

            _interpolatedLine = new LinesVisual3D
            {
                Points = points3d,
                Color = lineColor,
                Thickness = 2.5,
            };
            viewport3D.Children.Add(_interpolatedLine);
        }
        catch (Exception ex)
        {
            // Failures are logged through the view model and do not reach the caller of the
            // refresh.
            _vm.LogError($"绘制插补路径失败: {ex.Message}");
        }
    }

    /// <summary>速度→颜色映射：蓝(低) → 绿(中) → 红(高)</summary>
    private static Color VelocityToColor(double ratio)
    {
        // Below 0.5 the colour blends blue to green, and from 0.5 up it blends green to red, each
        // half stretched to t in [0, 1]. For example, ratio 0.25 gives t = 0.5 between (0,100,255)
        // and (0,255,100), which yields (0,177,177).
        ratio = Math.Clamp(ratio, 0, 1);
        if (ratio < 0.5)
        {
            // 蓝 → 绿
            var t = ratio * 2;
            return LerpColor(VelocityLow, VelocityMid, t);
        }
        else
        {
            // 绿 → 红
            var t = (ratio - 0.5) * 2;
            return LerpColor(VelocityMid, VelocityHigh, t);
        }
    }

    private static Color LerpColor(Color a, Color b, double t)
    {
        // Each channel is interpolated linearly and then truncated by the byte cast, so 100 + 155
        // × 0.5 = 177.5 becomes 177. VelocityToColor keeps t within [0, 1].
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    #endregion

    #region 视图命令

    /// <summary>
    /// 重置视角
    /// </summary>
    private void ResetView()
    {
        try
        {
            // Places the camera at (200,200,200) looking along (-1,-1,-1) with +Z up, then refits
            // to the content. Any exception is ignored.
            viewport3D.Camera.Position = new Point3D(200, 200, 200);
            viewport3D.Camera.LookDirection = new Vector3D(-1, -1, -1);
            viewport3D.Camera.UpDirection = new Vector3D(0, 0, 1);
            viewport3D.ZoomExtents(500);
        }
        catch { }
    }

    /// <summary>
    /// 执行 DryRun 预计算
    /// 
    /// 给出总距离、预估时间、段数、最大速度
    /// </summary>
    private async Task RunDryRunAsync()
    {
        DryRunCalcResult result;
        try
        {
            // If the computation throws, or the result is not Ready, the view model reports it and
            // the panel keeps its previous values.
            result = _vm.ComputeDryRun();
        }
        catch (Exception ex)
        {
            await _vm.NotifyDryRunFailedAsync(ex.Message);
            return;
        }

        if (!result.Ready)
        {
            await _vm.NotifyDryRunNotReadyAsync();
            return;
        }

        // 显示结果
        runArcLength.Text = $"{result.TotalArcLength:F1} mm";
        runEstTime.Text = $"{result.EstimatedTimeSec:F2} s";
        runMaxVel.Text = $"{result.MaxVelocity:F1} mm/s";
        runSegCount.Text = $"{result.SegmentCount}";
    }

    #endregion

    #region 点编辑命令

    /// <summary>
    /// Sets each Index to its list position. For example, inserting at 1 into three points makes
    /// the new point 1 and moves the old 1 and 2 to 2 and 3.
    /// </summary>
    private void ReindexPoints()
    {
        for (var i = 0; i < _vm.CurrentPoints.Count; i++)
        {
            _vm.CurrentPoints[i].Index = i;
        }
    }

    private void OpenEditDialog()
    {
        // The first callback queues a preview refresh at Background priority. The second reloads
        // the trajectory list and reselects the current trajectory name.
        var dlg = new TrajectoryEditDialog(_vm, 
            () => Dispatcher.BeginInvoke(new Action(UpdatePreview3D), DispatcherPriority.Background),
            () =>
            {
                _vm.LoadTrajectoryList();
                SelectTrajectoryInList(_vm.TrajectoryName);
            })
        {
            Owner = Window.GetWindow(this),
        };
        // ShowDialog blocks until the dialog closes. After that, the selection and preview are
        // rebuilt from whatever the dialog left in the view model.
        dlg.ShowDialog();

        SelectTrajectoryInList(_vm.TrajectoryName);
        UpdatePreview3D();
    }

    #endregion

    #region 播放进度监听

    /// <summary>
    /// 播放进度监听：在 UI 线程更新当前位置标记与进度
    /// </summary>
    private void OnPlaybackProgress(object? sender, PlaybackProgressEventArgs args)
    {
        // 切回UI线程
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // An event with no current point skips the marker but still updates the counter. The
            // counter shares the dry-run segment-count cell, so CurrentIndex 2 of 10 shows 3/10
            // and replaces any dry-run value.
            if (args.CurrentPoint != null)
            {
                // The first three default Cartesian axis codes are used as X, Y and Z for the
                // marker.
                var cartesianAxes = SDM.Motion.Trajectory.TrajectoryAxisCodes.DefaultCartesian;
                // An axis missing from the current point reads as 0.
                var x = args.CurrentPoint.GetPosition(cartesianAxes[0], 0d);
                var y = args.CurrentPoint.GetPosition(cartesianAxes[1], 0d);
                var z = args.CurrentPoint.GetPosition(cartesianAxes[2], 0d);
                UpdatePositionMarker(x, y, z);
            }

            // 更新进度UI
            runSegCount.Text = $"{args.CurrentIndex + 1}/{args.TotalPoints}";
        }));
    }

    private void OnPlaybackCompleted(object? sender, EventArgs args)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            SetPlaybackUI(false);
            RemovePositionMarker();
        }));
    }

    /// <summary>
    /// 播放/停止时的UI切换
    /// </summary>
    private void SetPlaybackUI(bool isPlaying)
    {
        // Only the trajectory list is toggled, and it stays disabled for the whole playback.
        lstTrajectories.IsEnabled = !isPlaying;
    }

    #endregion

    #region HelixToolkit 当前位置标记管理

    /// <summary>
    /// 更新当前位置小球标记（播放时实时移动）
    /// </summary>
    private void UpdatePositionMarker(double x, double y, double z)
    {
        // The marker is created once, on the first progress event, and after that it is only
        // moved. ClearViewport does not remove it, so it survives preview refreshes during
        // playback.
        if (_currentPositionMarker == null)
        {
            // 首次创建
            _currentPositionMarker = new SphereVisual3D
            {
                Radius = 3.0,
                Fill = new SolidColorBrush(Colors.Yellow) // 黄色标记当前位置
            };
            viewport3D.Children.Add(_currentPositionMarker);
        }

        // 直接更新位置
        _currentPositionMarker.Center = new Point3D(x, y, z);
    }

    /// <summary>
    /// 移除位置标记（播放结束时）
    /// </summary>
    private void RemovePositionMarker()
    {
        // Setting the field to null lets the next playback create a new marker.
        if (_currentPositionMarker != null)
        {
            viewport3D.Children.Remove(_currentPositionMarker);
            _currentPositionMarker = null;
        }
    }

    #endregion

    #region DryRun & Dialog Helpers

    /// <summary>重置 DryRun 信息面板</summary>
    private void ResetDryRunInfo()
    {
        runArcLength.Text = "--";
        runEstTime.Text = "--";
        runMaxVel.Text = "--";
        runSegCount.Text = "--";
    }

    /// <summary>在列表中选中指定轨迹</summary>
    private void SelectTrajectoryInList(string? trajectoryName)
    {
        // The view model resolves the selection, and the list scrolls only if that gives a
        // selected item.
        _vm.SelectTrajectoryByName(trajectoryName);
        if (_vm.SelectedTrajectoryItem != null)
        {
            lstTrajectories.ScrollIntoView(_vm.SelectedTrajectoryItem);
        }
    }

    #endregion

    #region Trajectory ListBox Double-Click

    private void lstTrajectories_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm.SelectedTrajectoryItem == null)
            return;

        OpenEditDialog();
    }

    #endregion
}

// 内部工厂：Navigation / 编辑 UI 请求 ITrajectoryEditorProvider 时构造绑定宿主服务的轨迹控件。
// 宿主接口与插件 UI 解耦，实现类保留在插件内，由 DI 按接口注入。
[SDM.Plugin.SDK.Registration.Singleton<SDM.UI.Foundation.Abstractions.ITrajectoryEditorProvider>]
internal sealed class TrajectoryEditorViewProvider : SDM.UI.Foundation.Abstractions.ITrajectoryEditorProvider
{
    private readonly SDM.Core.Abstractions.ILogService _logger;
    private readonly SDM.Motion.Trajectory.ITrajectoryService _trajectoryService;
    private readonly TrajectoryInterpolator? _trajectoryInterpolator;
    private readonly TrapezoidalPlanner? _trajectoryPlanner;
    private readonly SDM.Motion.Abstractions.IHardwareHandleTable? _hardware;
    private readonly SDM.Equipment.Abstractions.IEndpointDirectory? _endpoints;
    private readonly SDM.Motion.Abstractions.IMotionAxisCoordinator? _axisCoordinator;
    private readonly Prism.Dialogs.IDialogService? _dialogService;
    private readonly Prism.Events.IEventAggregator? _toast;
    private readonly SDM.Core.Abstractions.IInputDialogService? _inputDialogService;
    private readonly SDM.Core.Abstractions.IFileDialogService? _fileDialogService;

    /// <summary>
    /// Only the logger and trajectory service are required. The rest default to null and are passed
    /// on unchanged.
    /// </summary>
    public TrajectoryEditorViewProvider(
        SDM.Core.Abstractions.ILogService logger,
        SDM.Motion.Trajectory.ITrajectoryService trajectoryService,
        TrajectoryInterpolator? trajectoryInterpolator = null,
        TrapezoidalPlanner? trajectoryPlanner = null,
        SDM.Motion.Abstractions.IHardwareHandleTable? hardware = null,
        SDM.Motion.Abstractions.IMotionAxisCoordinator? axisCoordinator = null,
        Prism.Dialogs.IDialogService? dialogService = null,
        Prism.Events.IEventAggregator? toast = null,
        SDM.Core.Abstractions.IInputDialogService? inputDialogService = null,
        SDM.Core.Abstractions.IFileDialogService? fileDialogService = null,
        SDM.Equipment.Abstractions.IEndpointDirectory? endpoints = null)
    {
        _logger = logger;
        _trajectoryService = trajectoryService;
        _trajectoryInterpolator = trajectoryInterpolator;
        _trajectoryPlanner = trajectoryPlanner;
        _hardware = hardware;
        _endpoints = endpoints;
        _axisCoordinator = axisCoordinator;
        _dialogService = dialogService;
        _toast = toast;
        _inputDialogService = inputDialogService;
        _fileDialogService = fileDialogService;
    }

    /// <summary>
    /// Each call builds a new view model and control even though the provider is registered as a
    /// singleton. The list is loaded before the control exists, and the same interpolator and
    /// planner go to both.
    /// </summary>
    public System.Windows.FrameworkElement CreateWorkTrajectoryEditor()
    {
        var viewModel = new TrajectoryEditorViewModel(
            _logger, _trajectoryService, _trajectoryInterpolator, _trajectoryPlanner, _hardware, _axisCoordinator,
            _dialogService, _toast, _inputDialogService, _fileDialogService, _endpoints);
        viewModel.LoadTrajectoryList();
        return new TrajectoryEditorControl(viewModel, _trajectoryInterpolator, _trajectoryPlanner);
    }
}
