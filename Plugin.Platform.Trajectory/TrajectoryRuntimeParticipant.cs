/*
 * Runtime participant for the trajectory plugin. During initialization it loads all trajectories
 * through the trajectory service and logs how many it loaded. Its start, ready and stop phases
 * return completed tasks without doing any work.
 */
using SDM.Core.Abstractions;
using SDM.Motion.Trajectory;
using SDM.Plugin.SDK;

namespace Plugin.Platform.Trajectory;

/// <summary>
/// 轨迹管理运行参与者。
/// 负责在设备初始化时加载轨迹文件。
/// </summary>
internal sealed class TrajectoryRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly ITrajectoryService _trajectoryService;
    private readonly ILogService _logger;

    public TrajectoryRuntimeParticipant(
        ITrajectoryService trajectoryService,
        ILogService logger)
    {
        _trajectoryService = trajectoryService;
        _logger = logger;

        // The descriptor is fixed at construction. It marks the plugin as optional and declares a
        // dependency on the motion plugin's code.
        Descriptor = new RuntimeParticipantDescriptor(
            pluginCode: "Plugin.Platform.Trajectory",
            displayName: "轨迹服务",
            criticality: RuntimeCriticality.Optional,
            dependsOn: new[] { "Plugin.Platform.Motion" });
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct)
    {
        // Cancellation is checked once, before loading starts; the synchronous Load call cannot be
        // interrupted.
        ct.ThrowIfCancellationRequested();

        _trajectoryService.Load();
        // The count is read after Load, so it reflects the trajectories just loaded.
        _logger.Info($"轨迹服务初始化完成，已加载 {_trajectoryService.ListTrajectories().Count} 条轨迹");
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
