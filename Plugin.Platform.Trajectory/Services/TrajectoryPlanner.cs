using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Trajectory.Services;

/// <summary>
/// 보간된 세그먼트에 대해 사다리꼴 속도 프로파일을 계산한다 (DI Singleton).
/// 3패스 알고리즘: 가속 → 감속 백워드 → 최종 클램프.
/// </summary>
[Singleton]
public class TrapezoidalPlanner : ITrajectoryPlanner
{
    /// <summary>사다리꼴 프로파일 계획 실행</summary>
    public PlanResult Plan(
        IReadOnlyList<InterpolatedSegment> segments,
        PlannerSettings? settings = null)
    {
        settings ??= new PlannerSettings();
        if (segments == null || segments.Count == 0)
            return new PlanResult();

        // The total length is read from the last sample, so segments must be ordered by cumulative
        // ArcLength.
        double totalLength = segments[^1].ArcLength;
        if (totalLength < 1e-9)
            return new PlanResult { Segments = segments, TotalArcLength = 0, EstimatedTimeSec = 0 };

        double vMax = settings.MaxVelocity;
        double accel = settings.MaxAcceleration;
        double vStart = settings.StartVelocity;
        double vEnd = settings.EndVelocity;

        var vForward = new double[segments.Count];
        var vBackward = new double[segments.Count];

        // ── 패스 1: 순방향 (가속) ──
        vForward[0] = vStart;
        for (int i = 1; i < segments.Count; i++)
        {
            double ds = segments[i].ArcLength - segments[i - 1].ArcLength;
            // Zero-length steps, such as repeated shared points, carry the velocity forward
            // unchanged.
            if (ds < 1e-12) { vForward[i] = vForward[i - 1]; continue; }

            // Here v² = v0² + 2·a·ds; from rest with a = 1000 and ds = 1 this gives about 44.7
            // mm/s, then it is capped by vMax.
            double vSq = vForward[i - 1] * vForward[i - 1] + 2.0 * accel * ds;
            vForward[i] = Math.Min(vMax, Math.Sqrt(Math.Max(0, vSq)));

            double plannedVel = segments[i].PlannedVelocity;
            // The per-sample planned velocity limits both passes, and values of zero or below are
            // ignored.
            if (plannedVel > 0) vForward[i] = Math.Min(vForward[i], plannedVel);
        }

        // ── 패스 2: 역방향 (감속) ──
        vBackward[^1] = vEnd;
        for (int i = segments.Count - 2; i >= 0; i--)
        {
            double ds = segments[i + 1].ArcLength - segments[i].ArcLength;
            if (ds < 1e-12) { vBackward[i] = vBackward[i + 1]; continue; }

            // The backward pass ensures every sample can still decelerate to EndVelocity by the
            // end.
            double vSq = vBackward[i + 1] * vBackward[i + 1] + 2.0 * accel * ds;
            vBackward[i] = Math.Min(vMax, Math.Sqrt(Math.Max(0, vSq)));

            // The cap also holds going backward, so deceleration is planned ahead of a slow sample.
            if (segments[i].PlannedVelocity > 0) vBackward[i] = Math.Min(vBackward[i], segments[i].PlannedVelocity);
        }

        // ── 패스 3: 최종 (순방향/역방향 최소값) + 가속도/시간 계산 ──
        double maxVel = 0;
        double totalTime = 0;
        var planned = new List<InterpolatedSegment>(segments.Count);

        for (int i = 0; i < segments.Count; i++)
        {
            double v = Math.Min(vForward[i], vBackward[i]);
            // A floor of 0.01 keeps the time estimate finite, so even zero start and end speeds
            // count as slightly moving.
            v = Math.Max(v, 0.01);
            if (v > maxVel) maxVel = v;

            var seg = new InterpolatedSegment
            {
                AxisPositions = new Dictionary<string, double>(segments[i].AxisPositions, StringComparer.OrdinalIgnoreCase),
                ArcLength = segments[i].ArcLength,
                PlannedVelocity = v,
                SourceSegmentIndex = segments[i].SourceSegmentIndex,
            };

            if (i > 0)
            {
                double dsSeg = segments[i].ArcLength - segments[i - 1].ArcLength;
                double dv = v - planned[i - 1].PlannedVelocity;
                double avgV = (v + planned[i - 1].PlannedVelocity) / 2.0;
                if (avgV > 1e-6 && dsSeg > 1e-12)
                {
                    // Time for each step is distance divided by the average of its two end speeds,
                    // assuming constant acceleration between samples.
                    double dt = dsSeg / avgV;
                    seg.PlannedAcceleration = dv / dt;
                    totalTime += dt;
                }
            }

            planned.Add(seg);
        }

        return new PlanResult
        {
            Segments = planned,
            TotalArcLength = totalLength,
            EstimatedTimeSec = totalTime,
            MaxVelocity = maxVel,
        };
    }
}

/// <summary>플래너 속도 제한 파라미터</summary>
public class PlannerSettings
{
    /// <summary>최대 이송 속도 (mm/s)</summary>
    public double MaxVelocity { get; set; } = 200.0;

    /// <summary>최대 가속도 (mm/s²)</summary>
    public double MaxAcceleration { get; set; } = 1000.0;

    /// <summary>최대 Jerk (mm/s³)</summary>
    public double MaxJerk { get; set; } = 5000.0;

    /// <summary>시작 속도 (mm/s)</summary>
    public double StartVelocity { get; set; } = 0;

    /// <summary>종료 속도 (mm/s)</summary>
    public double EndVelocity { get; set; } = 0;
}
