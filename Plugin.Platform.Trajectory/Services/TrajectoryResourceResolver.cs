/*
 * Exposes stored trajectories as a named resource kind, listing and looking them up by name
 * through the trajectory service. Each call reads the full list again. Rows skip trajectories with
 * an empty id, while name lookup ignores case and doesn't filter ids.
 */
using SDM.Core.Resources;
using SDM.Motion.Trajectory;

namespace Plugin.Platform.Trajectory.Services;

public sealed class TrajectoryResourceResolver : IResourceResolver<SDM.Motion.Trajectory.Trajectory>
{
    private readonly ITrajectoryService _trajectoryService;

    public TrajectoryResourceResolver(ITrajectoryService trajectoryService)
    {
        _trajectoryService = trajectoryService ?? throw new ArgumentNullException(nameof(trajectoryService));
    }

    public Type ResourceType => typeof(SDM.Motion.Trajectory.Trajectory);
    public string ResourceId => "Trajectory";

    public IEnumerable<ResourceRow> Rows()
    {
        return _trajectoryService.ListTrajectories()
            .Where(trajectory => trajectory.TrajId != Guid.Empty)
            .Select(trajectory => new ResourceRow(trajectory.Name, trajectory.Name, "Trajectory"));
    }

    public object? TryResolveObject(string path) => TryResolve(path, out var value) ? value : null;

    public SDM.Motion.Trajectory.Trajectory Resolve(string path)
    {
        return TryResolve(path, out var value) ? value! : throw new InvalidOperationException($"轨迹 '{path}' 不存在。");
    }

    public bool TryResolve(string path, out SDM.Motion.Trajectory.Trajectory? value)
    {
        // The first name match wins, so two trajectories whose names differ only in case resolve
        // to whichever the service lists first.
        value = _trajectoryService.ListTrajectories()
            .FirstOrDefault(trajectory => string.Equals(trajectory.Name, path, StringComparison.OrdinalIgnoreCase));
        return value is not null;
    }
}
