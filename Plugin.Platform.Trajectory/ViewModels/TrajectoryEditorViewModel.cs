/*
 * Runs a trajectory editing page: it lists the trajectories held by ITrajectoryService, loads one
 * into CurrentPoints as editable rows, adds rows by teaching the current axis positions or by
 * importing delimited text, and writes rows back through SaveChanges. SaveChanges restores the
 * previous list if a change or Save throws. Setting SelectedTrajectoryItem loads a trajectory, and
 * _currentTrajectoryName remembers which stored entry the rows came from, so saving and axis
 * lookups resolve back to it. RunAsync builds a Trajectory from the rows and plays it on a fresh
 * TrajectoryPlayer, whose progress and completion events reach the view until StopPlayback
 * detaches it. When no dialog service is injected, prompts fall back to fixed answers and messages
 * are skipped.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Dialogs;
using Prism.Events;
using Prism.Navigation.Regions;
using SDM.UI.Foundation.Dialogs;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Motion.Abstractions;
using SDM.Motion.Trajectory;
using Plugin.Platform.Trajectory.Services;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Equipment.Abstractions;
using AsyncRelayCommand = CommunityToolkit.Mvvm.Input.AsyncRelayCommand;
using RelayCommand = SDM.UI.Foundation.Mvvm.RelayCommand;

namespace Plugin.Platform.Trajectory.ViewModels
{
    /// <summary>
    /// 轨迹编辑器 ViewModel
    /// 负责：列表管理、新建/删除命令、导入、保存、回放编排
    /// </summary>
    public sealed partial class TrajectoryEditorViewModel : ObservableObject,
        INavigationAware,
        IRegionAware,
        IRegionMemberLifetime
    {
        /// <summary>
        /// Only the logger and the trajectory service are required constructor arguments; every
        /// other collaborator below may be null when it is not injected.
        /// </summary>
        private readonly ILogService _logger;
        private readonly ITrajectoryService _trajectoryService;
        private readonly TrajectoryInterpolator _interpolator;
        private readonly TrapezoidalPlanner _planner;
        private readonly IHardwareHandleTable _hardware;
        private readonly IEndpointDirectory? _endpoints;
        private readonly IMotionAxisCoordinator? _axisCoordinator;
        private readonly IDialogService? _dialogService;
        private readonly IEventAggregator? _toast;
        private readonly IInputDialogService? _inputDialogService;
        private readonly IFileDialogService? _fileDialogService;
        /// <summary>
        /// Name of the stored trajectory the rows were last loaded from or saved as.
        /// NewTrajectoryAsync sets it to null, so ResolveCurrentTrajectory then falls back to a
        /// lookup by TrajectoryName.
        /// </summary>
        private string? _currentTrajectoryName;

        // Playback Engine
        private TrajectoryPlayer? _player;
        /// <summary>
        /// Created per run and cancelled and disposed by StopPlayback, which also sets it back to
        /// null.
        /// </summary>
        private CancellationTokenSource? _playbackCts;

        // 播放状态事件（供视图订阅）
        public event EventHandler<PlaybackProgressEventArgs>? PlaybackProgress;
        public event EventHandler? PlaybackCompleted;
        public event EventHandler? PreviewResetRequested;
        public event EventHandler? PreviewRefreshRequested;

        /// <summary>
        /// Uses null-conditional access, so the call is skipped rather than throwing when no logger
        /// is present.
        /// </summary>
        public void LogError(string message)
        {
            _logger?.Error(message);
        }

        /// <summary>
        /// Holds name-only items, rebuilt from the service by LoadTrajectoryList; selecting one
        /// loads the full trajectory into CurrentPoints.
        /// </summary>
        public ObservableCollection<TrajectoryItem> TrajectoryList { get; } = new();
        /// <summary>
        /// Every add, remove or clear here re-raises IsPreviewEmpty through OnCurrentPointsChanged.
        /// </summary>
        public ObservableCollection<TrajectoryPointVm> CurrentPoints { get; } = new();

        /// <summary>
        /// Plain auto-property without change notification. ApplyTrajectory and NewTrajectoryAsync
        /// set it, and saving uses it as the stored name, with "Untitled" used when it is empty.
        /// </summary>
        public string TrajectoryName { get; set; } = string.Empty;

        // Commands
        public ICommand NewCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand RunCommand { get; }
        public ICommand PauseCommand { get; }
        public ICommand StopCommand { get; }

        #region IRegionMemberLifetime
        /// <summary>
        /// Keeps this instance alive in its region, so the rows, selection and any running player
        /// survive navigating away.
        /// </summary>
        public bool KeepAlive => true;
        #endregion

        #region INavigationAware
        /// <summary>
        /// Rebuilds the list on every visit; the selection and the loaded rows are not touched
        /// here.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            LoadTrajectoryList();
        }

        /// <summary>
        /// Returning true makes the region reuse this one instance for every navigation to the
        /// view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        #endregion

        #region Properties

        private TrajectoryItem? _selectedTrajectoryItem;
        /// <summary>
        /// Changing the selection loads that trajectory's points. Assigning the same instance again
        /// changes nothing, and assigning null clears the selection but leaves CurrentPoints as
        /// they are.
        /// </summary>
        public TrajectoryItem? SelectedTrajectoryItem
        {
            get => _selectedTrajectoryItem;
            set
            {
                if (!SetProperty(ref _selectedTrajectoryItem, value))
                {
                    return;
                }

                if (value != null)
                {
                    LoadTrajectory(value.Name);
                }
            }
        }

        // 速度倍率（绑定速度滑块）
        private double _speedPercent = 100;
        /// <summary>
        /// The value is truncated to an int for both the text and the player. For example, 99.7
        /// shows "99%" and sets an override of 99 on a running player.
        /// </summary>
        public double SpeedPercent
        {
            get => _speedPercent;
            set
            {
                if (SetProperty(ref _speedPercent, value))
                {
                    OnPropertyChanged(nameof(SpeedPercentText));
                    // 播放中实时生效
                    SetSpeedOverride((int)value);
                }
            }
        }

        public string SpeedPercentText => $"{(int)SpeedPercent}%";

        #endregion

        /// <summary>
        /// The interpolator, planner and hardware are stored with the null-forgiving operator, so
        /// these fields can still hold null; ComputeDryRun and AddCurrentPositionPointAsync test
        /// for that.
        /// </summary>
        public TrajectoryEditorViewModel(
            ILogService logger,
            ITrajectoryService trajectoryService,
            TrajectoryInterpolator? interpolator = null,
            TrapezoidalPlanner? planner = null,
            IHardwareHandleTable? hardware = null,
            IMotionAxisCoordinator? axisCoordinator = null,
            IDialogService? dialogService = null,
            IEventAggregator? toast = null,
            IInputDialogService? inputDialogService = null,
            IFileDialogService? fileDialogService = null,
            IEndpointDirectory? endpoints = null)
        {
            _logger = logger;
            _trajectoryService = trajectoryService;
            _interpolator = interpolator!;
            _planner = planner!;
            _hardware = hardware!;
            _endpoints = endpoints;
            _axisCoordinator = axisCoordinator;
            _dialogService = dialogService;
            _toast = toast;
            _inputDialogService = inputDialogService;
            _fileDialogService = fileDialogService;

            // Commands
            NewCommand = new AsyncRelayCommand(ExecuteNewAsync);
            // The selection is read when the command runs. With nothing selected,
            // DeleteTrajectoryAsync receives null and returns false without prompting.
            DeleteCommand = new AsyncRelayCommand(() => ExecuteDeleteAsync(SelectedTrajectoryItem!));
            RefreshCommand = new RelayCommand(_ => LoadTrajectoryList());
            // SpeedPercent is read and truncated at execution time, not when the command is built.
            RunCommand = new AsyncRelayCommand(() => RunAsync((int)SpeedPercent));
            PauseCommand = new RelayCommand(_ => TogglePause());
            StopCommand = new RelayCommand(_ => Stop());

            // Subscribed once here, so IsPreviewEmpty stays current for the whole lifetime of the
            // instance.
            CurrentPoints.CollectionChanged += OnCurrentPointsChanged;
        }

        private void OnCurrentPointsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(IsPreviewEmpty));
        }

        /// <summary>
        /// True for zero or one point, matching the two-point minimum that RunAsync and
        /// ComputeDryRun require.
        /// </summary>
        public bool IsPreviewEmpty => CurrentPoints.Count < 2;

        public TrajectoryPlayer? Player => _player;

        // 命令实体化——由 XAML 命令引用，回调委托给 Execute* 方法
        private async Task ExecuteNewAsync()
        {
            // The preview is reset and the new entry selected only after a successful create.
            // Selecting it reloads the empty trajectory from the service, which sets
            // _currentTrajectoryName to the new name.
            if (!await NewTrajectoryAsync())
            {
                return;
            }
            PreviewResetRequested?.Invoke(this, EventArgs.Empty);
            SelectTrajectoryByName(TrajectoryName);
        }

        /// <summary>
        /// The preview is reset only when the delete was confirmed and went through.
        /// </summary>
        private async Task ExecuteDeleteAsync(TrajectoryItem item)
        {
            if (!await DeleteTrajectoryAsync(item))
            {
                return;
            }

            PreviewResetRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 加载轨迹列表
        /// </summary>
        public void LoadTrajectoryList()
        {
            // Cleared before reading, so the list stays empty if the service throws; the error is
            // logged rather than shown.
            TrajectoryList.Clear();

            // 测试场景：未注入服务时不访问服务
            if (_trajectoryService == null) return;

            try
            {
                var trajectories = _trajectoryService.GetTrajectories();
                // Only the dictionary keys are used; each becomes a TrajectoryItem carrying just
                // the name.
                foreach (var kvp in trajectories)
                {
                    TrajectoryList.Add(new TrajectoryItem
                    {
                        Name = kvp.Key
                    });
                }
            }
            catch (Exception ex)
            {
                _logger?.Error($"加载轨迹列表失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches names ignoring case and takes the first hit. A blank name or no match sets the
        /// selection to null.
        /// </summary>
        public void SelectTrajectoryByName(string? trajectoryName)
        {
            if (string.IsNullOrWhiteSpace(trajectoryName))
            {
                SelectedTrajectoryItem = null;
                return;
            }

            SelectedTrajectoryItem = TrajectoryList.FirstOrDefault(
                t => string.Equals(t.Name, trajectoryName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 加载轨迹
        /// </summary>
        public bool LoadTrajectory(string name)
        {
            // Returns false for an unknown name or a service error; in both cases the rows already
            // shown are kept.
            if (_trajectoryService == null) return false;

            try
            {
                var trajectory = _trajectoryService.GetTrajectory(name);
                if (trajectory == null)
                {
                    return false;
                }

                ApplyTrajectory(trajectory);
                // Raised only after the rows have been replaced, so the view redraws from the
                // loaded points.
                PreviewRefreshRequested?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.Error($"加载轨迹失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Replaces every row and sets both the remembered stored name and the editable name to the
        /// loaded trajectory's name.
        /// </summary>
        private void ApplyTrajectory(SDM.Motion.Trajectory.Trajectory trajectory)
        {
            _currentTrajectoryName = trajectory.Name;
            TrajectoryName = trajectory.Name;

            // 加载点位
            CurrentPoints.Clear();
            // Row indexes are reassigned from list position, 0 to n-1, whatever index the stored
            // points carried.
            for (int i = 0; i < trajectory.Points.Count; i++)
            {
                CurrentPoints.Add(TrajectoryPointVm.From(trajectory.Points[i], i));
            }

            _logger?.Debug($"加载轨迹: {trajectory.Name}, {CurrentPoints.Count}个点");
        }

        /// <summary>
        /// 创建新轨迹
        /// </summary>
        public async Task<bool> NewTrajectoryAsync()
        {
            // 生成默认名称
            string defaultName =
                $"{Loc.T("Trajectory.NewNamePrefix", "新轨迹")}_{DateTime.Now:yyyyMMdd_HHmmss}";

            // Without an input dialog the timestamped default name is used directly, with no
            // prompt.
            var inputName = _inputDialogService == null
                ? defaultName
                : _inputDialogService.ShowInput(
                    Loc.T("Trajectory.Msg.EnterName", "请输入轨迹名称"),
                    Loc.T("Trajectory.Dlg.NewTrajectory", "新建轨迹"),
                    defaultName);
            // A null result means the input dialog was cancelled, which is not treated as an
            // error.
            if (inputName == null)
            {
                return false;
            }

            var trajectoryName = inputName.Trim();
            if (trajectoryName.Length == 0)
            {
                await ShowWarningAsync(
                    Loc.T("Trajectory.Msg.EnterName", "请输入轨迹名称"),
                    Loc.T("Trajectory.Dlg.Hint", "提示"));
                return false;
            }

            // Refuses a name the service already resolves, showing a warning instead of
            // overwriting the existing entry.
            if (_trajectoryService?.GetTrajectory(trajectoryName) != null)
            {
                await ShowWarningAsync(
                    string.Format(
                        Loc.T("Trajectory.Msg.NameExistsFormat", "轨迹 '{0}' 已存在，请使用其他名称"),
                        trajectoryName),
                    Loc.T("Trajectory.Dlg.Hint", "提示"));
                return false;
            }

            // 创建新轨迹并保存
            try
            {
                if (_trajectoryService != null)
                {
                    // Stores an empty trajectory on the default Cartesian axes through
                    // SaveChanges, so a failed Save rolls the list back and lands in the catch
                    // below.
                    SaveChanges(service => service.AddTrajectory(new SDM.Motion.Trajectory.Trajectory
                    {
                        Name = trajectoryName,
                        AxisCodes = TrajectoryAxisCodes.DefaultCartesian.ToList(),
                        Points = new List<TrajectoryPoint>()
                    }));
                    LoadTrajectoryList();
                }
                else
                {
                    // Without a service the name exists only in the on-screen list and nothing is
                    // persisted.
                    TrajectoryList.Add(new TrajectoryItem { Name = trajectoryName });
                }

                // Clearing the remembered name makes later saves and axis lookups resolve by the
                // new TrajectoryName.
                _currentTrajectoryName = null;
                TrajectoryName = trajectoryName;
                CurrentPoints.Clear();
                _logger?.Info($"新建轨迹: {trajectoryName}");
            }
            catch (Exception ex)
            {
                _logger?.Error($"新建轨迹失败: {ex.Message}");
                await ShowErrorAsync(
                    string.Format(
                        Loc.T("Trajectory.Msg.CreateFailedFormat", "新建失败: {0}"),
                        ex.Message),
                    Loc.T("Trajectory.Dlg.Error", "错误"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// 删除选中轨迹
        /// </summary>
        public async Task<bool> DeleteTrajectoryAsync(TrajectoryItem item)
        {
            // The delete command passes the selection, which may be null.
            if (item == null) return false;

            // The last argument makes the confirm answer false when no dialog service is present,
            // so nothing is deleted without an explicit OK.
            bool confirmed = await ConfirmAsync(
                string.Format(
                    Loc.T("Trajectory.Msg.DeleteConfirmFormat", "确定删除轨迹 '{0}'?"),
                    item.Name),
                Loc.T("Trajectory.Dlg.Confirm", "确认"),
                false);

            if (confirmed)
            {
                try
                {
                    SaveChanges(service => service.RemoveTrajectory(item.Name));
                    LoadTrajectoryList();
                    _logger?.Info($"删除轨迹: {item.Name}");
                    return true;
                }
                catch (Exception ex)
                {
                    _logger?.Error($"删除轨迹失败: {ex.Message}");
                    await ShowErrorAsync($"删除失败: {ex.Message}", Loc.T("Trajectory.Dlg.Error", "错误"));
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// 执行 DryRun 干跑（计算理论运行时间和弧长）
        /// </summary>
        public DryRunCalcResult ComputeDryRun()
        {
            // Needs both engines and at least two rows; otherwise it returns NotReady without
            // logging anything.
            if (_interpolator == null || _planner == null || CurrentPoints.Count < 2)
            {
                return DryRunCalcResult.NotReady;
            }

            // Converts the rows as they stand now, so unsaved edits are included in the estimate.
            var controlPoints = CurrentPointsToTrajectoryPoints();
            // Interpolates with a 1 mm segment length and plans with fixed limits of 200 mm/s and
            // 1000 mm/s², starting and ending at rest. The points' velocities still cap the
            // planned speed of each sample.
            var segments = _interpolator.Interpolate(controlPoints, new InterpolationSettings
            {
                Type = InterpolationType.CatmullRom,
                SegmentLengthMm = 1
            });

            var planResult = _planner.Plan(segments, new PlannerSettings
            {
                MaxVelocity = 200,
                MaxAcceleration = 1000,
                StartVelocity = 0,
                EndVelocity = 0
            });

            _logger?.Info($"DryRun: 弧长={planResult.TotalArcLength:F1}mm, " +
                         $"时间={planResult.EstimatedTimeSec:F2}s, " +
                         $"Vmax={planResult.MaxVelocity:F1}mm/s");

            // The last value is the number of planned segments, taken from the plan result.
            return new DryRunCalcResult(
                true,
                planResult.TotalArcLength,
                planResult.EstimatedTimeSec,
                planResult.MaxVelocity,
                planResult.Segments.Count);
        }

        public Task NotifyDryRunNotReadyAsync()
        {
            return ShowMessageAsync(
                Loc.T("Trajectory.Msg.NeedTwoPointsAndPlanner", "需要至少2个轨迹点和插补/规划器"),
                Loc.T("Trajectory.Dlg.Hint", "提示"));
        }

        public Task NotifyDryRunFailedAsync(string message)
        {
            _logger?.Error("DryRun 失败: " + message);
            return ShowErrorAsync(
                string.Format(
                    Loc.T("Trajectory.Msg.DryRunFailedFormat", "DryRun 失败: {0}"),
                    message),
                Loc.T("Trajectory.Dlg.Error", "错误"));
        }

        /// <summary>
        /// 示教当前位置
        /// </summary>
        public async Task TeachAsync()
        {
            // 示教通常需要用户移动轴到位置后，再读取 CurrentPosition
            _logger?.Info("示教当前位置");
            // The prompt is awaited first, so axis positions are read only after the user closes
            // it. Without a dialog service they are read at once.
            await ShowMessageAsync(
                Loc.T("Trajectory.Msg.TeachPrompt", "请移动轴到目标位置后点击确认"),
                Loc.T("Trajectory.Dlg.Teach", "示教"));
            await AddCurrentPositionPointAsync();
        }

        /// <summary>
        /// 相机示教：以当前轴位置追加一个点
        /// </summary>
        public Task<bool> AddCameraTeachPointAsync() => AddCurrentPositionPointAsync();

        /// <summary>
        /// Appends a point at the current position of the axes that the current trajectory binds
        /// to x, y and z, resolved through the handle table as playback resolves them.
        /// </summary>
        private async Task<bool> AddCurrentPositionPointAsync()
        {
            // Axis handles come from the stored trajectory's AxisBindings. A code with a missing
            // or blank binding yields null, which blocks teaching.
            var bindings = ResolveCurrentTrajectory(TrajectoryName)?.AxisBindings;
            var handles = TrajectoryAxisCodes.DefaultCartesian
                .Select(code => bindings != null && bindings.TryGetValue(code, out var handleName) && !string.IsNullOrWhiteSpace(handleName) ? handleName : null)
                .ToArray();
            // Stops if hardware is absent or any Cartesian code is unbound; handles 0, 1 and 2 are
            // then read as X, Y and Z.
            if (_hardware == null || handles.Any(handleName => handleName == null))
            {
                await ShowWarningAsync(
                    Loc.T("Trajectory.Msg.TeachAxesUnavailable", "硬件不可用或 X/Y/Z 轴未绑定，无法示教"),
                    Loc.T("Trajectory.Dlg.Teach", "示教"));
                return false;
            }

            // Appended after the last row with the next index, using the same defaults as import:
            // velocity 100, acceleration 1000.
            CurrentPoints.Add(new TrajectoryPointVm
            {
                Index = CurrentPoints.Count,
                X = _hardware.GetAxis(handles[0]!).CurrentPosition,
                Y = _hardware.GetAxis(handles[1]!).CurrentPosition,
                Z = _hardware.GetAxis(handles[2]!).CurrentPosition,
                Velocity = 100.0,
                Acceleration = 1000.0,
            });
            return true;
        }

        public async Task<bool> ImportPointsFromFileAsync()
        {
            if (_fileDialogService == null)
            {
                await ShowWarningAsync(
                    Loc.T("Trajectory.Msg.FileDialogUnavailable", "文件选择服务不可用"),
                    Loc.T("Trajectory.Dlg.Hint", "提示"));
                return false;
            }

            // Only the first selected file is imported; a cancelled dialog or an empty selection
            // returns false.
            var files = _fileDialogService.ShowOpenFileDialog(
                Loc.T("Trajectory.Import.Title", "导入轨迹点"),
                Loc.T("Trajectory.Import.Filter", "CSV 文件|*.csv|文本文件|*.txt|所有文件|*.*"));
            if (files == null || files.Length == 0)
            {
                return false;
            }

            return await ImportPointsFromFileAsync(files[0]);
        }

        public async Task<bool> ImportPointsFromFileAsync(string path)
        {
            // Read errors from the file are not caught by the FormatException handler in
            // ImportPointsFromLinesAsync.
            return await ImportPointsFromLinesAsync(await System.IO.File.ReadAllLinesAsync(path));
        }

        /// <summary>
        /// Any FormatException from parsing becomes an error dialog and a false result.
        /// confirmReplace set to false skips the replace prompt.
        /// </summary>
        public async Task<bool> ImportPointsFromLinesAsync(IEnumerable<string> lines, bool confirmReplace = true)
        {
            try
            {
                var importedPoints = ParseImportedPoints(lines);
                return await ReplaceCurrentPointsAsync(importedPoints, confirmReplace);
            }
            catch (FormatException ex)
            {
                await ShowErrorAsync(
                    string.Format(
                        Loc.T("Trajectory.Msg.ImportFailedFormat", "导入失败: {0}"),
                        ex.Message),
                    Loc.T("Trajectory.Dlg.Error", "错误"));
                return false;
            }
        }

        /// <summary>
        /// Parses one point per data row. Blank lines and lines starting with '#' are skipped, and
        /// an optional header row maps columns by name. Without a header, columns are positional:
        /// x, y, z, velocity, acceleration, move type, remark. For example, "1,2,3" gives x=1, y=2,
        /// z=3, velocity 100, acceleration 1000, type PTP and an empty remark.
        /// </summary>
        public static IReadOnlyList<TrajectoryPointVm> ParseImportedPoints(IEnumerable<string> lines)
        {
            var points = new List<TrajectoryPointVm>();
            Dictionary<string, int>? header = null;

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                var cells = SplitDelimitedLine(line);
                if (cells.Count == 0)
                {
                    continue;
                }

                // Only the first row that looks like a header is used as one, and every later row
                // is then read by column name.
                if (header is null && LooksLikeHeader(cells))
                {
                    header = BuildHeaderMap(cells);
                    continue;
                }

                // x, y and z must parse. A missing or bad value throws FormatException and aborts
                // the whole import, so no rows are applied.
                var x = ReadRequiredDouble(cells, header, 0, "x");
                var y = ReadRequiredDouble(cells, header, 1, "y");
                var z = ReadRequiredDouble(cells, header, 2, "z");
                var velocity = ReadOptionalDouble(cells, header, 3, 100, "velocity", "vel", "speed", "v");
                var acceleration = ReadOptionalDouble(cells, header, 4, 1000, "acceleration", "accel", "acc", "a");
                var moveType = ReadOptionalString(cells, header, 5, "PTP", "movetype", "move", "type");
                var remark = ReadOptionalString(cells, header, 6, string.Empty, "remark", "note", "comment");

                points.Add(new TrajectoryPointVm
                {
                    Index = points.Count,
                    X = x,
                    Y = y,
                    Z = z,
                    Velocity = velocity,
                    Acceleration = acceleration,
                    MoveType = string.IsNullOrWhiteSpace(moveType) ? "PTP" : moveType.Trim().ToUpperInvariant(),
                    Remark = remark
                });
            }

            // A file that has only comments, blanks or a header is rejected instead of clearing
            // the current rows.
            if (points.Count == 0)
            {
                throw new FormatException(Loc.T("Trajectory.Msg.ImportEmpty", "文件中没有可导入的轨迹点"));
            }

            return points;
        }

        /// <summary>
        /// Asks before replacing only when rows already exist. Without a dialog service the answer
        /// is yes, so the import proceeds.
        /// </summary>
        private async Task<bool> ReplaceCurrentPointsAsync(IReadOnlyList<TrajectoryPointVm> points, bool confirmReplace = true)
        {
            if (CurrentPoints.Count > 0 && confirmReplace)
            {
                bool confirmed = await ConfirmAsync(
                    Loc.T("Trajectory.Msg.ImportReplaceConfirm", "导入会替换当前轨迹点，是否继续？"),
                    Loc.T("Trajectory.Dlg.Confirm", "确认"),
                    true);
                if (!confirmed)
                {
                    return false;
                }
            }

            // Renumbers the imported points to match their new positions, 0 to n-1.
            CurrentPoints.Clear();
            foreach (var point in points)
            {
                point.Index = CurrentPoints.Count;
                CurrentPoints.Add(point);
            }

            _logger?.Info($"导入轨迹点: {points.Count} 个");
            return true;
        }

        /// <summary>
        /// Splits a row into trimmed cells. A row with no comma, semicolon or tab is split on runs
        /// of whitespace, so "1 2  3" gives three cells.
        /// </summary>
        private static List<string> SplitDelimitedLine(string line)
        {
            if (!line.Contains(',') && !line.Contains(';') && !line.Contains('\t'))
            {
                return line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries)
                    .Select(cell => cell.Trim())
                    .ToList();
            }

            // The delimiter is chosen per row by priority: tab, then semicolon, then comma. For
            // example, "1;2,5;3" splits on ';' into "1", "2,5" and "3".
            var delimiter = line.Contains('\t') ? '\t' : line.Contains(';') ? ';' : ',';
            var cells = new List<string>();
            var builder = new System.Text.StringBuilder();
            var inQuotes = false;
            // Double quotes toggle a quoted span and are dropped, so a delimiter inside quotes
            // stays in the cell. For example, the remark in 1,2,3,100,1000,PTP,"a, b" reads "a,
            // b".
            foreach (var ch in line)
            {
                if (ch == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }
                if (ch == delimiter && !inQuotes)
                {
                    cells.Add(builder.ToString().Trim());
                    builder.Clear();
                    continue;
                }
                builder.Append(ch);
            }
            // The last cell is always added, so a trailing delimiter yields an empty final cell,
            // which optional columns treat as missing.
            cells.Add(builder.ToString().Trim());
            return cells;
        }

        private static bool LooksLikeHeader(IReadOnlyList<string> cells)
        {
            // A row counts as a header if any cell normalizes to x, y, z, velocity or movetype.
            return cells.Any(cell => NormalizeHeader(cell) switch
            {
                "x" or "y" or "z" or "velocity" or "movetype" => true,
                _ => false,
            });
        }

        private static Dictionary<string, int> BuildHeaderMap(IReadOnlyList<string> cells)
        {
            // Keys ignore case. Cells that normalize to nothing are skipped, and for repeated
            // names the first column wins.
            var header = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < cells.Count; i++)
            {
                var name = NormalizeHeader(cells[i]);
                if (name.Length > 0 && !header.ContainsKey(name))
                {
                    header[name] = i;
                }
            }
            return header;
        }

        private static string NormalizeHeader(string value)
        {
            // Keeps only letters and digits, in lower case. For example, "Move Type" becomes
            // "movetype" and "X (mm)" becomes "xmm".
            var chars = value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray();
            return new string(chars);
        }

        private static double ReadRequiredDouble(
            IReadOnlyList<string> cells,
            Dictionary<string, int>? header,
            int fallbackIndex,
            params string[] names)
        {
            var text = ReadCell(cells, header, fallbackIndex, names);
            if (TryParseDouble(text, out var value))
            {
                return value;
            }
            // The bad cell text is placed in the message, which ImportPointsFromLinesAsync shows
            // to the user.
            throw new FormatException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Trajectory.Msg.ImportBadNumberFormat", "数值无效: {0}"), text));
        }

        private static double ReadOptionalDouble(
            IReadOnlyList<string> cells,
            Dictionary<string, int>? header,
            int fallbackIndex,
            double defaultValue,
            params string[] names)
        {
            // An empty or whitespace cell takes the default; a non-empty cell that does not parse
            // throws like a required one.
            var text = ReadCell(cells, header, fallbackIndex, names);
            if (string.IsNullOrWhiteSpace(text))
            {
                return defaultValue;
            }
            if (TryParseDouble(text, out var value))
            {
                return value;
            }
            throw new FormatException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Trajectory.Msg.ImportBadNumberFormat", "数值无效: {0}"), text));
        }

        private static string ReadOptionalString(
            IReadOnlyList<string> cells,
            Dictionary<string, int>? header,
            int fallbackIndex,
            string defaultValue,
            params string[] names)
        {
            var text = ReadCell(cells, header, fallbackIndex, names);
            // Returns the untrimmed cell text when it is not blank; trimming the move type happens
            // in the caller.
            return string.IsNullOrWhiteSpace(text) ? defaultValue : text;
        }

        private static string ReadCell(
            IReadOnlyList<string> cells,
            Dictionary<string, int>? header,
            int fallbackIndex,
            params string[] names)
        {
            // With a header, the first alias found in the map wins. For example, velocity tries
            // velocity, vel, speed and v in that order. If no alias maps to a column, the result
            // is empty and the positional index is not used.
            if (header is not null)
            {
                foreach (var name in names.Select(NormalizeHeader))
                {
                    if (header.TryGetValue(name, out var index) && index >= 0 && index < cells.Count)
                    {
                        return cells[index];
                    }
                }
                return string.Empty;
            }

            // Without a header, a row shorter than the index yields an empty string rather than an
            // error.
            return fallbackIndex >= 0 && fallbackIndex < cells.Count ? cells[fallbackIndex] : string.Empty;
        }

        private static bool TryParseDouble(string text, out double value)
        {
            // Invariant culture is tried first, so "1.5" always parses. The current culture is
            // tried next, which lets "1,5" parse where the comma is the decimal separator.
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// 根据当前点位构建轨迹
        /// </summary>
        public SDM.Motion.Trajectory.Trajectory BuildCurrentTrajectory()
        {
            // Builds a Trajectory from the current rows under TrajectoryName, or "Untitled" when
            // it is empty, on the default Cartesian axes.
            var trajectory = new SDM.Motion.Trajectory.Trajectory
            {
                Name = string.IsNullOrEmpty(TrajectoryName) ? "Untitled" : TrajectoryName,
                AxisCodes = TrajectoryAxisCodes.DefaultCartesian.ToList(),
                Points = new List<TrajectoryPoint>()
            };

            // Reusing the stored TrajId and copying its axis bindings into a new case-insensitive
            // dictionary lets saving and playback keep the existing hardware mapping.
            var existingTrajectory = ResolveCurrentTrajectory(trajectory.Name);
            if (existingTrajectory is not null)
            {
                trajectory.TrajId = existingTrajectory.TrajId;
                trajectory.AxisBindings = new Dictionary<string, string>(existingTrajectory.AxisBindings, StringComparer.OrdinalIgnoreCase);
            }

            foreach (var vm in CurrentPoints)
            {
                var axisPositions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["x"] = vm.X,
                    ["y"] = vm.Y,
                    ["z"] = vm.Z
                };

                // Each point carries x/y/z positions, the row index, the move type (PTP when null)
                // and the velocity.
                trajectory.Points.Add(new TrajectoryPoint
                {
                    Index = vm.Index,
                    AxisPositions = axisPositions,
                    MoveType = vm.MoveType ?? "PTP",
                    Velocity = vm.Velocity
                });
            }

            return trajectory;
        }

        public async Task<bool> SaveCurrentTrajectoryAsync()
        {
            // Saving needs a name; an empty TrajectoryName only warns and returns false.
            if (string.IsNullOrEmpty(TrajectoryName))
            {
                await ShowWarningAsync(
                    Loc.T("Trajectory.Msg.EnterName", "请输入轨迹名称"),
                    Loc.T("Trajectory.Dlg.Hint", "提示"));
                return false;
            }

            try
            {
                if (_trajectoryService == null)
                {
                    throw new InvalidOperationException("轨迹服务未就绪，无法保存。");
                }
                var trajectory = BuildCurrentTrajectory();
                // Keeps the original creation time when this save replaces an existing entry.
                var existingTrajectory = ResolveCurrentTrajectory(trajectory.Name);
                if (existingTrajectory is not null)
                {
                    trajectory.CreatedAt = existingTrajectory.CreatedAt;
                }
                SaveChanges(service =>
                {
                    // Updates when the entry resolves by its remembered name or by its current
                    // name, and adds it otherwise.
                    if (existingTrajectory is not null || service.GetTrajectory(trajectory.Name) is not null)
                    {
                        service.UpdateTrajectory(trajectory);
                    }
                    else
                    {
                        service.AddTrajectory(trajectory);
                    }
                });

                // From here on, the rows are tied to the saved name for later saves and axis
                // lookups.
                _currentTrajectoryName = trajectory.Name;
                LoadTrajectoryList();
                _logger?.Info($"保存轨迹: {trajectory.Name}");

                // 发布成功提示
                if (_toast != null)
                {
                    ToastNotificationPublisher.PublishToast(
                        _toast,
                        Loc.T("Trajectory.Msg.SaveSuccess", "保存成功"),
                        ToastLevel.Success,
                        3000);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger?.Error($"保存轨迹失败: {ex.Message}");
                await ShowErrorAsync(
                    string.Format(
                        Loc.T("Trajectory.Msg.SaveFailedFormat", "保存失败: {0}"),
                        ex.Message),
                    Loc.T("Trajectory.Dlg.Error", "错误"));
                return false;
            }
        }

        private void SaveChanges(Action<ITrajectoryService> change)
        {
            // Snapshots the list with each entry's ModifiedAt, then applies the change and calls
            // Save. If either throws, the service is emptied, the snapshot is re-added and the
            // exception is rethrown to the caller.
            var service = _trajectoryService ?? throw new InvalidOperationException("轨迹服务未就绪，无法保存。");
            var previous = service
                .ListTrajectories()
                .Select(trajectory => (Trajectory: trajectory, ModifiedAt: trajectory.ModifiedAt))
                .ToArray();

            try
            {
                change(service);
                service.Save();
            }
            catch
            {
                // Removes everything the failed change may have added before restoring the
                // snapshot.
                foreach (var trajectory in service.ListTrajectories())
                {
                    service.RemoveTrajectory(trajectory.Name);
                }

                foreach (var item in previous)
                {
                    service.AddTrajectory(item.Trajectory);
                    // ModifiedAt is set again after AddTrajectory, so the restored entries keep
                    // the timestamps they had before the rollback.
                    item.Trajectory.ModifiedAt = item.ModifiedAt;
                }

                // Rethrows the original exception after the rollback, so callers still show their
                // error dialog.
                throw;
            }
        }

        /// <summary>
        /// Resolves the stored entry behind the rows, trying the remembered name first and then the
        /// given name.
        /// </summary>
        private SDM.Motion.Trajectory.Trajectory? ResolveCurrentTrajectory(string trajectoryName)
        {
            if (_trajectoryService == null)
            {
                return null;
            }

            // Looking up by the remembered name first means an edited TrajectoryName still
            // resolves to the entry the rows were loaded from.
            if (!string.IsNullOrWhiteSpace(_currentTrajectoryName))
            {
                var byCurrentName = _trajectoryService.GetTrajectory(_currentTrajectoryName);
                if (byCurrentName is not null)
                {
                    return byCurrentName;
                }
            }

            return _trajectoryService.GetTrajectory(trajectoryName);
        }

        /// <summary>
        /// 运行轨迹回放
        /// </summary>
        public async Task RunAsync(int speedPercent)
        {
            // Refuses playback with fewer than two rows, showing a warning.
            if (CurrentPoints.Count < 2)
            {
                await ShowWarningAsync(
                    Loc.T("Trajectory.Msg.NeedTwoPoints", "请至少添加 2 个轨迹点"),
                    Loc.T("Trajectory.Dlg.Hint", "提示"));
                return;
            }

            // Ends any earlier run first, so only one player is ever attached.
            StopPlayback();

            var trajectory = BuildCurrentTrajectory();

            // Each run gets a new player built from the current collaborators, with the speed
            // override set before playing.
            _player = new TrajectoryPlayer(_logger, _hardware, _axisCoordinator, _interpolator, _planner, _endpoints);
            _player.SpeedOverride = speedPercent;
            _player.ProgressChanged += OnPlayerProgress;
            _player.PlaybackCompleted += OnPlayerCompleted;
            _playbackCts = new CancellationTokenSource();

            _logger?.Info($"开始运行轨迹 '{trajectory.Name}', 速度倍率: {speedPercent}%, 点数: {trajectory.Points.Count}");
            PlaybackStarted?.Invoke(this, EventArgs.Empty);

            try
            {
                // Plays the rows as they are now, including unsaved edits.
                await _player.PlayAsync(trajectory, _playbackCts.Token);
            }
            catch (OperationCanceledException)
            {
                _logger?.Info("轨迹回放已取消");
            }
            catch (Exception ex)
            {
                _logger?.Error($"轨迹回放异常: {ex.Message}");
                await ShowErrorAsync(
                    string.Format(
                        Loc.T("Trajectory.Msg.PlaybackFailedFormat", "回放异常: {0}"),
                        ex.Message),
                    Loc.T("Trajectory.Dlg.Error", "错误"));
            }
            finally
            {
                // Raised on every exit once playback has started, whether it finished, was
                // cancelled or failed.
                PlaybackStopped?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler? PlaybackStarted;
        public event EventHandler? PlaybackStopped;

        public void SetSpeedOverride(int speedPercent)
        {
            // Ignored when nothing is playing; during playback the new percentage takes effect at
            // once.
            if (_player != null)
                _player.SpeedOverride = speedPercent;
        }

        public void TogglePause()
        {
            if (_player == null) return;

            // Acts only in the Playing and Paused states; any other state leaves the player
            // untouched.
            if (_player.State == PlaybackState.Playing)
            {
                _player.Pause();
                _logger?.Info("暂停轨迹");
            }
            else if (_player.State == PlaybackState.Paused)
            {
                _player.Resume();
                _logger?.Info("继续轨迹");
            }
        }

        public void Stop()
        {
            StopPlayback();
            _logger?.Warn("停止轨迹");
        }

        /// <summary>
        /// Stops the player, cancels and disposes the token, then unsubscribes and drops the player
        /// so late events are no longer forwarded. Calling it twice does nothing the second time.
        /// </summary>
        public void StopPlayback()
        {
            _player?.Stop();
            _playbackCts?.Cancel();
            _playbackCts?.Dispose();
            _playbackCts = null;

            if (_player != null)
            {
                _player.ProgressChanged -= OnPlayerProgress;
                _player.PlaybackCompleted -= OnPlayerCompleted;
                _player = null;
            }
        }

        private void OnPlayerProgress(object? sender, PlaybackProgressEventArgs args)
        {
            PlaybackProgress?.Invoke(this, args);
        }

        private void OnPlayerCompleted(object? sender, EventArgs args)
        {
            PlaybackCompleted?.Invoke(this, args);
        }

        /// <summary>
        /// Only OK counts as confirmation. Without a dialog service the caller's default answer is
        /// returned.
        /// </summary>
        private async Task<bool> ConfirmAsync(string message, string title, bool whenUnavailable)
        {
            if (_dialogService is null)
            {
                return whenUnavailable;
            }

            var result = await _dialogService.ShowConfirmAsync(message, title);
            return result.Result == ButtonResult.OK;
        }

        private Task ShowMessageAsync(string message, string title)
        {
            // Returns a completed task when no dialog service is present, so the message is
            // skipped.
            return _dialogService?.ShowMessageAsync(message, title) ?? Task.CompletedTask;
        }

        private Task ShowWarningAsync(string message, string title)
        {
            return _dialogService?.ShowWarningAsync(message, title) ?? Task.CompletedTask;
        }

        private Task ShowErrorAsync(string message, string title)
        {
            return _dialogService?.ShowErrorAsync(message, title) ?? Task.CompletedTask;
        }

        /// <summary>
        /// 转换当前 CurrentPoints 为 TrajectoryPoint 列表（供 DryRun/Planner 使用）
        /// </summary>
        public List<TrajectoryPoint> CurrentPointsToTrajectoryPoints()
        {
            // Unlike BuildCurrentTrajectory, these points carry no move type; only the index, the
            // x/y/z positions and the velocity are copied.
            var pts = new List<TrajectoryPoint>();
            foreach (var p in CurrentPoints)
            {
                var axisPositions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["x"] = p.X,
                    ["y"] = p.Y,
                    ["z"] = p.Z
                };

                pts.Add(new TrajectoryPoint
                {
                    Index = p.Index,
                    AxisPositions = axisPositions,
                    Velocity = p.Velocity
                });
            }
            return pts;
        }

    }
}
