using System;

namespace Mvvm.Overlay.Lightboxes
{
    /// <summary>
    /// Asks for a lightbox of a view type, with its view model or the one the view makes itself.
    /// </summary>
    public class LightboxMessage
    {
        public LightboxMessage(Type viewType) : this(viewType, null)
        {
        }

        public LightboxMessage(Type viewType, ILightboxViewModel viewModel)
        {
            ViewType = viewType;
            LightboxViewModel = viewModel;
        }

        public Type ViewType { get; }

        public ILightboxViewModel LightboxViewModel { get; }
    }

    public interface ILightboxViewModel
    {
    }

    public interface ILightboxFactory
    {
        Lightbox GetLightbox(LightboxMessage message);
    }
}

namespace Mvvm.Core.Services
{
    using GalaSoft.MvvmLight;
    using Mvvm.Overlay.Lightboxes;

    /// <summary>
    /// Base of the view models of lightboxes opened with a TMessage.
    /// </summary>
    public abstract class LightboxViewModel<TMessage> : ViewModelBase, ILightboxViewModel where TMessage : LightboxMessage
    {
    }
}
