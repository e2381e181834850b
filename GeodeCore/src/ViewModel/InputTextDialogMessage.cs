/*
 * Asks the user for a line of text in a dialog and hands it back. The message carries the
 * captions, the starting text, a validator and an accept callback, and when it is shown it passes
 * itself to the dialog's view model through OnLoad. The view model copies the starting text and
 * keeps OK enabled only while the validator accepts the current text. OK hides the dialog and
 * calls the callback with that text; Cancel only hides it.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core;
using Mvvm.Core.ViewModel;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// Asks for a line of text; OK hands it on while the validator accepts it.
    /// </summary>
    public class InputTextDialogMessage : ScreenChangeMessage<InputTextDialogViewModel>
    {
        public InputTextDialogMessage(Action<string> onAccepted, Func<string, bool> validator) : this(onAccepted, validator, ViewContext.Application)
        {
        }

        protected InputTextDialogMessage(Action<string> onAccepted, Func<string, bool> validator, ViewContext viewContext) : base(viewContext)
        {
            OnAccepted = onAccepted;
            Validator = validator;
            NewInstance = true;
            RequestType = ScreenRequestType.Dialog;
        }

        public string Header { get; set; }

        public string TextCaption { get; set; }

        /// <summary>
        /// The text the box starts with.
        /// </summary>
        public string Text { get; set; }

        public string AcceptCaption { get; set; } = "OK";

        public Action<string> OnAccepted { get; }

        public Func<string, bool> Validator { get; }

        protected override void OnShow(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            // Until this OnLoad call the view model's Message is null, so OK stays disabled and
            // Cancel has no message to hide.
            ViewModel.OnLoad(this);
        }
    }

    public class InputTextDialogViewModel : ScreenViewModel<InputTextDialogMessage>
    {
        private string _text;

        public InputTextDialogViewModel()
        {
            // This is false before OnLoad. After it, the validator is asked about the current
            // Text, which is null when the message gave no starting text.
            AcceptCommand = new RelayCommand(Accept, () => Message != null && Message.Validator(Text));
            CancelCommand = new RelayCommand(() => Message.Hide());
        }

        public InputTextDialogMessage Message { get; private set; }

        public string Text
        {
            get => _text;
            set
            {
                Set(ref _text, value);
                ((RelayCommand)AcceptCommand).RaiseCanExecuteChanged();
            }
        }

        public ICommand AcceptCommand { get; }

        public ICommand CancelCommand { get; }

        public override void OnLoad(InputTextDialogMessage message)
        {
            Message = message;
            RaisePropertyChanged(nameof(Message));
            // Text is set after Message, so the re-check of OK in the Text setter already uses the
            // loaded message's validator.
            Text = message.Text;
        }

        private void Accept()
        {
            Message.Hide();
            // The callback runs after the dialog is hidden. It receives the text as edited, not
            // the message's starting Text.
            Message.OnAccepted(Text);
        }
    }
}
