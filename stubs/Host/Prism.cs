// Stand-in for Prism 9 (not served by NuGet here): the container, module, event, dialog and
// region-navigation types that the plug-in calls. The container hands on to
// Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>() where T : notnull;
    }

    public interface IContainerRegistry
    {
        IContainerRegistry RegisterForNavigation<TView, TViewModel>(string name)
            where TView : class
            where TViewModel : class;
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
        void Populate(IServiceCollection services);
    }

    /// <summary>
    /// Collects registrations and builds the service provider on the first resolve.
    /// </summary>
    public sealed class ServiceCollectionContainer : IContainerExtension
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private ServiceProvider? _provider;

        /// <summary>Navigation name → view type, as RegisterForNavigation recorded it.</summary>
        public Dictionary<string, Type> NavigationViews { get; } = new(StringComparer.Ordinal);

        public IServiceProvider Services => _provider ??= _services.BuildServiceProvider();

        public void Populate(IServiceCollection services)
        {
            foreach (var descriptor in services)
            {
                _services.Add(descriptor);
            }
        }

        public IContainerRegistry RegisterForNavigation<TView, TViewModel>(string name)
            where TView : class
            where TViewModel : class
        {
            _services.TryAddTransient<TView>();
            _services.TryAddTransient<TViewModel>();
            NavigationViews[name] = typeof(TView);
            return this;
        }

        public T Resolve<T>() where T : notnull => Services.GetRequiredService<T>();
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Events
{
    public abstract class EventBase
    {
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _subscribers = new();

        public void Subscribe(Action<TPayload> action)
        {
            lock (_subscribers)
            {
                _subscribers.Add(action);
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (var subscriber in subscribers)
            {
                subscriber(payload);
            }
        }
    }

    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
    }

    public sealed class EventAggregator : IEventAggregator
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Type, EventBase> _events = new();

        public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
            => (TEvent)_events.GetOrAdd(typeof(TEvent), _ => new TEvent());
    }
}

namespace Prism.Dialogs
{
    public enum ButtonResult
    {
        OK,
        Cancel,
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
    }

    public sealed record DialogResult(ButtonResult Result) : IDialogResult;

    /// <summary>
    /// Shows the dialog registered under <paramref name="name"/> and calls back with its result.
    /// </summary>
    public interface IDialogService
    {
        void ShowDialog(string name, IReadOnlyDictionary<string, string> parameters, Action<IDialogResult> callback);
    }
}

namespace Prism.Navigation.Regions
{
    public sealed class NavigationContext
    {
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IRegionAware
    {
    }

    public interface IRegionMemberLifetime
    {
        bool KeepAlive { get; }
    }
}
