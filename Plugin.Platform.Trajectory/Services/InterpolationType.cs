/*
 * Names interpolation methods, each pinned to an explicit integer from zero to four.
 */
namespace Plugin.Platform.Trajectory.Services;

/// <summary>插补类型。</summary>
public enum InterpolationType
{
    Linear = 0,
    CatmullRom = 1,
    CubicSpline = 2,
    AkimaSpline = 3,
    Arc = 4,
}
