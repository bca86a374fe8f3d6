// Stand-in for Prism (Prism.Core, Prism.Wpf, Prism.DryIoc), which no registry serves here. It holds only the
// members this program calls, written from its callers: BindableBase, DelegateCommand, the event aggregator,
// region navigation and PrismApplication with a small reflection-based container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Prism.Ioc;
using Prism.Regions;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.DryIoc")]

namespace Prism.Mvvm
{
    using System.ComponentModel;

    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute ?? (() => true);
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute();

        public void Execute(object parameter) => _execute();

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// CanExecute is always true and CanExecuteChanged keeps no handlers, so a bound control is
        /// never disabled. Prism's DelegateCommand&lt;T&gt; also takes a canExecute delegate and
        /// raises CanExecuteChanged.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute((T)parameter);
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
        private readonly Dictionary<Type, object> _events = new Dictionary<Type, object>();

        public TEvent GetEvent<TEvent>() where TEvent : new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEvent), out object existing))
                    _events[typeof(TEvent)] = existing = new TEvent();
                return (TEvent)existing;
            }
        }
    }

    public class PubSubEvent<TPayload>
    {
        protected List<Action<TPayload>> Subscribers { get; } = new List<Action<TPayload>>();

        /// <summary>
        /// Subscribers are held by strong references, with no thread option, filter or Unsubscribe.
        /// Prism's Subscribe keeps only a weak reference unless it is asked to keep the subscriber
        /// alive.
        /// </summary>
        public void Subscribe(Action<TPayload> action) => Subscribers.Add(action);
    }
}

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();
        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        void RegisterInstance<T>(T instance);
        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
        void RegisterForNavigation<TView>();
        void RegisterForNavigation<TView, TViewModel>();
    }

    /// <summary>Resolves registered types, and unregistered concrete ones, through their widest constructor.</summary>
    public sealed class Container : IContainerProvider, IContainerRegistry
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        private readonly Dictionary<Type, Type> _singletons = new Dictionary<Type, Type>();

        /// <summary>Navigation name -> view type and its view model type (null when it has none).</summary>
        internal Dictionary<string, (Type View, Type ViewModel)> Views { get; } = new Dictionary<string, (Type, Type)>();

        public void RegisterInstance<T>(T instance) => _instances[typeof(T)] = instance;

        public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom => _singletons[typeof(TFrom)] = typeof(TTo);

        public void RegisterForNavigation<TView>() => Views[typeof(TView).Name] = (typeof(TView), null);

        public void RegisterForNavigation<TView, TViewModel>() => Views[typeof(TView).Name] = (typeof(TView), typeof(TViewModel));

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (_instances.TryGetValue(type, out object instance)) return instance;

            bool singleton = _singletons.TryGetValue(type, out Type implementation);
            implementation ??= type;
            if (implementation.IsAbstract || implementation.IsInterface)
                throw new InvalidOperationException($"No registration for {type.FullName}.");

            var constructor = implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            // Nothing guards against a constructor cycle here, so one recurses until the stack
            // overflows, whereas DryIoc throws a ContainerException naming the recursive
            // dependency.
            object created = constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
            if (singleton) _instances[type] = created;
            return created;
        }
    }
}

namespace Prism.Regions
{
    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string source);
    }

    /// <summary>Regions are the ContentControls that set RegionName; navigating shows the view kept for that region and name, made on first use.</summary>
    public class RegionManager : IRegionManager
    {
        /// <summary>
        /// Being static, this one map is shared by every RegionManager, and a second control with
        /// the same name replaces the first. In Prism, regions belong to the region manager
        /// attached to their window.
        /// </summary>
        private static readonly Dictionary<string, ContentControl> Regions = new Dictionary<string, ContentControl>();
        private readonly Container _container;
        private readonly Dictionary<(string Region, string Source), FrameworkElement> _views = new Dictionary<(string, string), FrameworkElement>();

        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager),
            new PropertyMetadata(null, (d, e) => Regions[(string)e.NewValue] = (ContentControl)d));

        public static string GetRegionName(DependencyObject target) => (string)target.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject target, string value) => target.SetValue(RegionNameProperty, value);

        public RegionManager(Container container)
        {
            _container = container;
        }

        public void RequestNavigate(string regionName, string source)
        {
            if (!Regions.TryGetValue(regionName, out ContentControl region))
                throw new InvalidOperationException($"No region named {regionName}.");
            if (!_container.Views.TryGetValue(source, out var target))
                throw new InvalidOperationException($"No view registered for navigation as {source}.");

            if (!_views.TryGetValue((regionName, source), out FrameworkElement view))
            {
                view = _views[(regionName, source)] = (FrameworkElement)_container.Resolve(target.View);
                if (target.ViewModel != null) view.DataContext = _container.Resolve(target.ViewModel);
            }
            // Neither the view nor its view model gets INavigationAware's OnNavigatedTo or
            // OnNavigatedFrom calls, which Prism's region navigation makes. Every view made here
            // also stays cached for as long as the manager lives.
            region.Content = view;
        }
    }
}

namespace Prism.DryIoc
{
    public abstract class PrismApplication : Application
    {
        public IContainerProvider Container { get; private set; }

        protected abstract Window CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var container = new Container();
            Container = container;
            container.RegisterInstance(container);
            container.RegisterInstance<IContainerProvider>(container);
            container.RegisterInstance<IRegionManager>(new RegionManager(container));
            container.RegisterInstance<Prism.Events.IEventAggregator>(new Prism.Events.EventAggregator());
            RegisterTypes(container);
            MainWindow = CreateShell();
            MainWindow.Show();
        }
    }
}
