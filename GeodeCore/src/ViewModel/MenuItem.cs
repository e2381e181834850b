/*
 * Defines menu entries: an icon set, the interface a menu binds to, and MenuItem. MenuItem's
 * command calls the supplied action with the item itself, so one handler can serve many entries
 * and tell them apart by Key. Only IsSelected can change after construction, and it raises change
 * notifications.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Geode.Core.ViewModel
{
    public enum GeodeIcon
    {
        Location,
        Device,
        Plug,
        Trash,
        Export,
        SelectAll,
        Close,
    }

    public interface IMenuItem
    {
        string Key { get; }

        string Title { get; }

        GeodeIcon Icon { get; }

        bool IsSelected { get; set; }

        ICommand Command { get; }
    }

    /// <summary>
    /// One entry of a menu; its command runs the action with the item itself.
    /// </summary>
    public class MenuItem : ObservableObject, IMenuItem
    {
        private bool _isSelected;

        public MenuItem(Action<IMenuItem> action, string key, string title, GeodeIcon icon, bool isSelected)
        {
            Key = key;
            Title = title;
            Icon = icon;
            _isSelected = isSelected;
            // MvvmLight's RelayCommand holds its delegate weakly by default. keepTargetAlive keeps
            // this closure alive for as long as the command exists.
            Command = new RelayCommand(() => action(this), keepTargetAlive: true);
        }

        public string Key { get; }

        public string Title { get; }

        public GeodeIcon Icon { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        public ICommand Command { get; }
    }
}
