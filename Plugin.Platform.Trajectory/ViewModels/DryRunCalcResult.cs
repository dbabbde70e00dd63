namespace Plugin.Platform.Trajectory.ViewModels;

/// <summary>
/// 드라이런 계산 결과
/// </summary>
public readonly struct DryRunCalcResult
{
    /// <summary>
    /// Ready is false only for the NotReady default, and every numeric field is then zero, so
    /// callers should check Ready before showing the numbers.
    /// </summary>
    public DryRunCalcResult(bool ready, double totalArcLength, double estimatedTimeSec, double maxVelocity, int segmentCount)
    {
        Ready = ready;
        TotalArcLength = totalArcLength;
        EstimatedTimeSec = estimatedTimeSec;
        MaxVelocity = maxVelocity;
        SegmentCount = segmentCount;
    }

    /// <summary>계산 성공 여부</summary>
    public bool Ready { get; }

    /// <summary>총 궤적 길이 (mm)</summary>
    public double TotalArcLength { get; }

    /// <summary>예상 소요 시간 (초)</summary>
    public double EstimatedTimeSec { get; }

    /// <summary>최대 속도 (mm/s)</summary>
    public double MaxVelocity { get; }

    /// <summary>보간 세그먼트 수</summary>
    public int SegmentCount { get; }

    /// <summary>Ready=false인 경우의 기본값</summary>
    public static DryRunCalcResult NotReady => new(false, 0, 0, 0, 0);
}
