/*
 * A busy dialog shown over the whole application. Show builds it, lists it with WorkingMessage so
 * a later clean-up can hide it, and then shows it.
 */
using GalaSoft.MvvmLight;

namespace Mvvm.Core.ViewModel
{
    /// <summary>
    /// A busy dialog over the current screen, shown until Hide.
    /// </summary>
    public class ProgressMessage : ScreenChangeMessage<ProgressOverlayViewModel>
    {
        private ProgressMessage() : base(ViewContext.Application)
        {
            RequestType = ScreenRequestType.Dialog;
            Animation = AnimationType.FadeIn;
            IsBackPrevented = true;
        }

        public static new ProgressMessage Show()
        {
            var message = new ProgressMessage();
            // It is listed before it is shown, so it is already tracked when it appears.
            WorkingMessage.Track(message);
            ((ScreenChangeMessage)message).Show();
            return message;
        }
    }

    public class ProgressOverlayViewModel : ViewModelBase
    {
    }
}
