// Stand-in for Prism (Prism.Core / Prism.Wpf, not served by any registry here):
// only the members that the Keithley modules call, plus the container that the host supplies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Prism.Common;
using Prism.Ioc;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}

namespace Prism.Events
{
    /// <summary>
    /// This interface is empty in this stub, unlike Prism, whose IEventAggregator declares
    /// GetEvent&lt;TEventType&gt;() for fetching pub/sub events.
    /// </summary>
    public interface IEventAggregator { }

    /// <summary>
    /// Publishes and delivers nothing in this stub, unlike Prism's EventAggregator, which creates
    /// and caches events.
    /// </summary>
    public class EventAggregator : IEventAggregator { }
}

namespace Prism.Common
{
    public class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public object this[string key] => entries.TryGetValue(key, out var value) ? value : null;

        /// <summary>
        /// A repeated key replaces the earlier value in this stub, unlike Prism's ParametersBase,
        /// which appends a second entry and whose indexer returns the first match.
        /// </summary>
        public void Add(string key, object value) => entries[key] = value;

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Prism.Modularity
{
    public interface IModule
    {
        void OnInitialized(IContainerProvider containerProvider);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(string moduleName) => ModuleName = moduleName;

        public string ModuleName { get; }
    }
}

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public interface IContainerExtension : IContainerProvider
    {
        void RegisterInstance(Type type, object instance);
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));
    }

    public static class ContainerLocator
    {
        public static IContainerExtension Container { get; set; }
    }

    /// <summary> The host's container: registered instances, Func&lt;T&gt; factories and constructor injection. </summary>
    public class ContainerExtension : IContainerExtension
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void RegisterInstance(Type type, object instance) => instances[type] = instance;

        public object Resolve(Type type)
        {
            if (instances.TryGetValue(type, out var instance)) return instance;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
                return GetType().GetMethod(nameof(Factory)).MakeGenericMethod(type.GetGenericArguments()).Invoke(this, null);
            if (type.IsAbstract || type.IsInterface)
                throw new InvalidOperationException("Nothing is registered for " + type.FullName);
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }

        public Func<T> Factory<T>() => () => (T)Resolve(typeof(T));
    }
}

namespace Prism.Regions
{
    public class NavigationParameters : ParametersBase { }

    public class NavigationContext
    {
        public NavigationContext(NavigationParameters parameters) => Parameters = parameters;

        public NavigationParameters Parameters { get; }
    }

    public class NavigationResult
    {
        public NavigationResult(bool? result) => Result = result;

        public bool? Result { get; }
    }

    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }
}
