/*
 * Binds the window to itself so its XAML can reach the view presenter and the menu items, both
 * fetched from App.Ioc at construction. The cast throws if the registered presenter is not a
 * WpfViewPresenter, and Back delegates to IViewNavigation.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Geode.Core;
using Geode.Core.ViewModel;
using Mvvm.Core;

namespace Geode.WPF
{
    /// <summary>
    /// The menu of IMenuService beside the presenter's screen, dialog and notification hosts.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Presenter = (WpfViewPresenter)App.Ioc.Get<IViewPresenter>();
            MenuItems = App.Ioc.Get<IMenuService>().MenuItems;
            DataContext = this;
        }

        public WpfViewPresenter Presenter { get; }

        public ObservableCollection<IMenuItem> MenuItems { get; }

        private void OnBackClicked(object sender, RoutedEventArgs e)
        {
            App.Ioc.Get<IViewNavigation>().NavigateBack();
        }
    }
}
