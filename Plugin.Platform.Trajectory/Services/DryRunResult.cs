using SDM.Motion.Trajectory;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Trajectory.Services;

/// <summary>
/// 드라이런 (실행 전 시뮬레이션) 결과.
/// </summary>
public class DryRunResult
{
    /// <summary>계획 결과</summary>
    public PlanResult? PlanResult { get; set; }

    /// <summary>총 궤적 길이 (mm)</summary>
    public double TotalArcLength { get; set; }

    /// <summary>예상 소요 시간 (초)</summary>
    public double EstimatedTimeSec { get; set; }

    /// <summary>최대 속도 (mm/s)</summary>
    public double MaxVelocity { get; set; }

    /// <summary>보간 세그먼트 수</summary>
    public int SegmentCount { get; set; }

    /// <summary>성공 여부</summary>
    public bool Success { get; set; }

    /// <summary>오류 메시지</summary>
    public string? ErrorMessage { get; set; }
}
