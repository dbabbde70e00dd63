using SDM.Motion.Trajectory;
using System.Collections.Generic;

namespace Plugin.Platform.Trajectory.Services;

/// <summary>
/// Converts ordered <see cref="TrajectoryPoint"/>s into <see cref="InterpolatedSegment"/>s.
/// </summary>
public interface ITrajectoryInterpolator
{
    /// <summary>
    /// Points are read in list order. Passing null settings is allowed by the signature.
    /// </summary>
    IReadOnlyList<InterpolatedSegment> Interpolate(
        IReadOnlyList<TrajectoryPoint> points,
        InterpolationSettings? settings = null);
}
