// Stand-in for the host platform's SDM.Plugin.SDK (not available here): runtime participants and
// the registration attributes that the plug-in carries.
namespace SDM.Plugin.SDK
{
    public enum RuntimeCriticality
    {
        Optional,
    }

    public sealed record RuntimeParticipantDescriptor(
        string pluginCode,
        string displayName,
        RuntimeCriticality criticality,
        IReadOnlyList<string> dependsOn);

    /// <summary>A part that the host runs through its phases, in this order.</summary>
    public interface ISdmRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }
        Task InitializeAsync(CancellationToken ct);
        Task StartAsync(CancellationToken ct);
        Task OnApplicationReadyAsync(CancellationToken ct);
        Task StopAsync(CancellationToken ct);
    }
}

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>Marks a module whose types the host registers.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }

    /// <summary>Marks a class registered as a singleton of itself.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute
    {
    }

    /// <summary>Marks a class registered as the singleton of <typeparamref name="TService"/>.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }
}
