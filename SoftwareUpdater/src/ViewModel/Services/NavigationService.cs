using System.Windows;
using System.Windows.Controls;
using Autofac;

namespace SoftwareUpdater.ViewModel.Services
{
    /// <summary>
    /// Shows a dialog view-model in a modal window owned by the main window, with the view
    /// registered for its type, and closes the window when the view-model asks.
    /// </summary>
    public class NavigationService : INavigationService
    {
        private readonly Application _application;
        private readonly ILifetimeScope _scope;

        public NavigationService(Application application, ILifetimeScope scope)
        {
            _application = application;
            _scope = scope;
        }

        public bool? ShowModal<TViewModel>() where TViewModel : DialogViewModelBase
        {
            var viewModel = _scope.Resolve<TViewModel>();
            var view = _scope.ResolveKeyed<UserControl>(typeof(TViewModel));
            view.DataContext = viewModel;
            var window = new Window
            {
                Content = view,
                Owner = _application.MainWindow,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
            };
            viewModel.RequestClose += window.Close;
            return window.ShowDialog();
        }
    }
}
