using System.Windows;
using System.Windows.Controls;
using Geode.Core.ViewModel;
using Microsoft.Win32;

namespace Geode.WPF.Views
{
    /// <summary>
    /// The view of a FilePickerMessage: once shown it opens the system's file dialog with the
    /// message's filter and answers the message with the file or a cancel.
    /// </summary>
    public class FilePickerView : ContentControl
    {
        public FilePickerView()
        {
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            var message = ((FilePickerViewModel)DataContext).Message;
            var dialog = new OpenFileDialog { Filter = message.Filter };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                message.Pick(dialog.FileName);
            else
                message.Cancel();
        }
    }
}
