/*
 * Shared helpers for the trajectory tests. RecordingDialogs answers every dialog with a set button
 * and logs each one, and FixedInput returns one fixed text. SingleThreadContext runs posted work
 * on a single worker thread. Harness builds JSON stores in unique temp files, three-axis
 * trajectories bound to X1, Y1 and Z1, simulated axes with matching names, and editor view models.
 */
using Plugin.Platform.Trajectory.Services;
using Plugin.Platform.Trajectory.ViewModels;
using Prism.Dialogs;
using SDM.Core.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Motion.Trajectory;

namespace Plugin.Platform.Trajectory.Tests;

/// <summary>Answers every dialog with <see cref="Answer"/> and records what was shown.</summary>
internal sealed class RecordingDialogs : IDialogService
{
    /// <summary>
    /// Each entry holds the dialog name and its "message" parameter, in call order; tests read the
    /// only entry or the last one.
    /// </summary>
    public List<(string Name, string Message)> Shown { get; } = new();

    public ButtonResult Answer { get; set; } = ButtonResult.OK;

    public void ShowDialog(string name, IReadOnlyDictionary<string, string> parameters, Action<IDialogResult> callback)
    {
        // The indexer throws if a caller leaves out "message", so every dialog shown in these
        // tests must pass one.
        Shown.Add((name, parameters["message"]));
        // The callback runs before ShowDialog returns, so the caller has the answer at once, with
        // no waiting.
        callback(new DialogResult(Answer));
    }
}

internal sealed class FixedInput(string? answer) : IInputDialogService
{
    /// <summary>
    /// The same answer is returned for every prompt whatever the message, title or default value,
    /// and a null answer is passed through unchanged.
    /// </summary>
    public string? ShowInput(string message, string title, string defaultValue) => answer;
}

/// <summary>Runs posted work one item at a time on its own thread, as a UI thread does.</summary>
internal sealed class SingleThreadContext : SynchronizationContext
{
    private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Work, object? State)> _queue = new();

    public SingleThreadContext()
    {
        // The worker is a background thread, so it does not keep the test process alive while it
        // blocks on an empty queue.
        new Thread(() =>
        {
            // Setting itself as the current context on the worker means any await inside posted
            // work resumes on that same thread.
            SetSynchronizationContext(this);
            foreach (var (work, state) in _queue.GetConsumingEnumerable()) work(state);
        }) { IsBackground = true }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

    public Task Run(Action action)
    {
        var done = new TaskCompletionSource();
        // The task completes only once action has returned on the worker thread, so awaiting it
        // shows that the posted work ran, not that anything it started has finished.
        Post(_ => { action(); done.SetResult(); }, null);
        return done.Task;
    }
}

internal static class Harness
{
    public static JsonTrajectoryService Store(params SDM.Motion.Trajectory.Trajectory[] trajectories)
    {
        // The GUID gives each store its own file, so tests never read each other's trajectories.
        var store = new JsonTrajectoryService(Path.Combine(Path.GetTempPath(), $"trajectories-{Guid.NewGuid():N}.json"));
        foreach (var trajectory in trajectories)
        {
            store.AddTrajectory(trajectory);
        }
        return store;
    }

    /// <summary>
    /// The axis keys x, y and z are bound to X1, Y1 and Z1, the names Axes creates. Points are
    /// indexed from 0, and their position lookups ignore case.
    /// </summary>
    public static SDM.Motion.Trajectory.Trajectory Bound(string name, params (double X, double Y, double Z)[] points) => new()
    {
        Name = name,
        AxisCodes = TrajectoryAxisCodes.DefaultCartesian.ToList(),
        AxisBindings = { ["x"] = "X1", ["y"] = "Y1", ["z"] = "Z1" },
        Points = points.Select((p, i) => new TrajectoryPoint
        {
            Index = i,
            AxisPositions = new(StringComparer.OrdinalIgnoreCase) { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z },
        }).ToList(),
    };

    public static SimulatedHardwareHandleTable Axes() => new("X1", "Y1", "Z1");

    /// <summary>The editor view model with the arguments that TrajectoryModule's registration passes.</summary>
    public static TrajectoryEditorViewModel Editor(
        ITrajectoryService store,
        RecordingDialogs? dialogs = null,
        IHardwareHandleTable? hardware = null,
        Prism.Events.IEventAggregator? toast = null,
        IInputDialogService? input = null,
        SDM.Equipment.Abstractions.IEndpointDirectory? endpoints = null)
        => new(new TraceLogService(), store, new TrajectoryInterpolator(), new TrapezoidalPlanner(), hardware,
            hardware is null ? null : new SimulatedMotionAxisCoordinator(hardware), dialogs, toast, input, null, endpoints);
}
