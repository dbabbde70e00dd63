using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Trajectory;
using Prism.Dialogs;
using Prism.Events;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Equipment.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Motion.Trajectory;
using SDM.Plugin.SDK;
using SDM.UI.Foundation.Abstractions;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;

namespace Example;

/// <summary>
/// Does the host's part: registers the host's services, loads the module, runs the runtime
/// participants and shows the setting view "Trajectory.Templates".
/// Usage: Example [trajectories.json] (default: the sample beside the program).
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var storePath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "trajectories.json");
        var hardware = new SimulatedHardwareHandleTable("X1", "Y1", "Z1");
        var services = new ServiceCollection()
            .AddSingleton<ILogService, TraceLogService>()
            .AddSingleton<ITrajectoryService>(new JsonTrajectoryService(storePath))
            .AddSingleton<ILocalizationService, LocalizationService>()
            .AddSingleton<IDialogService, MessageBoxDialogService>()
            .AddSingleton<IInputDialogService, InputDialogService>()
            .AddSingleton<IEventAggregator, EventAggregator>()
            .AddSingleton<IFileDialogService, OpenFileDialogService>()
            .AddSingleton<IHardwareHandleTable>(hardware)
            .AddSingleton<IMotionAxisCoordinator>(new SimulatedMotionAxisCoordinator(hardware))
            .AddSingleton<IEndpointDirectory>(new SimulatedEndpointDirectory("DO1"));

        var container = new ServiceCollectionContainer();
        container.Populate(services);
        var module = new TrajectoryModule();
        module.RegisterTypes(container);
        module.OnInitialized(container);
        Loc.Service = container.Resolve<ILocalizationService>();

        var participants = container.Resolve<IEnumerable<ISdmRuntimeParticipant>>().ToList();
        // Each phase runs for every participant before the next phase starts.
        foreach (var phase in new Func<ISdmRuntimeParticipant, CancellationToken, Task>[]
            { (p, ct) => p.InitializeAsync(ct), (p, ct) => p.StartAsync(ct), (p, ct) => p.OnApplicationReadyAsync(ct) })
        {
            foreach (var participant in participants)
            {
                phase(participant, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        var app = new Application();
        var setting = container.Resolve<IEnumerable<SettingViewRegistration>>()
            .Single(registration => registration.Definition.SettingId == "Trajectory.Templates");
        var window = new Window
        {
            Title = setting.Definition.SettingName,
            Width = 1200,
            Height = 800,
            Content = setting.Factory(container.Services),
        };
        // The host's toast: each message shows in the window's title.
        container.Resolve<IEventAggregator>().GetEvent<ToastNotificationEvent>()
            .Subscribe(toast => window.Dispatcher.Invoke(() => window.Title = toast.Message));
        window.Closed += (_, _) =>
        {
            foreach (var participant in participants)
            {
                participant.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
        };
        app.Run(window);
    }
}
