// Stand-in for Prism.Forms, which no registry serves: only the members that the app calls.
// Pages are registered by name with their view models, which get the page's navigation service
// through their constructor and become the page's BindingContext. An absolute path
// ("/NavigationPage/MainPage", "sdoc:///NavigationPage/MainPage") replaces the application's
// MainPage; a relative one, from a page inside a NavigationPage, pushes onto it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism
{
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }

    public abstract class PrismApplicationBase : Application, IContainerRegistry
    {
        private readonly Dictionary<string, Tuple<Type, Type>> _pages = new Dictionary<string, Tuple<Type, Type>>();

        protected PrismApplicationBase(IPlatformInitializer initializer = null)
        {
            NavigationService = new PageNavigationService(this, null);
            initializer?.RegisterTypes(this);
            RegisterTypes(this);
            OnInitialized();
        }

        protected INavigationService NavigationService { get; }

        protected abstract void OnInitialized();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        public void RegisterForNavigation<TView>() where TView : Page => RegisterForNavigation<TView, object>();

        public void RegisterForNavigation<TView, TViewModel>() where TView : Page =>
            _pages[typeof(TView).Name] = Tuple.Create(typeof(TView), typeof(TViewModel));

        /// <summary>Makes the page registered under the name, with its view model as BindingContext.</summary>
        internal Page CreatePage(string name)
        {
            if (!_pages.TryGetValue(name, out var types))
                throw new ArgumentException($"No page is registered as '{name}'.");
            var page = (Page)Activator.CreateInstance(types.Item1);
            if (types.Item2 != typeof(object))
            {
                var constructor = types.Item2.GetConstructors().First();
                var arguments = constructor.GetParameters()
                    .Select(p => p.ParameterType == typeof(INavigationService) ? new PageNavigationService(this, page) : null).ToArray();
                page.BindingContext = constructor.Invoke(arguments);
            }
            return page;
        }
    }
}

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void RegisterForNavigation<TView>() where TView : Page;
        void RegisterForNavigation<TView, TViewModel>() where TView : Page;
    }
}

namespace Prism.Navigation
{
    public class NavigationParameters : Dictionary<string, object>
    {
        public T GetValue<T>(string key) => TryGetValue(key, out var value) ? (T)value : default(T);
    }

    public interface INavigationAware
    {
        void OnNavigatedFrom(NavigationParameters parameters);
        void OnNavigatedTo(NavigationParameters parameters);
    }

    public interface INavigationService
    {
        Task NavigateAsync(string name, NavigationParameters parameters = null);
        Task NavigateAsync(Uri uri, NavigationParameters parameters = null);
        Task GoBackAsync(NavigationParameters parameters = null);
    }

    internal class PageNavigationService : INavigationService
    {
        private readonly PrismApplicationBase _application;
        private readonly Page _page;

        public PageNavigationService(PrismApplicationBase application, Page page)
        {
            _application = application;
            _page = page;
        }

        public Task NavigateAsync(Uri uri, NavigationParameters parameters = null) =>
            NavigateAsync(uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString, parameters);

        public async Task NavigateAsync(string name, NavigationParameters parameters = null)
        {
            parameters = parameters ?? new NavigationParameters();
            var pages = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(_application.CreatePage).ToList();
            var navigationPage = _page?.Parent as NavigationPage;
            var from = navigationPage?.CurrentPage ?? _application.MainPage;

            // A relative path from a page that is not inside a NavigationPage replaces MainPage
            // here, while Prism pushes such pages modally.
            if (name.StartsWith("/") || navigationPage == null)
            {
                for (var i = pages.Count - 2; i >= 0; i--)
                {
                    if (pages[i] is NavigationPage parent)
                        await parent.PushAsync(pages[i + 1]);
                }
                _application.MainPage = pages[0];
            }
            else
            {
                foreach (var page in pages)
                    await navigationPage.PushAsync(page);
            }

            (from?.BindingContext as INavigationAware)?.OnNavigatedFrom(parameters);
            foreach (var page in pages)
                (page.BindingContext as INavigationAware)?.OnNavigatedTo(parameters);
        }

        public async Task GoBackAsync(NavigationParameters parameters = null)
        {
            parameters = parameters ?? new NavigationParameters();
            // The page must sit directly in a NavigationPage, or this cast throws; Prism also goes
            // back from modally pushed pages.
            var navigationPage = (NavigationPage)_page.Parent;
            await navigationPage.PopAsync();
            (_page.BindingContext as INavigationAware)?.OnNavigatedFrom(parameters);
            (navigationPage.CurrentPage.BindingContext as INavigationAware)?.OnNavigatedTo(parameters);
        }
    }
}

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action execute) : base(_ => execute())
        {
        }
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// CanExecute is always true: this stub takes no canExecute delegate and never raises
        /// CanExecuteChanged. Prism's DelegateCommand checks its canExecute function and raises the
        /// event on RaiseCanExecuteChanged.
        /// </summary>
        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute((T)parameter);
    }
}

namespace Prism.Behaviors
{
    /// <summary>Runs Command when the event named EventName is raised, with the value at EventArgsParameterPath of its arguments.</summary>
    public class EventToCommandBehavior : Behavior<View>
    {
        /// <summary>
        /// This stub has no CommandParameter, EventArgsConverter or EventArgsConverterParameter,
        /// which Prism's behavior offers; the command gets only the value found by
        /// EventArgsParameterPath.
        /// </summary>
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        private View _associated;
        private Delegate _handler;

        public string EventName { get; set; }

        public string EventArgsParameterPath { get; set; }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            _associated = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnBindingContextChanged;
            var eventInfo = bindable.GetType().GetRuntimeEvent(EventName);
            _handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, GetType().GetMethod(nameof(OnEventRaised), BindingFlags.Instance | BindingFlags.NonPublic));
            eventInfo.AddEventHandler(bindable, _handler);
        }

        protected override void OnDetachingFrom(View bindable)
        {
            bindable.GetType().GetRuntimeEvent(EventName).RemoveEventHandler(bindable, _handler);
            bindable.BindingContextChanged -= OnBindingContextChanged;
            base.OnDetachingFrom(bindable);
        }

        private void OnBindingContextChanged(object sender, EventArgs e) => BindingContext = _associated.BindingContext;

        private void OnEventRaised(object sender, EventArgs e)
        {
            object parameter = e;
            foreach (var name in (EventArgsParameterPath ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                parameter = parameter?.GetType().GetRuntimeProperty(name).GetValue(parameter);
            if (Command != null && Command.CanExecute(parameter))
                Command.Execute(parameter);
        }
    }
}
