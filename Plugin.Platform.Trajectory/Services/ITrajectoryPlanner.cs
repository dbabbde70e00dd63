using System.Collections.Generic;

namespace Plugin.Platform.Trajectory.Services;

/// <summary>
/// Converts ordered <see cref="InterpolatedSegment"/>s into per-segment profiles.
/// </summary>
public interface ITrajectoryPlanner
{
    /// <summary>
    /// Segments are read in list order, and settings may be null.
    /// </summary>
    PlanResult Plan(
        IReadOnlyList<InterpolatedSegment> segments,
        PlannerSettings? settings = null);
}
