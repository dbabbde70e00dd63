using SDM.Motion.Trajectory;

namespace Plugin.Platform.Trajectory.Services;

/// <summary>보간 설정</summary>
public class InterpolationSettings
{
    /// <summary>세그먼트 길이 (mm)</summary>
    public double SegmentLengthMm { get; set; } = 1.0;

    /// <summary>보간 방식</summary>
    public InterpolationType Type { get; set; } = InterpolationType.CatmullRom;

    /// <summary>Catmull-Rom 알파 계수</summary>
    public double CatmullRomAlpha { get; set; } = 0.5;
}

/// <summary>보간된 세그먼트 데이터</summary>
public class InterpolatedSegment
{
    /// <summary>축별 위치</summary>
    public Dictionary<string, double> AxisPositions { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    /// <summary>시작점부터 이 지점까지 누적 경로 길이 (mm)</summary>
    public double ArcLength { get; set; }

    /// <summary>계획된 이송 속도</summary>
    public double PlannedVelocity { get; set; }

    /// <summary>계획된 가속도 (플래너 설정)</summary>
    public double PlannedAcceleration { get; set; }

    /// <summary>원본 궤적 포인트 인덱스</summary>
    public int SourceSegmentIndex { get; set; }
}

/// <summary>플래닝 계산 결과</summary>
public class PlanResult
{
    /// <summary>보간된 세그먼트 목록</summary>
    public IReadOnlyList<InterpolatedSegment> Segments { get; set; } = Array.Empty<InterpolatedSegment>();

    /// <summary>총 경로 길이 (mm)</summary>
    public double TotalArcLength { get; set; }

    /// <summary>예상 소요 시간 (초)</summary>
    public double EstimatedTimeSec { get; set; }

    /// <summary>최대 속도 (mm/s)</summary>
    public double MaxVelocity { get; set; }
}
