/*
 * Exercises TrajectoryPlayer both directly and through the editor's commands. The tests cover
 * point-by-point moves on simulated axes, timed playback without hardware, I/O actions, pause and
 * resume, stop and restart, speed-override clamping, interpolated playback, go-to-point and dry
 * runs. Several tests act from inside progress handlers, so they rely on progress being raised
 * during playback, before the next move is made.
 */
using CommunityToolkit.Mvvm.Input;
using Plugin.Platform.Trajectory.Services;
using SDM.Core.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Motion.Trajectory;

namespace Plugin.Platform.Trajectory.Tests;

public class PlayerTests
{
    private static (double, double, double) Position(SimulatedHardwareHandleTable hardware)
        => (hardware.Axes["X1"].CurrentPosition, hardware.Axes["Y1"].CurrentPosition, hardware.Axes["Z1"].CurrentPosition);

    private static TrajectoryPlayer Player(SimulatedHardwareHandleTable? hardware = null, IEndpointDirectory? endpoints = null)
        => new(new TraceLogService(), hardware, hardware is null ? null : new SimulatedMotionAxisCoordinator(hardware),
            new TrajectoryInterpolator(), new TrapezoidalPlanner(), endpoints);

    [Fact]
    public async Task RunCommandMovesTheAxesThroughEachPointInOrder()
    {
        var hardware = Harness.Axes();
        var editor = Harness.Editor(Harness.Store(Harness.Bound("Weld", (1, 2, 3), (4, 5, 6), (7, 8, 9))), hardware: hardware);
        editor.LoadTrajectory("Weld");
        var seen = new List<(double, double, double)>();
        var completed = 0;
        // Positions are read when progress is raised: the first report still sees (0, 0, 0), so
        // each report comes before its point's move.
        editor.PlaybackProgress += (_, _) => seen.Add(Position(hardware));
        editor.PlaybackCompleted += (_, _) => completed++;

        await ((IAsyncRelayCommand)editor.RunCommand).ExecuteAsync(null);

        // The final position is added after the run, giving the last point (7, 8, 9) that no
        // progress report saw.
        seen.Add(Position(hardware));
        Assert.Equal(new[] { (0.0, 0.0, 0.0), (1, 2, 3), (4, 5, 6), (7, 8, 9) }, seen);
        Assert.Equal(1, completed);
    }

    [Fact]
    public async Task WithoutHardwareThePlaybackIsTimedAndReportsProgress()
    {
        var player = Player();
        var progress = new List<double>();
        var completed = 0;
        player.ProgressChanged += (_, e) => progress.Add(e.ProgressPercent);
        player.PlaybackCompleted += (_, _) => completed++;

        await player.PlayAsync(Harness.Bound("Weld", (1, 2, 3), (4, 5, 6)));

        // Two points report 0/2 and 1/2 as 0 and 50 percent, and no 100 percent report follows.
        Assert.Equal(new[] { 0.0, 50.0 }, progress);
        Assert.Equal((1, PlaybackState.Stopped), (completed, player.State));
    }

    [Fact]
    public async Task IoActionsSetTheirOutputsAndAnUnknownOutputFails()
    {
        var endpoints = new SimulatedEndpointDirectory("DO1", "DO2");
        var trajectory = Harness.Bound("Weld", (1, 2, 3), (4, 5, 6));
        // The lowercase "do1" must still reach DO1, so output paths are matched without regard to
        // case.
        trajectory.Points[0].IoActions.Add(new IoAction { Timing = "Before", OutputPath = "do1", Value = true });
        trajectory.Points[1].IoActions.Add(new IoAction { Timing = "After", OutputPath = "DO2", Value = true });

        await Player(Harness.Axes(), endpoints).PlayAsync(trajectory);

        Assert.True(((SimulatedDigitalOutput)endpoints.Do("DO1")).Value);
        Assert.True(((SimulatedDigitalOutput)endpoints.Do("DO2")).Value);
        // An output name the endpoint directory does not contain makes the whole playback throw
        // InvalidOperationException.
        trajectory.Points[1].IoActions[0].OutputPath = "DO9";
        await Assert.ThrowsAsync<InvalidOperationException>(() => Player(Harness.Axes(), endpoints).PlayAsync(trajectory));
    }

    [Fact]
    public async Task PauseHoldsThePlaybackUntilResumed()
    {
        var editor = Harness.Editor(Harness.Store(Harness.Bound("Weld", (1, 2, 3), (4, 5, 6), (7, 8, 9))));
        editor.LoadTrajectory("Weld");
        var paused = new TaskCompletionSource();
        editor.PlaybackProgress += (_, e) =>
        {
            if (e.CurrentIndex == 1)
            {
                editor.PauseCommand.Execute(null);
                paused.TrySetResult();
            }
        };

        // Started on a UI thread, which the pause must leave free to resume.
        var ui = new SingleThreadContext();
        var run = Task.CompletedTask;
        await ui.Run(() => run = ((IAsyncRelayCommand)editor.RunCommand).ExecuteAsync(null));
        await paused.Task;
        // The delay gives a playback that ignored the pause time to move past point 1 before its
        // state is checked.
        await Task.Delay(400);
        // Calling PlayAsync with another trajectory while paused must return without taking over:
        // state and index stay Paused and 1.
        await editor.Player!.PlayAsync(Harness.Bound("Other", (0, 0, 0), (1, 1, 1)));

        Assert.Equal((PlaybackState.Paused, 1), (editor.Player!.State, editor.Player.CurrentIndex));
        Assert.False(run.IsCompleted);
        // Running PauseCommand again is expected to resume. Wait(2000) fails if the paused
        // playback is still holding the UI thread.
        Assert.True(ui.Run(() => editor.PauseCommand.Execute(null)).Wait(2000));
        await run;
        Assert.Equal(PlaybackState.Stopped, editor.Player!.State);
    }

    [Fact]
    public async Task StopCancelsThePlaybackWithoutCompleting()
    {
        var player = Player();
        var completed = 0;
        player.PlaybackCompleted += (_, _) => completed++;
        player.ProgressChanged += (_, e) =>
        {
            if (e.CurrentIndex == 1)
            {
                player.Stop();
            }
        };

        // Stop cancels the playback with an OperationCanceledException, raises no completion, and
        // leaves the index at the point where it stopped.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => player.PlayAsync(Harness.Bound("Weld", (1, 2, 3), (4, 5, 6), (7, 8, 9))));

        Assert.Equal((0, 1, PlaybackState.Stopped), (completed, player.CurrentIndex, player.State));
    }

    [Fact]
    public async Task StopThenPlayAgainLeavesTheNewPlaybackInCharge()
    {
        var player = Player();
        var trajectory = Harness.Bound("Weld", (1, 2, 3), (4, 5, 6), (7, 8, 9));
        Task? second = null;
        player.ProgressChanged += (_, e) =>
        {
            if (e.CurrentIndex == 1 && second is null)
            {
                player.Stop();
                second = player.PlayAsync(trajectory);
            }
        };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => player.PlayAsync(trajectory));

        // The cancelled first run must not reset the state once it unwinds, because the second run
        // started in the handler is now Playing.
        Assert.Equal(PlaybackState.Playing, player.State);
        player.Pause();
        Assert.Equal(PlaybackState.Paused, player.State);
        player.Resume();
        // Pause and Resume act on the second run, and once resumed it must finish normally.
        await second!;
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(250, 200)]
    public void SpeedOverrideIsClampedTo1To200(int requested, int applied)
    {
        // Values outside 1 to 200 are clamped to the nearest bound: 0 becomes 1 and 250 becomes
        // 200.
        Assert.Equal(applied, new TrajectoryPlayer(new TraceLogService()) { SpeedOverride = requested }.SpeedOverride);
    }

    [Fact]
    public async Task InterpolatedPlaybackLineMovesTheBoundAxesToTheEnd()
    {
        var hardware = Harness.Axes();
        var player = Player(hardware);
        var progress = new List<int>();
        player.ProgressChanged += (_, e) => progress.Add(e.CurrentIndex);

        await player.PlayInterpolatedAsync(Harness.Bound("Weld", (0, 0, 0), (12, 0, 0), (12, 5, 0)), new InterpolationSettings { Type = InterpolationType.Linear });

        Assert.Equal((12.0, 5.0, 0.0), Position(hardware));
        // Three reports for three points carry 0, 10 and 18, which are larger than any point
        // index, so CurrentIndex here counts interpolated samples.
        Assert.Equal(new[] { 0, 10, 18 }, progress);
    }

    [Fact]
    public async Task InterpolatedPlaybackFailsOnAnUnboundAxis()
    {
        var trajectory = Harness.Bound("Weld", (0, 0, 0), (12, 0, 0));
        trajectory.AxisBindings.Remove("z");

        // With the z binding removed, interpolated playback cannot move that axis and throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Player(Harness.Axes()).PlayInterpolatedAsync(trajectory));
    }

    [Fact]
    public async Task GotoPointMovesToThatPointAndRejectsAnIndexOutOfRange()
    {
        var hardware = Harness.Axes();
        var player = Player(hardware);
        // Before any playback there is no point 0, so the call is rejected; after a two-point run,
        // index 2 is one past the end.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => player.GotoPointAsync(0));
        await player.PlayAsync(Harness.Bound("Weld", (1, 2, 3), (4, 5, 6)));

        await player.GotoPointAsync(0);

        Assert.Equal((1.0, 2.0, 3.0), Position(hardware));
        Assert.Equal(0, player.CurrentIndex);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => player.GotoPointAsync(2));
    }

    [Fact]
    public async Task DryRunPlansOrReportsWhyItCannot()
    {
        var trajectory = Harness.Bound("Weld", (0, 0, 0), (10, 0, 0));

        var planned = await Player().DryRunAsync(trajectory);
        var onePoint = await Player().DryRunAsync(Harness.Bound("One", (0, 0, 0)));
        // This player has no interpolator or planner, while Player() supplies both even without
        // hardware.
        var noPlanner = await new TrajectoryPlayer(new TraceLogService()).DryRunAsync(trajectory);

        Assert.True(planned.Success);
        Assert.Equal((10.0, planned.PlanResult!.Segments.Count), (Math.Round(planned.TotalArcLength, 9), planned.SegmentCount));
        Assert.False(onePoint.Success || noPlanner.Success);
        // The one-point and no-planner failures must give different messages, so a caller can tell
        // the two causes apart.
        Assert.NotEqual(onePoint.ErrorMessage, noPlanner.ErrorMessage);
    }
}
