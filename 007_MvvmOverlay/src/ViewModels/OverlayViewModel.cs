/*
 * The untyped IOverlayViewModel.OnLoad casts its message to T and forwards it to the typed OnLoad.
 * A message of another type throws InvalidCastException.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;

namespace Mvvm.Overlay.ViewModels
{
    public abstract class OverlayViewModel<T> : ViewModelBase, IOverlayViewModel<T>
        where T : IOverlayMessage
    {
        public abstract void OnLoad(T msg);

        void IOverlayViewModel.OnLoad(IOverlayMessage msg)
        {
            this.OnLoad((T)msg);
        }
    }
}
