/*
 * Registers the trajectory plugin's services and views with a Prism container. RegisterTypes first
 * collects registrations in a Microsoft DI ServiceCollection and then copies them into the Prism
 * container with Populate; the registrations are the interpolator, planner, editor view provider,
 * runtime participant, editor view model factory, resource resolver and provider, and a settings
 * view. After that copy, it adds the editor navigation entry directly on Prism. OnInitialized,
 * which Prism calls after type registration, registers this assembly's localization resources
 * under the "Trajectory" key.
 */
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core;
using SDM.Core.Abstractions;
using SDM.Core.Resources;
using SDM.Equipment.Abstractions;
using SDM.Motion.Trajectory;
using Plugin.Platform.Trajectory.Services;
using Plugin.Platform.Trajectory.ViewModels;
using Plugin.Platform.Trajectory.Views;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Abstractions;

namespace Plugin.Platform.Trajectory;

/// <summary>
/// 轨迹管理模块服务注册入口。
/// </summary>
[AutoRegister]
public class TrajectoryModule : IModule
{
    /// <summary>
    /// 创建轨迹编辑器控件，供 <see cref="SettingViewRegistrationExtensions.RegisterSettingView"/> 使用。
    /// </summary>
    private static TrajectoryEditorControl CreateEditor(IServiceProvider ctx)
    {
        // The view model is registered as transient, so each editor gets a fresh instance. Its
        // list is loaded before the control is built, so the control starts with data. GetService
        // can return null here, but both motion helpers are registered as singletons in
        // RegisterTypes.
        var vm = ctx.GetRequiredService<TrajectoryEditorViewModel>();
        vm.LoadTrajectoryList();   // 加载列表
        return new TrajectoryEditorControl(
            vm,
            ctx.GetService<TrajectoryInterpolator>(),
            ctx.GetService<TrapezoidalPlanner>());
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
        // 注册轨迹本地化资源提供器。
        var loc = containerProvider.Resolve<ILocalizationService>();
        // Resources are looked up in this module's own assembly, grouped under the "Trajectory"
        // name.
        loc.RegisterResourceProviders("Trajectory", typeof(TrajectoryModule).Assembly);
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Nothing added here reaches Prism until Populate runs, so every service registration must
        // be made before that call.
        var services = new ServiceCollection();

        // ---- Module Services ----
        services.AddSingleton<TrajectoryInterpolator>();
        services.AddSingleton<TrapezoidalPlanner>();

        // ---- Plugin Services ----
        services.AddSingleton<TrajectoryEditorViewProvider>();
        // Also exposes the provider under the editor provider interface, so consumers can resolve
        // it by that interface.
        services.AddSingletonAlias<ITrajectoryEditorProvider, TrajectoryEditorViewProvider>();

        // ---- Manual Registrations ----
        ConfigureManual(services);

        ((IContainerExtension)containerRegistry).Populate(services);

        // ---- Prism Services ----
        ConfigurePrism(containerRegistry);
    }

    /// <summary>
    /// Holds the registrations that use explicit factories or aliases. The view model factory
    /// requires only the log and trajectory services and accepts null for the rest. The
    /// "Trajectory.Templates" settings entry sits in the "Process" section at order 30, requires
    /// Manual operation mode or above, and builds its editor through CreateEditor.
    /// </summary>
    private void ConfigureManual(IServiceCollection services)
    {
        // The participant's constructor needs ITrajectoryService and ILogService from the
        // container.
        services.AddSingleton<TrajectoryRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, TrajectoryRuntimeParticipant>();

        // ---- ViewModels ----
        services.AddTransient(ctx => new TrajectoryEditorViewModel(
            ctx.GetRequiredService<ILogService>(),
            ctx.GetRequiredService<ITrajectoryService>(),
            ctx.GetService<TrajectoryInterpolator>(),
            ctx.GetService<TrapezoidalPlanner>(),
            ctx.GetService<SDM.Motion.Abstractions.IHardwareHandleTable>(),
            ctx.GetService<SDM.Motion.Abstractions.IMotionAxisCoordinator>(),
            ctx.GetService<Prism.Dialogs.IDialogService>(),
            ctx.GetService<IEventAggregator>(),
            ctx.GetService<IInputDialogService>(),
            ctx.GetService<IFileDialogService>(),
            ctx.GetService<IEndpointDirectory>()));
        // The resolver and provider are each registered as a singleton and exposed under their
        // resource interfaces.
        services.AddSingleton<TrajectoryResourceResolver>();
        services.AddSingletonAlias<IResourceResolver, TrajectoryResourceResolver>();
        services.AddSingleton<TrajectoryResourceProvider>();
        services.AddSingletonAlias<IResourceProvider, TrajectoryResourceProvider>();

        // ---- 设置菜单：轨迹模板 ----
        services.RegisterSettingView(
            new SettingViewDef
            {
                SettingId = "Trajectory.Templates",
                SettingName = Loc.T("Trajectory.SettingName", "轨迹模板"),
                Icon = "Trajectory",
                Order = 30,
                SectionId = "Process",
                MinOperationMode = SDM.Equipment.Operation.OperationMode.Manual,
            },
            ctx => CreateEditor(ctx));
    }

    /// <summary>
    /// Runs after Populate and maps the navigation key "Trajectory.Editor" to the editor control
    /// paired with its view model.
    /// </summary>
    private void ConfigurePrism(IContainerRegistry containerRegistry)
    {
        // ---- View Navigation ----
        containerRegistry.RegisterForNavigation<TrajectoryEditorControl, TrajectoryEditorViewModel>(
            "Trajectory.Editor");
    }

    /// <summary>
    /// Lists the view model and the two services that its factory resolves with GetRequiredService.
    /// </summary>
    private static readonly Type[] __SdmRequiredServiceTypes =
    [
        typeof(TrajectoryEditorViewModel),
        typeof(ILogService),
        typeof(ITrajectoryService),
    ];
}
