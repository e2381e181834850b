using System;
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Mvvm.Core.ViewModel;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// Asks the user for a file: the platform's view for <see cref="FilePickerViewModel"/> shows
    /// its picker and answers with Pick or Cancel.
    /// </summary>
    public class FilePickerMessage : ScreenChangeMessage<FilePickerViewModel>
    {
        private readonly Action<string> _onPicked;

        private FilePickerMessage(Action<string> onPicked, string filter) : base(ViewContext.Application)
        {
            _onPicked = onPicked;
            Filter = filter;
            NewInstance = true;
            RequestType = ScreenRequestType.Dialog;
        }

        public event EventHandler Cancelled;

        /// <summary>
        /// Pairs of name and pattern, as in "Bin Files|*.bin|All Files|*.*".
        /// </summary>
        public string Filter { get; }

        public static FilePickerMessage Show(Action<string> onPicked, string filter)
        {
            var message = new FilePickerMessage(onPicked, filter);
            message.Show();
            return message;
        }

        protected override void OnShow(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }

        public void Pick(string path)
        {
            Hide();
            _onPicked(path);
        }

        public void Cancel()
        {
            Hide();
            Cancelled?.Invoke(this, EventArgs.Empty);
        }
    }

    public class FilePickerViewModel : ScreenViewModel<FilePickerMessage>
    {
        public FilePickerMessage Message { get; private set; }

        public override void OnLoad(FilePickerMessage message)
        {
            Message = message;
        }
    }
}
