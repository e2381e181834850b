/*
 * Registered items are appended in order, and each item's selection follows the screen message its
 * handler returns.
 */
using System;
using System.Collections.ObjectModel;
using Geode.Core.ViewModel;
using Mvvm.Core;

namespace Geode.Core
{
    public interface IMenuService
    {
        ObservableCollection<IMenuItem> MenuItems { get; }

        void RegisterMenuItem(Func<IMenuItem, ScreenChangeMessage> handler, string key, string title, GeodeIcon icon);
    }

    /// <summary>
    /// The main menu: each item shows its screen when chosen, and stays selected while that
    /// screen is up.
    /// </summary>
    public class MenuService : IMenuService
    {
        public ObservableCollection<IMenuItem> MenuItems { get; } = new ObservableCollection<IMenuItem>();

        public void RegisterMenuItem(Func<IMenuItem, ScreenChangeMessage> handler, string key, string title, GeodeIcon icon)
        {
            MenuItems.Add(new MenuItem(item =>
            {
                var message = handler(item);
                // A handler that returns null leaves its item unselected, so choosing an item that
                // opens no screen marks nothing.
                item.IsSelected = message != null;
                // The Hidden event of the returned message clears this item's selection once that
                // screen is hidden.
                if (message != null)
                    message.Hidden += (_, _) => item.IsSelected = false;
            }, key, title, icon, false));
        }
    }
}
