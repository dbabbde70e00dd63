/*
 * Checks where TrajectoryInterpolator places samples for the linear, Catmull-Rom, cubic, Akima and
 * arc modes at a 1 mm segment length. It also checks the velocity profiles TrapezoidalPlanner
 * builds over those samples. Points come from Harness.Bound, so samples are read through the
 * lowercase x, y and z keys. At rounds each coordinate to 9 places, so floating-point noise does
 * not break exact tuple comparisons.
 */
using Plugin.Platform.Trajectory.Services;
using SDM.Motion.Trajectory;

namespace Plugin.Platform.Trajectory.Tests;

public class InterpolationTests
{
    private static List<TrajectoryPoint> Points(params (double X, double Y, double Z)[] points) => Harness.Bound("T", points).Points;

    private static IReadOnlyList<InterpolatedSegment> Interpolate(InterpolationType type, List<TrajectoryPoint> points)
        => new TrajectoryInterpolator().Interpolate(points, new InterpolationSettings { Type = type, SegmentLengthMm = 1 });

    private static (double, double, double) At(InterpolatedSegment segment)
        => (Math.Round(segment.AxisPositions["x"], 9), Math.Round(segment.AxisPositions["y"], 9), Math.Round(segment.AxisPositions["z"], 9));

    [Fact]
    public void LinearStepsNeverExceedTheSegmentLength()
    {
        var segments = Interpolate(InterpolationType.Linear, Points((0, 0, 0), (2.5, 0, 0), (2.5, 2, 0)));

        Assert.Equal(7, segments.Count);
        Assert.Equal(new[] { 0, 0, 0, 0, 1, 1, 1 }, segments.Select(s => s.SourceSegmentIndex));
        // The first 2.5 mm leg cannot be covered in whole 1 mm steps, so it is cut into three
        // equal steps of about 0.833 mm and none is longer than 1 mm.
        Assert.Equal((Math.Round(2.5 / 3, 9), 0.0, 0.0), At(segments[1]));
        // The final arc length is the sum of both legs, 2.5 + 2 = 4.5 mm.
        Assert.Equal(4.5, segments[^1].ArcLength, 9);
        Assert.Equal((2.5, 2.0, 0.0), At(segments[^1]));
    }

    [Fact]
    public void CatmullRomPassesThroughEveryPoint()
    {
        var points = Points((0, 0, 0), (10, 5, 0), (20, 0, 3), (30, 5, 0));

        var samples = Interpolate(InterpolationType.CatmullRom, points).Select(At).ToList();

        foreach (var point in points)
        {
            // Exact tuple matching works here because At rounds each sample, and every point lies
            // on a sample.
            Assert.Contains((point.AxisPositions["x"], point.AxisPositions["y"], point.AxisPositions["z"]), samples);
        }
    }

    [Theory]
    [InlineData(InterpolationType.CubicSpline)]
    [InlineData(InterpolationType.AkimaSpline)]
    public void SplinesPassThroughThePointsAtTheirChordLength(InterpolationType type)
    {
        // Chord lengths 5, 6, 10 and 7 put every point on the 1 mm grid.
        var segments = Interpolate(type, Points((0, 0, 0), (3, 4, 0), (3, 10, 0), (11, 16, 0), (11, 16, 7)));

        // The chords add up to 28 mm. At 1 mm steps plus the start sample that gives 29 samples,
        // and each point falls at the sample numbered by the running sum: 5, 11, 21 and 28.
        Assert.Equal(29, segments.Count);
        Assert.Equal((3.0, 4.0, 0.0), At(segments[5]));
        Assert.Equal((11.0, 16.0, 0.0), At(segments[21]));
        Assert.Equal((11.0, 16.0, 7.0), At(segments[28]));
        Assert.Equal(new[] { 0, 1, 2, 3 }, segments.Select(s => s.SourceSegmentIndex).Distinct());
    }

    [Theory]
    [InlineData(InterpolationType.CubicSpline)]
    [InlineData(InterpolationType.AkimaSpline)]
    public void SplinesTakeShortPathsWithARepeatedPoint(InterpolationType type)
    {
        // The repeated point makes a zero-length chord. Every coordinate and velocity must still
        // be finite, and the duplicated point still lands at sample 5.
        var segments = Interpolate(type, Points((0, 0, 0), (3, 4, 0), (3, 4, 0), (3, 10, 0)));

        Assert.All(segments, s => Assert.True(double.IsFinite(s.AxisPositions["x"] + s.AxisPositions["y"] + s.PlannedVelocity)));
        Assert.Equal((3.0, 4.0, 0.0), At(segments[5]));
        Assert.Equal((3.0, 10.0, 0.0), At(segments[^1]));
    }

    [Theory]
    [InlineData(false, 5 * Math.PI, 1)]
    [InlineData(true, 15 * Math.PI, -1)]
    public void ArcKeepsTheRadiusAndFollowsTheDirection(bool clockwise, double length, int midYSign)
    {
        var points = Points((10, 0, 0), (0, 10, 5));
        // The start (10, 0) and the end (0, 10) both lie on a circle of radius 10 around the
        // origin.
        points[1].ArcParams = new ArcParams { CenterX = 0, CenterY = 0, Clockwise = clockwise };

        var segments = Interpolate(InterpolationType.Arc, points);

        Assert.All(segments, s => Assert.Equal(10, Math.Sqrt(Math.Pow(s.AxisPositions["x"], 2) + Math.Pow(s.AxisPositions["y"], 2)), 9));
        // Counter-clockwise is a quarter turn, 2π·10/4 = 5π; clockwise is three quarters, 15π, and
        // passes through negative y. The length counts only the XY path even though Z rises by 5.
        Assert.Equal(length, segments[^1].ArcLength, 9);
        Assert.Equal(midYSign, Math.Sign(segments[segments.Count / 2].AxisPositions["y"]));
        Assert.Equal((0.0, 10.0, 5.0), At(segments[^1]));
    }

    [Fact]
    public void FewerThanTwoPointsGiveNothing()
    {
        Assert.Empty(Interpolate(InterpolationType.CatmullRom, Points((1, 2, 3))));
    }

    [Fact]
    public void PlannerStartsAndEndsAtRestWithinTheLimits()
    {
        var segments = Interpolate(InterpolationType.Linear, Points((0, 0, 0), (100, 0, 0)));
        foreach (var segment in segments)
        {
            // A planned velocity of 0 leaves a sample with no cap of its own, so only the planner
            // limits shape the profile.
            segment.PlannedVelocity = 0;
        }

        var plan = new TrapezoidalPlanner().Plan(segments, new PlannerSettings { MaxVelocity = 200, MaxAcceleration = 1000 });

        var v = plan.Segments.Select(s => s.PlannedVelocity).ToArray();
        // Both ends come out at 0.01 mm/s rather than exactly 0. The cruise speed reaches the 200
        // mm/s limit, and the total length is 100 mm.
        Assert.Equal((0.01, 0.01, 200.0, 100.0), (v[0], v[^1], plan.MaxVelocity, plan.TotalArcLength));
        for (var i = 1; i < v.Length; i++)
        {
            // With 1 mm between samples, v² changing by at most 2·a per step keeps acceleration
            // and braking within 1000 mm/s².
            Assert.True(Math.Abs(v[i] * v[i] - v[i - 1] * v[i - 1]) / 2 <= 1000 + 1e-6);
        }
        // 20 mm to reach 200 mm/s in 0.2 s, 60 mm at 200 mm/s, 20 mm to stop in 0.2 s.
        Assert.InRange(plan.EstimatedTimeSec, 0.69, 0.71);
    }

    [Fact]
    public void PlannerSlowsDownAheadOfASlowSample()
    {
        var segments = Interpolate(InterpolationType.Linear, Points((0, 0, 0), (100, 0, 0)));
        foreach (var segment in segments)
        {
            // Only the sample at 50 mm gets a 10 mm/s cap. The planner must slow down to it and
            // speed up again within the acceleration limit.
            segment.PlannedVelocity = segment.ArcLength == 50 ? 10 : 0;
        }

        var v = new TrapezoidalPlanner().Plan(segments, new PlannerSettings { MaxVelocity = 200, MaxAcceleration = 1000 })
            .Segments.Select(s => s.PlannedVelocity).ToArray();

        Assert.Contains(10.0, v);
        for (var i = 1; i < v.Length; i++)
        {
            Assert.True(Math.Abs(v[i] * v[i] - v[i - 1] * v[i - 1]) / 2 <= 1000 + 1e-6);
        }
    }
}
