/*
 * Holds one editable grid row for a trajectory point. Each setter raises OnPropertyChanged only
 * when the new value differs from the stored one. From fills a row from a TrajectoryPoint using
 * the first three default Cartesian axis codes.
 */
using SDM.Motion.Trajectory;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Trajectory.ViewModels;

/// <summary>XYZ 궤적 포인트 — Grid 표시용 VM</summary>
public class TrajectoryPointVm : ObservableObject
{
    private string _moveType = "PTP";
    private int _index;
    private double _x;
    private double _y;
    private double _z;
    private double _velocity = 100.0;
    /// <summary>
    /// From never sets Acceleration, IsPause or Remark, so rows built by it keep 1000, false and an
    /// empty remark.
    /// </summary>
    private double _acceleration = 1000.0;
    private bool _isPause;
    private string _remark = string.Empty;

    public int Index { get => _index; set { if (_index != value) { _index = value; OnPropertyChanged(); } } }
    public string MoveType { get => _moveType; set { if (_moveType != value) { _moveType = value; OnPropertyChanged(); } } }
    /// <summary>
    /// The check uses exact double comparison. A NaN never equals itself, so assigning NaN raises a
    /// notification every time.
    /// </summary>
    public double X { get => _x; set { if (_x != value) { _x = value; OnPropertyChanged(); } } }
    public double Y { get => _y; set { if (_y != value) { _y = value; OnPropertyChanged(); } } }
    public double Z { get => _z; set { if (_z != value) { _z = value; OnPropertyChanged(); } } }
    public double Velocity { get => _velocity; set { if (_velocity != value) { _velocity = value; OnPropertyChanged(); } } }
    public double Acceleration { get => _acceleration; set { if (_acceleration != value) { _acceleration = value; OnPropertyChanged(); } } }
    public bool IsPause { get => _isPause; set { if (_isPause != value) { _isPause = value; OnPropertyChanged(); } } }
    public string Remark { get => _remark; set { if (_remark != value) { _remark = value; OnPropertyChanged(); } } }

    /// <summary>
    /// A null MoveType on the point becomes "PTP". The three axis codes are taken by position from
    /// DefaultCartesian.
    /// </summary>
    public static TrajectoryPointVm From(TrajectoryPoint point, int index)
    {
        var axes = TrajectoryAxisCodes.DefaultCartesian;
        return new TrajectoryPointVm
        {
            Index = index,
            MoveType = point.MoveType ?? "PTP",
            X = point.GetPosition(axes[0], 0),
            Y = point.GetPosition(axes[1], 1),
            Z = point.GetPosition(axes[2], 2),
            Velocity = point.Velocity,
        };
    }
}
