// Stand-in for Plugin.Sdk.Wpf, the maker's WPF part of the plug-in SDK (not served): a plain window that hosts
// a routed view model, and the dialog service that resolves the view model from Autofac and shows the window.
using System;
using System.Linq;
using System.Windows;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Views;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Enums
{
    public enum ProcessAttachingType
    {
        Standard
    }
}

namespace Plugin.Sdk.Wpf.Views
{
    public class AppRouter : Window
    {
    }
}

namespace Plugin.Sdk.Wpf.ViewModels
{
    public class AppRouterScreen : IScreen
    {
        public AppRouterScreen(AppRouter view)
        {
            View = view;
        }

        public RoutingState Router { get; } = new RoutingState();

        public AppRouter View { get; }
    }
}

namespace Plugin.Sdk.Wpf.Interfaces
{
    public interface IDialogService
    {
        void ShowDialog<TViewModel>(ProcessAttachingType type, object owner, params Parameter[] parameters)
            where TViewModel : IRoutableViewModel;
    }

    public class DialogService : IDialogService
    {
        private readonly ILifetimeScope _scope;

        public DialogService(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public void ShowDialog<TViewModel>(ProcessAttachingType type, object owner, params Parameter[] parameters)
            where TViewModel : IRoutableViewModel
        {
            var view = new AppRouter { Owner = owner as Window };
            var screen = new AppRouterScreen(view);
            var viewModel = _scope.Resolve<TViewModel>(parameters.Append(new TypedParameter(typeof(IScreen), screen)));
            view.Title = viewModel.UrlPathSegment;
            screen.Router.Navigate.Execute(viewModel).Subscribe();
            view.ShowDialog();
            (viewModel as IDisposable)?.Dispose();
        }
    }
}
