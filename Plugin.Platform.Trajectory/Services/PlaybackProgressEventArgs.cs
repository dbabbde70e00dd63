using SDM.Motion.Trajectory;

namespace Plugin.Platform.Trajectory.Services;

/// <summary>궤적 실행 진행률 이벤트 인자</summary>
public class PlaybackProgressEventArgs : EventArgs
{
    /// <summary>현재 포인트/세그먼트 인덱스</summary>
    public int CurrentIndex { get; set; }

    /// <summary>전체 포인트/세그먼트 수</summary>
    public int TotalPoints { get; set; }

    /// <summary>현재 포인트</summary>
    public TrajectoryPoint? CurrentPoint { get; set; }

    /// <summary>진행률 (0~100%)</summary>
    public double ProgressPercent { get; set; }
}
