// Stand-in for the host platform's SDM.Core (not available here): log, dialogs' contracts, toast
// publishing through the event aggregator, resource contracts and the alias registration helper.
using Microsoft.Extensions.DependencyInjection;

namespace SDM.Core
{
    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>Registers <typeparamref name="TService"/> as the same singleton instance as <typeparamref name="TImplementation"/>.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
    }
}

namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    /// <summary>Writes each entry to the trace listeners with its level.</summary>
    public sealed class TraceLogService : ILogService
    {
        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message)
            => System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
    }

    public interface IInputDialogService
    {
        /// <summary>Returns the text entered, or null when the dialog is cancelled.</summary>
        string? ShowInput(string message, string title, string defaultValue);
    }

    public interface IFileDialogService
    {
        /// <summary>Returns the chosen paths, or null when the dialog is cancelled.</summary>
        string[]? ShowOpenFileDialog(string title, string filter);
    }

    public interface IDigitalOutput
    {
        string Key { get; }
        string Name { get; }

        /// <summary>Sets the output; false when the device rejects the value.</summary>
        bool Set(bool value);
    }

    public enum ToastLevel
    {
        Success,
    }
}

namespace SDM.Core.Events
{
    using Prism.Events;
    using SDM.Core.Abstractions;

    public sealed record ToastNotification(string Message, ToastLevel Level, int DurationMs);

    public sealed class ToastNotificationEvent : PubSubEvent<ToastNotification>
    {
    }

    public static class ToastNotificationPublisher
    {
        public static void PublishToast(IEventAggregator eventAggregator, string message, ToastLevel level, int durationMs)
            => eventAggregator.GetEvent<ToastNotificationEvent>().Publish(new ToastNotification(message, level, durationMs));
    }
}

namespace SDM.Core.Resources
{
    public enum ResourceKind
    {
        Trajectory,
    }

    public sealed class ResourceScope
    {
    }

    public readonly record struct ResourceRef(ResourceKind Kind, Guid Id)
    {
        public static ResourceRef Trajectory(Guid id) => new(ResourceKind.Trajectory, id);

        public override string ToString() => $"{Kind}:{Id}";
    }

    public sealed record ResourceRow(string Path, string DisplayName, string Group);

    public interface IResourceResolver
    {
        Type ResourceType { get; }
        string ResourceId { get; }
        IEnumerable<ResourceRow> Rows();
        object? TryResolveObject(string path);
    }

    public interface IResourceResolver<T> : IResourceResolver
    {
        T Resolve(string path);
        bool TryResolve(string path, out T? value);
    }

    public interface IResourceProvider
    {
        bool Handles(ResourceKind kind);
        IReadOnlyList<ResourceRef> List(ResourceKind kind, ResourceScope? scope);
        string GetDisplayName(in ResourceRef r);
        bool Exists(in ResourceRef r);
    }
}
