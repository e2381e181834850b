/*
 * Makes WPF re-query command CanExecute states by scheduling
 * CommandManager.InvalidateRequerySuggested through BeginInvokeOnUI.
 */
using System.Windows;
using System.Windows.Input;
using Mvvm.Core;

namespace Geode.WPF
{
    internal class WpfCommandManager : ICommandManager
    {
        public void InvalidateRequerySuggested()
        {
            Application.Current.BeginInvokeOnUI(CommandManager.InvalidateRequerySuggested);
        }
    }
}
