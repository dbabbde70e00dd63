/*
 * Turns a list of trajectory points into dense sample points. Each sample carries axis positions,
 * a cumulative path length, a velocity and the index of the source point pair it came from.
 * Interpolate picks a builder from settings.Type, and each builder splits the path into about
 * ceil(length / SegmentLengthMm) steps. The shared helpers build axis sets, measure multi-axis
 * Euclidean distance and copy samples into new segments. An axis missing from a point reads as
 * zero. The spline mode takes cumulative chord length as its parameter, and the arc mode works
 * only on x, y and z.
 */
using MathNet.Numerics.Interpolation;
using SDM.Motion.Trajectory;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Trajectory.Services;

internal static class DictionaryExtensions
{
    /// <summary>
    /// A missing key yields the fallback, which for double is 0, so every helper treats an absent
    /// axis as position zero.
    /// </summary>
    public static TValue GetValueOrFallback<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, TValue fallback = default!)
        => dict.TryGetValue(key, out var v) ? v : fallback;
}

/// <summary>
/// 궤적 포인트를 보간하여 조밀한 경로를 생성한다 (DI Singleton).
/// 5가지 방식: 직선, Catmull-Rom, 3차 스플라인, Akima 스플라인, 아크 보간.
/// </summary>
[Singleton]
public class TrajectoryInterpolator : ITrajectoryInterpolator
{
    /// <summary>보간 설정에 따라 궤적 포인트를 보간한다</summary>
    public IReadOnlyList<InterpolatedSegment> Interpolate(
        IReadOnlyList<TrajectoryPoint> points,
        InterpolationSettings? settings = null)
    {
        settings ??= new InterpolationSettings();
        // Fewer than two points cannot form a pair, so an empty array comes back before any mode
        // runs. Null settings mean a 1 mm spacing and Catmull-Rom.
        if (points == null || points.Count < 2) return Array.Empty<InterpolatedSegment>();

        // An enum value not listed here falls back to linear interpolation.
        return settings.Type switch
        {
            InterpolationType.Linear => InterpolateLinear(points, settings),
            InterpolationType.CatmullRom => InterpolateCatmullRom(points, settings),
            InterpolationType.CubicSpline => InterpolateSpline(points, settings, false),
            InterpolationType.AkimaSpline => InterpolateSpline(points, settings, true),
            InterpolationType.Arc => InterpolateArc(points, settings),
            _ => InterpolateLinear(points, settings),
        };
    }

    #region 직선 보간

    /// <summary>세그먼트당 segmentLength mm 간격으로 선형 보간</summary>
    private static IReadOnlyList<InterpolatedSegment> InterpolateLinear(
        IReadOnlyList<TrajectoryPoint> points,
        InterpolationSettings settings)
    {
        var result = new List<InterpolatedSegment>();
        double cumLength = 0;

        for (int i = 0; i < points.Count - 1; i++)
        {
            var p0 = points[i];
            var p1 = points[i + 1];
            // The axes are the union for this pair only, so an axis that only one of the two
            // points has moves from or to zero.
            var axes = GetAxisUnion(p0, p1);
            double dist = EuclideanDistance(p0, p1, axes);

            // A coincident pair emits a single sample of p0 at the current length instead of a
            // two-sample stretch.
            if (dist < 1e-9)
            {
                result.Add(MakeSegment(p0.AxisPositions, cumLength, p0.Velocity, i));
                continue;
            }

            // With points 2.5 mm apart and a 1 mm spacing, steps = ceil(2.5) = 3, giving samples
            // at 0, 0.833, 1.667 and 2.5 mm.
            int steps = Math.Max(1, (int)Math.Ceiling(dist / settings.SegmentLengthMm));
            for (int s = 0; s <= steps; s++)
            {
                double t = (double)s / steps;
                var pos = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var axis in axes)
                {
                    double v0 = p0.AxisPositions.GetValueOrFallback(axis);
                    double v1 = p1.AxisPositions.GetValueOrFallback(axis);
                    pos[axis] = v0 + (v1 - v0) * t;
                }
                double vel = p0.Velocity + (p1.Velocity - p0.Velocity) * t;
                // The first sample of each pair adds no length, because it repeats the previous
                // pair's last sample, which also makes each inner point appear twice in the
                // output.
                cumLength += s == 0 ? 0.0 : dist / steps;
                result.Add(MakeSegment(pos, cumLength, vel, i));
            }
        }

        return result;
    }

    #endregion

    #region Catmull-Rom 보간

    /// <summary>Catmull-Rom 스플라인 (구간당 segmentLength mm 간격)</summary>
    private static IReadOnlyList<InterpolatedSegment> InterpolateCatmullRom(
        IReadOnlyList<TrajectoryPoint> points,
        InterpolationSettings settings)
    {
        var result = new List<InterpolatedSegment>();
        // Unlike the linear mode, the axes come from all points, so every sample has the same key
        // set.
        var axes = GetAllAxes(points);
        double cumLength = 0;

        for (int i = 0; i < points.Count - 1; i++)
        {
            // At the ends the neighbour index is clamped, so the first and last pairs reuse their
            // own end point as the outer control point.
            var p0 = points[Math.Max(0, i - 1)];
            var p1 = points[i];
            var p2 = points[i + 1];
            var p3 = points[Math.Min(points.Count - 1, i + 2)];

            // Steps come from the straight chord between p1 and p2, and the curve is at least that
            // long, so spacing along the curve can exceed SegmentLengthMm.
            double segLen = EuclideanDistance(p1, p2, axes);
            int steps = Math.Max(1, (int)Math.Ceiling(segLen / settings.SegmentLengthMm));

            for (int s = 0; s <= steps; s++)
            {
                double t = (double)s / steps;
                var pos = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                foreach (var axis in axes)
                {
                    double v0 = p0.AxisPositions.GetValueOrFallback(axis);
                    double v1 = p1.AxisPositions.GetValueOrFallback(axis);
                    double v2 = p2.AxisPositions.GetValueOrFallback(axis);
                    double v3 = p3.AxisPositions.GetValueOrFallback(axis);
                    pos[axis] = CatmullRomValue(v0, v1, v2, v3, t);
                }

                // Velocity runs through the same cubic, so between points it can leave the range
                // of the two end velocities.
                double vel = CatmullRomValue(p0.Velocity, p1.Velocity, p2.Velocity, p3.Velocity, t);

                // Length is summed along the polyline of samples. At s = 0 the curve is exactly
                // p1, the previous pair's end, so nothing is added.
                if (s > 0)
                {
                    cumLength += EuclideanDistanceDict(result[^1].AxisPositions, pos, axes);
                }

                result.Add(MakeSegment(pos, cumLength, vel, i));
            }
        }

        return result;
    }

    /// <summary>
    /// Uniform Catmull-Rom in one dimension: it returns p1 at t = 0 and p2 at t = 1. With p0 = p1 =
    /// 0 and p2 = p3 = 1, t = 0.5 gives 0.5 × (0.5 + 0.75 − 0.25) = 0.5.
    /// </summary>
    internal static double CatmullRomValue(double p0, double p1, double p2, double p3, double t)
    {
        double t2 = t * t;
        double t3 = t2 * t;
        return 0.5 * (2.0 * p1 +
                      (-p0 + p2) * t +
                      (2.0 * p0 - 5.0 * p1 + 4.0 * p2 - p3) * t2 +
                      (-p0 + 3.0 * p1 - 3.0 * p2 + p3) * t3);
    }

    #endregion

    #region 스플라인 보간

    /// <summary>
    /// The splines are parametrized by cumulative chord length. Samples are spaced evenly over the
    /// whole path rather than per pair, so they need not land on the input points. ArcLength stores
    /// that parameter, not a length measured along the curve.
    /// </summary>
    private static IReadOnlyList<InterpolatedSegment> InterpolateSpline(
        IReadOnlyList<TrajectoryPoint> points,
        InterpolationSettings settings,
        bool useAkima)
    {
        var result = new List<InterpolatedSegment>();
        var axes = GetAllAxes(points);
        var arcParams = ComputeArcLengthParams(points, axes);

        double totalLength = arcParams[^1];
        // When all points coincide, there is no parameter range, so one sample of the first point
        // is returned.
        if (totalLength < 1e-9)
        {
            result.Add(MakeSegment(points[0].AxisPositions, 0, points[0].Velocity, 0));
            return result;
        }

        // A repeated point would repeat its parameter value, so the splines take the first point of
        // each run of coincident points only. Akima needs five such knots; fewer use the natural spline.
        var knotIndexes = Enumerable.Range(0, points.Count).Where(i => i == 0 || arcParams[i] > arcParams[i - 1]).ToArray();
        var knots = knotIndexes.Select(i => arcParams[i]).ToArray();
        useAkima &= knots.Length >= 5;

        var splines = new Dictionary<string, IInterpolation>(StringComparer.OrdinalIgnoreCase);
        var velocityValues = knotIndexes.Select(i => points[i].Velocity).ToArray();

        foreach (var axis in axes)
        {
            double[] vals = knotIndexes.Select(i => points[i].AxisPositions.GetValueOrFallback(axis)).ToArray();
            splines[axis] = useAkima
                ? CubicSpline.InterpolateAkima(knots, vals)
                : CubicSpline.InterpolateNatural(knots, vals);
        }

        var velocitySpline = useAkima
            ? CubicSpline.InterpolateAkima(knots, velocityValues)
            : CubicSpline.InterpolateNatural(knots, velocityValues);

        // For a total of 10.5 mm at 1 mm spacing, 11 steps give 12 samples 0.9545 mm apart.
        int totalSegs = Math.Max(1, (int)Math.Ceiling(totalLength / settings.SegmentLengthMm));
        for (int i = 0; i <= totalSegs; i++)
        {
            double s = totalLength * i / totalSegs;
            var pos = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var axis in axes)
                pos[axis] = splines[axis].Interpolate(s);

            // The velocity spline can dip below zero between knots, so the floor keeps every
            // sample at 0.1 or more.
            double vel = Math.Max(0.1, velocitySpline.Interpolate(s));
            // The sample is mapped back to the input pair whose chord-length range contains s.
            int segIdx = FindSegmentIndex(arcParams, s);
            result.Add(MakeSegment(pos, s, vel, segIdx));
        }

        return result;
    }

    #endregion

    #region 아크 보간

    private static IReadOnlyList<InterpolatedSegment> InterpolateArc(
        IReadOnlyList<TrajectoryPoint> points,
        InterpolationSettings settings)
    {
        var result = new List<InterpolatedSegment>();
        double cumLength = 0;

        for (int i = 0; i < points.Count - 1; i++)
        {
            var p0 = points[i];
            var p1 = points[i + 1];

            // A pair with no ArcParams on its later point is drawn as a straight line over the
            // pair's axis union. Velocity stays at p0's value instead of blending.
            if (p1.ArcParams == null)
            {
                var axes = GetAxisUnion(p0, p1);
                double dist = EuclideanDistance(p0, p1, axes);
                int steps = Math.Max(1, (int)Math.Ceiling(dist / settings.SegmentLengthMm));
                for (int s = 0; s <= steps; s++)
                {
                    double t = (double)s / steps;
                    var pos = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    foreach (var axis in axes)
                        pos[axis] = p0.AxisPositions.GetValueOrFallback(axis) * (1 - t) + p1.AxisPositions.GetValueOrFallback(axis) * t;
                    cumLength += s == 0 ? 0.0 : dist / steps;
                    result.Add(MakeSegment(pos, cumLength, p0.Velocity, i));
                }
                continue;
            }

            var arc = p1.ArcParams;
            // Only the x, y and z keys are read and written, so other axes do not appear in arc
            // samples.
            double x0 = p0.AxisPositions.GetValueOrFallback("x");
            double y0 = p0.AxisPositions.GetValueOrFallback("y");
            double x1 = p1.AxisPositions.GetValueOrFallback("x");
            double y1 = p1.AxisPositions.GetValueOrFallback("y");

            double startAngle = Math.Atan2(y0 - arc.CenterY, x0 - arc.CenterX);
            double endAngle = Math.Atan2(y1 - arc.CenterY, x1 - arc.CenterX);
            // The radius comes from the start point only, so the last sample lies at p1's angle on
            // that radius and matches p1 only if p1 is just as far from the center.
            double radius = Math.Sqrt((x0 - arc.CenterX) * (x0 - arc.CenterX) + (y0 - arc.CenterY) * (y0 - arc.CenterY));

            double sweep = endAngle - startAngle;
            // The sweep is forced to the requested direction. From 0 to 90 degrees,
            // counterclockwise keeps π/2, while clockwise becomes −3π/2 and goes the long way
            // round. Equal angles give a zero sweep, not a full circle.
            if (arc.Clockwise) { if (sweep > 0) sweep -= 2 * Math.PI; }
            else { if (sweep < 0) sweep += 2 * Math.PI; }

            double arcLen = Math.Abs(sweep) * radius;
            // A radius of 10 mm and a π/2 sweep give 15.708 mm, which makes 16 steps at 1 mm.
            int arcSteps = Math.Max(1, (int)Math.Ceiling(arcLen / settings.SegmentLengthMm));

            // z moves linearly with the angle, so a z change turns the arc into a helix segment.
            double startZ = p0.AxisPositions.GetValueOrFallback("z");
            double endZ = p1.AxisPositions.GetValueOrFallback("z");

            for (int s = 0; s <= arcSteps; s++)
            {
                double t = (double)s / arcSteps;
                double angle = startAngle + sweep * t;

                var pos = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["x"] = arc.CenterX + radius * Math.Cos(angle),
                    ["y"] = arc.CenterY + radius * Math.Sin(angle),
                    ["z"] = startZ + (endZ - startZ) * t,
                };

                cumLength += s == 0 ? 0.0 : arcLen / arcSteps;
                double vel = p0.Velocity + (p1.Velocity - p0.Velocity) * t;
                result.Add(MakeSegment(pos, cumLength, vel, i));
            }
        }

        return result;
    }

    #endregion

    #region 헬퍼 메서드

    /// <summary>
    /// The positions are copied into a new case-insensitive dictionary, so a segment never shares a
    /// dictionary with a caller's point. PlannedAcceleration is left at 0.
    /// </summary>
    private static InterpolatedSegment MakeSegment(
        Dictionary<string, double> positions, double arcLength, double velocity, int segIndex)
        => new()
        {
            AxisPositions = new Dictionary<string, double>(positions, StringComparer.OrdinalIgnoreCase),
            ArcLength = arcLength,
            PlannedVelocity = velocity,
            SourceSegmentIndex = segIndex,
        };

    /// <summary>
    /// The union of both key sets, sorted case-insensitively.
    /// </summary>
    internal static string[] GetAxisUnion(TrajectoryPoint a, TrajectoryPoint b)
        => a.AxisPositions.Keys.Union(b.AxisPositions.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Keys that differ only in case count as one axis. Sorting fixes the order in which axes are
    /// visited.
    /// </summary>
    internal static string[] GetAllAxes(IReadOnlyList<TrajectoryPoint> points)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in points) foreach (var k in p.AxisPositions.Keys) set.Add(k);
        return set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Each axis missing on either point counts as 0, so an axis held by only one point adds its
    /// full value to the distance.
    /// </summary>
    internal static double EuclideanDistance(TrajectoryPoint a, TrajectoryPoint b, string[] axes)
    {
        double sumSq = 0;
        foreach (var axis in axes)
        {
            double diff = a.AxisPositions.GetValueOrFallback(axis) - b.AxisPositions.GetValueOrFallback(axis);
            sumSq += diff * diff;
        }
        return Math.Sqrt(sumSq);
    }

    /// <summary>
    /// Works like EuclideanDistance but on raw sample dictionaries, with missing axes again read as
    /// 0.
    /// </summary>
    internal static double EuclideanDistanceDict(Dictionary<string, double> a, Dictionary<string, double> b, string[] axes)
    {
        double sumSq = 0;
        foreach (var axis in axes)
        {
            double va = a.TryGetValue(axis, out var v1) ? v1 : 0;
            double vb = b.TryGetValue(axis, out var v2) ? v2 : 0;
            double diff = va - vb;
            sumSq += diff * diff;
        }
        return Math.Sqrt(sumSq);
    }

    /// <summary>
    /// Entry i is the cumulative chord length up to point i, so the array never decreases. Points
    /// (0,0), (3,4), (3,4) give [0, 5, 5]. It needs at least one point.
    /// </summary>
    internal static double[] ComputeArcLengthParams(IReadOnlyList<TrajectoryPoint> points, string[] axes)
    {
        var arcParams = new double[points.Count];
        arcParams[0] = 0;
        for (int i = 1; i < points.Count; i++)
            arcParams[i] = arcParams[i - 1] + EuclideanDistance(points[i - 1], points[i], axes);
        return arcParams;
    }

    /// <summary>
    /// Returns i − 1 for the first i whose entry is at or above s. With [0, 5, 5, 8], s = 5 gives 0
    /// and s = 6 gives 2. Any s past the end maps to the last pair.
    /// </summary>
    private static int FindSegmentIndex(double[] arcParams, double s)
    {
        for (int i = 1; i < arcParams.Length; i++)
            if (s <= arcParams[i]) return i - 1;
        return arcParams.Length - 2;
    }

    #endregion
}
