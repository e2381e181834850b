using GalaSoft.MvvmLight;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class FormOverlayViewModel : ViewModelBase
    {
    }

    /// <summary>
    /// A text field of a form; focus moves on once its text reaches MaxLength.
    /// </summary>
    public class StringFormItem : ObservableObject
    {
        public int MaxLength { get; set; }
    }
}
