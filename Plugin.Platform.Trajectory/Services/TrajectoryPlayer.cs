/*
 * Plays a trajectory back on motion axes and digital outputs, either point by point or as
 * interpolated, speed-planned micro-segments, and can compute plan figures without moving
 * anything. Both playback methods share one set of run state (the trajectory, the current index,
 * the state value, a pause event and a linked cancellation source), which Pause, Resume and Stop
 * act on from other callers. Each step goes through a motion helper that drives axes through the
 * coordinator when both hardware and coordinator are injected, and otherwise only waits for a
 * simulated time. Progress and completion are reported through events raised from inside the
 * playback loop.
 */
using SDM.Core.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Motion.Trajectory;

namespace Plugin.Platform.Trajectory.Services;

/// <summary>回放状态。</summary>
public enum PlaybackState
{
    Stopped,
    Playing,
    Paused,
}

/// <summary>
/// 轨迹回放服务。
/// </summary>
public class TrajectoryPlayer
{
    /// <summary>
    /// Together with _axisCoordinator this decides the mode: if either is null, every move becomes
    /// a timed delay only.
    /// </summary>
    private readonly IHardwareHandleTable? _hardware;
    /// <summary>
    /// Used only to resolve digital outputs for IO actions; a point with matching IO actions throws
    /// when this is null.
    /// </summary>
    private readonly SDM.Equipment.Abstractions.IEndpointDirectory? _endpoints;
    private readonly IMotionAxisCoordinator? _axisCoordinator;
    /// <summary>
    /// When this or _planner is null, interpolated playback falls back to point playback and dry
    /// runs return an error result.
    /// </summary>
    private readonly TrajectoryInterpolator? _interpolator;
    private readonly TrapezoidalPlanner? _planner;
    private readonly ILogService _logger;
    /// <summary>
    /// Set by each playback start and kept afterwards, so GotoPointAsync and the motion helpers use
    /// the last played trajectory.
    /// </summary>
    private SDM.Motion.Trajectory.Trajectory? _trajectory;
    /// <summary>
    /// Holds a point index in point playback but a micro-segment index in interpolated playback,
    /// while TotalPoints always reports the trajectory's point count.
    /// </summary>
    private int _currentIndex;
    /// <summary>
    /// Non-null only while a playback run owns it; a run's finally block clears it only if it still
    /// refers to that run's source.
    /// </summary>
    private CancellationTokenSource? _stopCts;

    private PlaybackState _state = PlaybackState.Stopped;
    /// <summary>
    /// Percent applied to motion speed; 100 leaves planned velocities unchanged.
    /// </summary>
    private int _speedOverride = 100;
    /// <summary>
    /// Starts signalled, meaning not paused; Reset makes the loop block at its next step and Set
    /// lets it continue.
    /// </summary>
    private readonly ManualResetEventSlim _pauseEvent = new(true);

    /// <summary>回放状态。</summary>
    public PlaybackState State => _state;

    /// <summary>当前点索引。</summary>
    public int CurrentIndex => _currentIndex;

    /// <summary>总点数。</summary>
    public int TotalPoints => _trajectory?.Points.Count ?? 0;

    /// <summary>速度倍率(1~200%)，直接控制回放实际速度。</summary>
    public int SpeedOverride
    {
        get => _speedOverride;
        // Clamps into 1..200, e.g. 250 becomes 200 and 0 or a negative value becomes 1, so the
        // delay math below never divides by zero.
        set => _speedOverride = Math.Max(1, Math.Min(200, value));
    }

    /// <summary>进度变更事件。</summary>
    public event EventHandler<PlaybackProgressEventArgs>? ProgressChanged;

    /// <summary>回放完成事件。</summary>
    public event EventHandler? PlaybackCompleted;

    /// <summary>创建回放服务。运动及 IO 通过注入获取，未绑定硬件时降级为仿真模式。</summary>
    public TrajectoryPlayer(
        ILogService logger,
        IHardwareHandleTable? hardware = null,
        IMotionAxisCoordinator? axisCoordinator = null,
        TrajectoryInterpolator? interpolator = null,
        TrapezoidalPlanner? planner = null,
        SDM.Equipment.Abstractions.IEndpointDirectory? endpoints = null)
    {
        _logger = logger;
        // None of the optional services is checked here; each method picks its own fallback when
        // one is null.
        _hardware = hardware;
        _axisCoordinator = axisCoordinator;
        _interpolator = interpolator;
        _planner = planner;
        _endpoints = endpoints;
    }

    /// <summary>开始回放轨迹。</summary>
    /// <param name="trajectory">轨迹。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task PlayAsync(
        SDM.Motion.Trajectory.Trajectory trajectory,
        CancellationToken ct = default)
    {
        // A paused run is still in playback, so a call made while Paused is rejected as well.
        if (_state != PlaybackState.Stopped)
        {
            _logger.Warn("已在回放中");
            return;
        }

        _trajectory = trajectory;
        _currentIndex = 0;
        _state = PlaybackState.Playing;
        // The linked source lets both the caller's token and Stop end the run; it is replaced on
        // every start, so Stop only cancels the most recent playback, and this run keeps its own.
        var stopCts = _stopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Clears a pause left over from an earlier run so the first step doesn't block.
        _pauseEvent.Set();

        _logger.Info($"开始回放轨迹: {trajectory.Name}, 共 {trajectory.Points.Count} 个点");

        // Only a warning; the run proceeds, and ExecuteMotionAsync substitutes a fixed delay for
        // each point.
        if (_hardware == null || _axisCoordinator == null)
        {
            _logger.Warn($"轨迹回放未绑定硬件（IHardwareHandleTable/IMotionAxisCoordinator），本次回放仅为时间仿真，不会驱动任何轴与 IO: {trajectory.Name}");
        }

        try
        {
            for (var i = 0; i < trajectory.Points.Count; i++)
            {
                // Checked before every point, so Stop ends the run at the next step boundary even
                // if the current motion returned without observing the token.
                stopCts.Token.ThrowIfCancellationRequested();
                // Only a paused run waits, on a pool thread, never the caller's (UI) thread; Stop
                // sets the event as well as cancelling, so a paused loop wakes and then throws.
                if (!_pauseEvent.IsSet) await Task.Run(() => _pauseEvent.Wait(stopCts.Token));
                // Set after any pause wait, so CurrentIndex names the point about to run.
                _currentIndex = i;

                // Progress is i divided by the count, so it never reaches 100 here; with 4 points
                // the events report 0, 25, 50 and 75 percent.
                var point = trajectory.Points[i];

                // 触发进度事件
                ProgressChanged?.Invoke(this, new PlaybackProgressEventArgs
                {
                    CurrentIndex = i,
                    TotalPoints = trajectory.Points.Count,
                    CurrentPoint = point,
                    ProgressPercent = (double)i / trajectory.Points.Count * 100,
                });

                // IO前置操作
                ExecuteIoActions(point.IoActions, "Before", stopCts.Token);

                // 运动到目标点
                await ExecuteMotionAsync(point, stopCts.Token);

                // IO后置操作
                ExecuteIoActions(point.IoActions, "After", stopCts.Token);

                // 等待
                if (point.WaitTimeMs > 0)
                {
                    // Dwell also ends early on Stop, since the delay observes the linked token and
                    // throws OperationCanceledException.
                    await Task.Delay(point.WaitTimeMs, stopCts.Token);
                }
            }

            // Catches a Stop that landed after the last step returned normally, so a stopped run
            // never raises PlaybackCompleted.
            stopCts.Token.ThrowIfCancellationRequested();
            // State becomes Stopped before the event fires, so a PlaybackCompleted handler may
            // start a new playback; the finally block then sees a different source and leaves it
            // alone.
            _state = PlaybackState.Stopped;
            _logger.Info($"轨迹回放完成: {trajectory.Name}");
            PlaybackCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            _logger.Info("轨迹回放被取消");
            throw; // OperationCanceledException 让调用者感知取消
        }
        catch (Exception ex)
        {
            _logger.Error($"轨迹回放错误: {ex.Message}");
            throw; // 让调用者感知异常
        }
        finally
        {
            // Runs on every exit path; state is Stopped after completion, cancellation or failure,
            // unless a newer playback has started since a Stop.
            if (_stopCts == stopCts) { _state = PlaybackState.Stopped; _stopCts = null; }
            stopCts.Dispose();
        }
    }

    /// <summary>开始插补回放（插补 + 速度规划）。</summary>
    /// <param name="trajectory">轨迹。</param>
    /// <param name="interpSettings">插补设置，为空则使用默认。</param>
    /// <param name="plannerSettings">规划设置，为空则使用默认。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task PlayInterpolatedAsync(
        SDM.Motion.Trajectory.Trajectory trajectory,
        InterpolationSettings? interpSettings = null,
        PlannerSettings? plannerSettings = null,
        CancellationToken ct = default)
    {
        if (_state != PlaybackState.Stopped)
        {
            _logger.Warn("已在回放中");
            return;
        }

        // Falls back to PlayAsync with the raw points, which also runs the points' IO actions; the
        // interpolated loop below runs none.
        if (_interpolator == null || _planner == null)
        {
            _logger.Warn(SDM.UI.Foundation.Localization.Loc.T("Trajectory.Msg.InterpolatorFallback", "插补器或规划器不可用，退回原始回放"));
            await PlayAsync(trajectory, ct);
            return;
        }

        // 插补
        interpSettings ??= new InterpolationSettings();
        // Interpolation and planning run before any state changes and outside the try, so an
        // exception here leaves the player Stopped with no run started.
        var segments = _interpolator.Interpolate(trajectory.Points, interpSettings);
        if (segments.Count == 0)
        {
            _logger.Warn(SDM.UI.Foundation.Localization.Loc.T("Trajectory.Msg.InterpolationEmptyWarn", "插补结果为空"));
            // An empty result returns without starting a run, raising neither progress nor
            // completion events.
            return;
        }

        // 速度规划
        plannerSettings ??= new PlannerSettings { MaxVelocity = trajectory.DefaultVelocity };
        // Without settings, the plan takes the trajectory's DefaultVelocity as its maximum
        // velocity.
        var planResult = _planner.Plan(segments, plannerSettings);

        _trajectory = trajectory;
        _currentIndex = 0;
        _state = PlaybackState.Playing;
        var stopCts = _stopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _pauseEvent.Set();

        _logger.Info($"开始插补回放: {trajectory.Name}, {planResult.Segments.Count} 微段, " +
            $"弧长={planResult.TotalArcLength:F1}mm, 预计={planResult.EstimatedTimeSec:F2}s");

        if (_hardware == null || _axisCoordinator == null)
        {
            _logger.Warn($"插补回放未绑定硬件（IHardwareHandleTable/IMotionAxisCoordinator），本次回放仅为时间仿真，不会驱动任何轴与 IO: {trajectory.Name}");
        }

        try
        {
            for (var i = 0; i < planResult.Segments.Count; i++)
            {
                stopCts.Token.ThrowIfCancellationRequested();
                if (!_pauseEvent.IsSet) await Task.Run(() => _pauseEvent.Wait(stopCts.Token));
                _currentIndex = i;

                var seg = planResult.Segments[i];
                // Throttles progress to every tenth segment plus the last one; for 25 segments
                // events fire at indices 0, 10, 20 and 24.
                if (i % 10 == 0 || i == planResult.Segments.Count - 1)
                {
                    ProgressChanged?.Invoke(this, new PlaybackProgressEventArgs
                    {
                        CurrentIndex = i,
                        TotalPoints = planResult.Segments.Count,
                        ProgressPercent = (double)i / planResult.Segments.Count * 100,
                    });
                }

                // Each micro-segment is awaited in turn, so the next move isn't issued until the
                // previous one completes or throws.
                await ExecuteSegmentMotionAsync(seg, stopCts.Token);
            }

            stopCts.Token.ThrowIfCancellationRequested();
            _state = PlaybackState.Stopped;
            _logger.Info($"插补回放完成: {trajectory.Name}");
            PlaybackCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            _logger.Info("插补回放被取消");
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error($"插补回放错误: {ex.Message}");
            throw;
        }
        finally
        {
            if (_stopCts == stopCts) { _state = PlaybackState.Stopped; _stopCts = null; }
            stopCts.Dispose();
        }
    }

    /// <summary>仿真试跑轨迹。不执行硬件操作，仅计算插补 + 速度规划 + 预计时间。</summary>
    /// <param name="trajectory">轨迹。</param>
    /// <param name="interpSettings">插补设置。</param>
    /// <param name="plannerSettings">规划设置。</param>
    /// <param name="ct">取消令牌。</param>
    public Task<DryRunResult> DryRunAsync(
        SDM.Motion.Trajectory.Trajectory trajectory,
        InterpolationSettings? interpSettings = null,
        PlannerSettings? plannerSettings = null,
        CancellationToken ct = default)
    {
        // Runs synchronously and returns a completed task; every failure, cancellation included,
        // ends up in ErrorMessage with Success left false rather than being thrown.
        var result = new DryRunResult();

        try
        {
            // The token is checked only here; once interpolation starts it is not consulted again.
            ct.ThrowIfCancellationRequested();

            if (_interpolator == null || _planner == null)
            {
                result.ErrorMessage = SDM.UI.Foundation.Localization.Loc.T("Trajectory.Msg.InterpolatorUnavailable", "插补器或规划器不可用");
                return Task.FromResult(result);
            }

            // Fewer than two points is rejected here, whereas PlayInterpolatedAsync has no such
            // check and leaves it to the interpolator.
            if (trajectory.Points.Count < 2)
            {
                result.ErrorMessage = SDM.UI.Foundation.Localization.Loc.T("Trajectory.Msg.NeedTwoPointsDryRun", "轨迹至少需要2个点");
                return Task.FromResult(result);
            }

            // 插补
            interpSettings ??= new InterpolationSettings();
            var segments = _interpolator.Interpolate(trajectory.Points, interpSettings);
            if (segments.Count == 0)
            {
                result.ErrorMessage = SDM.UI.Foundation.Localization.Loc.T("Trajectory.Msg.InterpolationEmpty", "插补结果为空");
                return Task.FromResult(result);
            }

            // 速度规划
            plannerSettings ??= new PlannerSettings { MaxVelocity = trajectory.DefaultVelocity };
            var planResult = _planner.Plan(segments, plannerSettings);

            result.PlanResult = planResult;
            result.TotalArcLength = planResult.TotalArcLength;
            result.EstimatedTimeSec = planResult.EstimatedTimeSec;
            result.MaxVelocity = planResult.MaxVelocity;
            result.SegmentCount = planResult.Segments.Count;
            result.Success = true;

            _logger.Info($"DryRun 完成: {trajectory.Name}, " +
                $"弧长={planResult.TotalArcLength:F1}mm, " +
                $"预计={planResult.EstimatedTimeSec:F2}s, " +
                $"最大速度={planResult.MaxVelocity:F1}mm/s, " +
                $"微段数={planResult.Segments.Count}");
        }
        catch (OperationCanceledException)
        {
            result.ErrorMessage = SDM.UI.Foundation.Localization.Loc.T("Trajectory.Msg.Cancelled", "已取消");
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            _logger.Error($"DryRun 失败: {ex.Message}");
        }

        return Task.FromResult(result);
    }

    /// <summary>暂停回放。</summary>
    public void Pause()
    {
        // Acts only on a Playing run; the loop blocks at its next step, so the motion or dwell in
        // progress completes first.
        if (_state == PlaybackState.Playing)
        {
            _pauseEvent.Reset();
            _state = PlaybackState.Paused;
            _logger.Info("轨迹回放暂停");
        }
    }

    /// <summary>继续回放。</summary>
    public void Resume()
    {
        // Acts only on a Paused run; setting the event releases the pool-thread wait in the loop.
        if (_state == PlaybackState.Paused)
        {
            _pauseEvent.Set();
            _state = PlaybackState.Playing;
            _logger.Info("轨迹回放继续");
        }
    }

    /// <summary>停止回放。</summary>
    public void Stop()
    {
        // Works in any state and sets Stopped at once, before the loop has actually exited, so a
        // new playback can start while the old one is still unwinding.
        _stopCts?.Cancel();
        _pauseEvent.Set(); // 解除暂停阻塞
        _state = PlaybackState.Stopped;
        _logger.Info("轨迹回放停止");
    }

    /// <summary>跳转到指定点。</summary>
    /// <param name="index">点索引。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task GotoPointAsync(int index, CancellationToken ct = default)
    {
        // The playback state isn't checked; a trajectory from an earlier play and an index inside
        // its point list are required, else ArgumentOutOfRangeException.
        if (_trajectory == null || index < 0 || index >= _trajectory.Points.Count)
            throw new ArgumentOutOfRangeException(nameof(index));

        var point = _trajectory.Points[index];
        await ExecuteMotionAsync(point, ct);
        // The index only moves after the motion finished without throwing.
        _currentIndex = index;
    }

    // ==================== 私有：运动执行 ====================

    /// <summary>执行运动到指定点。</summary>
    private async Task ExecuteMotionAsync(TrajectoryPoint point, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (_hardware == null || _axisCoordinator == null)
        {
            // Simulation spends a fixed 100 ms per point, independent of SpeedOverride.
            await Task.Delay(100, ct); // 仿真延迟
            return;
        }

        var trajectory = _trajectory ?? throw new InvalidOperationException("当前没有已选择的轨迹。");
        // The coordinator gets the point's position within the current trajectory, not the point
        // itself, plus the speed override as a percent.
        await _axisCoordinator.MoveTrajectoryPointAsync(trajectory, trajectory.Points.IndexOf(point), _speedOverride, ct).ConfigureAwait(false);
    }

    /// <summary>执行插补微段运动。</summary>
    private async Task ExecuteSegmentMotionAsync(InterpolatedSegment segment, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        if (_hardware == null || _axisCoordinator == null)
        {
            // 仿真模式：根据速度计算延迟
            if (segment.PlannedVelocity > 0.01)
            {
                var segLen = 1.0; // 近似段长
                // Treats a segment as 1 mm long: at 50 mm/s and override 100 the delay is 20 ms,
                // at override 200 it is 10 ms; at 5 mm/s the 200 ms result is capped to 100 ms.
                // Velocities at or below 0.01 add no delay.
                var delayMs = Math.Max(1, (int)(segLen / segment.PlannedVelocity * 1000 / (_speedOverride / 100.0)));
                await Task.Delay(Math.Min(delayMs, 100), ct); // 仿真时限制单段延迟
            }
            return;
        }

        // Scales the planned velocity by the override, e.g. 40 mm/s at 150% becomes 60 mm/s.
        var velocity = segment.PlannedVelocity * _speedOverride / 100.0;
        var (axes, positions) = ResolveSegmentAxes(segment);
        var succeeded = await _axisCoordinator.LineMoveAsync(axes, positions, velocity, null, null, true, ct);
        // Checked before the result, so a stopped run reports cancellation instead of a failed
        // move.
        ct.ThrowIfCancellationRequested();
        if (!succeeded)
        {
            throw new InvalidOperationException($"轨迹未执行：第 {_currentIndex} 个插补微段运动命令失败。");
        }
    }

    /// <summary>执行IO操作列表。</summary>
    private void ExecuteIoActions(List<IoAction> actions, string timing, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Points without IO return before the endpoint check, so they run even when no endpoint
        // directory was injected.
        if (actions == null || actions.Count == 0) return;

        // Timing is compared with ordinal, case-sensitive equality against the literal the caller
        // passes, "Before" or "After".
        var filtered = actions.Where(a => a.Timing == timing).ToList();
        if (filtered.Count == 0) return;

        // Matching actions with no directory fail the step in simulation mode too, since this
        // check ignores the hardware bindings.
        if (_endpoints is null)
            throw new InvalidOperationException("Raw endpoint directory is not available.");

        foreach (var action in filtered)
        {
            ct.ThrowIfCancellationRequested();
            var output = ResolveDigitalOutput(_endpoints, action.OutputPath);
            // Actions run in list order and stop at the first rejected write; earlier writes in
            // the list are not reverted.
            if (!output.Set(action.Value))
                throw new InvalidOperationException($"Trajectory IO action rejected: {output.Name} = {action.Value}.");
            _logger.Debug($"IO操作: {output.Name} = {action.Value}");
        }
    }

    private static IDigitalOutput ResolveDigitalOutput(SDM.Equipment.Abstractions.IEndpointDirectory endpoints, string outputPath)
    {
        // Scans every directory entry in order, fetching each digital output and comparing its own
        // Key with the path ignoring case; the first match wins and no match throws.
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new InvalidOperationException("Trajectory IO 动作缺少输出端点路径。");

        foreach (var entry in endpoints.Entries)
        {
            if (entry.Kind != SDM.Equipment.Abstractions.EndpointKind.DigitalOutput) continue;
            var output = endpoints.Do(entry.Key);
            if (string.Equals(output.Key, outputPath, StringComparison.OrdinalIgnoreCase))
                return output;
        }
        throw new InvalidOperationException($"未找到路径 '{outputPath}' 对应的 DO 裸端点。");
    }

    private (List<IMotionAxis> Axes, List<double> Positions) ResolveSegmentAxes(InterpolatedSegment segment)
    {
        // Needs a current trajectory and the hardware table; the axis coordinator isn't used here.
        if (_trajectory == null || _hardware == null)
            throw new InvalidOperationException(SDM.UI.Foundation.Localization.Loc.T("Trajectory.Msg.MotionServiceUnavailable", "运动服务不可用"));

        var axes = new List<IMotionAxis>();
        var positions = new List<double>();
        // Follows the trajectory's AxisCodes order, so axes and positions pair up by index;
        // segment positions for codes outside AxisCodes are ignored, and one unbound or missing
        // code aborts the whole move.
        foreach (var code in _trajectory.AxisCodes)
        {
            if (!_trajectory.AxisBindings.TryGetValue(code, out var handleName) || string.IsNullOrWhiteSpace(handleName))
                throw new InvalidOperationException($"Trajectory axis '{code}' is not bound to hardware.");
            if (!segment.AxisPositions.TryGetValue(code, out var position))
                throw new InvalidOperationException($"Interpolated segment missing axis '{code}' position.");
            // The axis handle is looked up by its bound name again for every segment.
            axes.Add(_hardware.GetAxis(handleName));
            positions.Add(position);
        }
        return (axes, positions);
    }
}
