namespace Plugin.Platform.Trajectory.ViewModels;

/// <summary>
/// 궤적 트리에 표시되는 항목 모델.
/// </summary>
public class TrajectoryItem
{
    /// <summary>
    /// Name defaults to an empty string so tree bindings never see null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
