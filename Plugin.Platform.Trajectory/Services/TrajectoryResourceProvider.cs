/*
 * Publishes the trajectories of an ITrajectoryService as Trajectory-kind resources for listing,
 * naming and existence checks. Name and existence lookups share FindTrajectory, which rejects
 * other kinds and empty ids before asking the service.
 */
using SDM.Core.Resources;
using SDM.Motion.Trajectory;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Platform.Trajectory.Services;

public sealed class TrajectoryResourceProvider : IResourceProvider
{
    private readonly ITrajectoryService _trajectoryService;

    public TrajectoryResourceProvider(ITrajectoryService trajectoryService)
    {
        _trajectoryService = trajectoryService ?? throw new ArgumentNullException(nameof(trajectoryService));
    }

    public bool Handles(ResourceKind kind) => kind == ResourceKind.Trajectory;

    public IReadOnlyList<ResourceRef> List(ResourceKind kind, ResourceScope? scope)
    {
        if (!Handles(kind))
        {
            return Array.Empty<ResourceRef>();
        }

        // Trajectories with an empty id are skipped, so every listed ref can be resolved by
        // FindTrajectory.
        return _trajectoryService.ListTrajectories()
            .Where(trajectory => trajectory.TrajId != Guid.Empty)
            .Select(trajectory => ResourceRef.Trajectory(trajectory.TrajId))
            .ToArray();
    }

    public string GetDisplayName(in ResourceRef r)
    {
        var trajectory = FindTrajectory(r);
        // Falls back to the ref's own text when the trajectory is missing or its name is blank or
        // whitespace.
        return trajectory != null && !string.IsNullOrWhiteSpace(trajectory.Name) ? trajectory.Name : r.ToString();
    }

    public bool Exists(in ResourceRef r) => FindTrajectory(r) != null;

    private SDM.Motion.Trajectory.Trajectory? FindTrajectory(in ResourceRef r)
    {
        // Returns null without calling the service, so Exists is false for these refs.
        if (!Handles(r.Kind) || r.Id == Guid.Empty)
        {
            return null;
        }

        return _trajectoryService.GetTrajectory(r.Id);
    }
}
