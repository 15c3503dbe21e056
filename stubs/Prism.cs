// Stand-in for the Prism library (not served here): a container that builds classes through their
// largest constructor, modules, commands, events, and regions with navigation kept as plain
// collections. Only the members the module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);

        T Resolve<T>();
    }

    public interface IContainerRegistry
    {
        IContainerRegistry RegisterInstance<T>(T instance);

        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;

        /// <summary>Registers a view by name for region navigation.</summary>
        IContainerRegistry RegisterForNavigation<TView>(string name = null);
    }

    /// <summary>
    /// Builds a class through its constructor with the most parameters, resolving each parameter;
    /// an interface resolves to its registered type or instance.
    /// </summary>
    public class Container : IContainerProvider, IContainerRegistry
    {
        private readonly Dictionary<Type, Func<object>> registrations = new Dictionary<Type, Func<object>>();

        public Container()
        {
            RegisterInstance<IContainerProvider>(this);
        }

        /// <summary>The view types registered for navigation, by name.</summary>
        public Dictionary<string, Type> NavigationTargets { get; } = new Dictionary<string, Type>();

        public IContainerRegistry RegisterInstance<T>(T instance)
        {
            registrations[typeof(T)] = () => instance;
            return this;
        }

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom
        {
            registrations[typeof(TFrom)] = () => Build(typeof(TTo));
            return this;
        }

        public IContainerRegistry RegisterForNavigation<TView>(string name = null)
        {
            NavigationTargets[name ?? typeof(TView).Name] = typeof(TView);
            return this;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (registrations.TryGetValue(type, out Func<object> factory)) return factory();
            if (type.IsInterface || type.IsAbstract) throw new InvalidOperationException($"Nothing is registered for {type}");
            return Build(type);
        }

        private object Build(Type type)
        {
            ConstructorInfo constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            object[] arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            return constructor.Invoke(arguments);
        }
    }

    /// <summary>The application's container.</summary>
    public static class ContainerLocator
    {
        public static IContainerProvider Container { get; private set; }

        public static void SetContainerExtension(IContainerProvider container) => Container = container;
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

    /// <summary>Names a module that must be initialized before this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(string moduleName) => ModuleName = moduleName;

        public string ModuleName { get; }
    }
}

namespace Prism.Commands
{
    using System.Windows.Input;

    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        /// <summary>
        /// Unlike Prism, which throws ArgumentNullException when either delegate is null, this stub
        /// accepts a null canExecute and treats it as always true. It also does not check execute
        /// for null.
        /// </summary>
        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute ?? (() => true);
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute() => canExecute();

        public void Execute() => execute();

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        bool ICommand.CanExecute(object parameter) => CanExecute();

        void ICommand.Execute(object parameter) => Execute();
    }
}

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, object> events = new Dictionary<Type, object>();

        public TEvent GetEvent<TEvent>() where TEvent : new()
        {
            if (!events.TryGetValue(typeof(TEvent), out object e)) events[typeof(TEvent)] = e = new TEvent();
            return (TEvent)e;
        }
    }
}

namespace Prism.Regions
{
    public class NavigationParameters : Dictionary<string, object>
    {
    }

    public class NavigationContext
    {
        public NavigationContext(string uri, NavigationParameters parameters)
        {
            Uri = uri;
            Parameters = parameters ?? new NavigationParameters();
        }

        public string Uri { get; }

        public NavigationParameters Parameters { get; }
    }

    public class NavigationResult
    {
        public NavigationResult(NavigationContext context, bool? result)
        {
            Context = context;
            Result = result;
        }

        public NavigationContext Context { get; }

        public bool? Result { get; }
    }

    public interface IRegionManager
    {
        /// <summary>The regions by name, each as the navigation requests it was given.</summary>
        Dictionary<string, List<NavigationContext>> Regions { get; }

        void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }

    /// <summary>Regions as plain collections: each navigation request is kept, per region.</summary>
    public class RegionManager : IRegionManager
    {
        public Dictionary<string, List<NavigationContext>> Regions { get; } = new Dictionary<string, List<NavigationContext>>();

        /// <summary>
        /// This stub only records the request in Regions; it does not create, resolve or show any
        /// view, unlike Prism's region navigation.
        /// </summary>
        public void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            var context = new NavigationContext(target, navigationParameters);
            if (!Regions.TryGetValue(regionName, out List<NavigationContext> region)) Regions[regionName] = region = new List<NavigationContext>();
            region.Add(context);
            // The callback always gets a true result, even for a target that was never registered.
            // Prism reports a failed navigation instead.
            navigationCallback?.Invoke(new NavigationResult(context, true));
        }
    }
}

namespace Prism.Mvvm
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
