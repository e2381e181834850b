using GalaSoft.MvvmLight;

namespace Mvvm.Core.ViewModel
{
    /// <summary>
    /// A screen's view model as back navigation sees it.
    /// </summary>
    public abstract class ScreenViewModel : ViewModelBase
    {
        public virtual bool CanNavigateBack()
        {
            return true;
        }

        /// <summary>
        /// Setting Handled keeps the screen; otherwise its message is hidden.
        /// </summary>
        public virtual void OnNavigateBack(BackNavigationArgs args)
        {
        }
    }

    public abstract class ScreenViewModel<TMessage> : ScreenViewModel where TMessage : ScreenChangeMessage
    {
        public virtual void OnLoad(TMessage message)
        {
        }
    }

    public interface ITitledScreenViewModel
    {
        string Title { get; }
    }

    public class BackNavigationArgs
    {
        public bool Handled { get; set; }
    }
}
