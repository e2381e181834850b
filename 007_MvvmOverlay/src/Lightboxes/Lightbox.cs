/*
 * Groups a shown lightbox's view, its view model and the message that requested it. The
 * constructor requires the message and throws ArgumentNullException when it is null. The view and
 * the view model are stored without any check and may be null.
 */
using System;
using ELBELIA.Alta.Views;

namespace Mvvm.Overlay.Lightboxes
{
    public class Lightbox
    {
        private readonly Type _lightboxType;

        private readonly IWinView _lightbox;

        private readonly ILightboxViewModel _viewModel;

        private readonly LightboxMessage _sender;

        public IWinView View
        {
            get
            {
                return this._lightbox;
            }
        }

        public ILightboxViewModel ViewModel
        {
            get
            {
                return this._viewModel;
            }
        }

        public Type LightboxType
        {
            get
            {
                return this._lightboxType;
            }
        }

        public LightboxMessage Originator
        {
            get
            {
                return this._sender;
            }
        }

        public Lightbox(IWinView view, ILightboxViewModel viewModel, LightboxMessage sender)
        {
            if (sender == null)
            {
                throw new ArgumentNullException("sender");
            }

            // Copied once here, so LightboxType keeps the ViewType the message had when this
            // instance was built.
            this._lightboxType = sender.ViewType;
            this._lightbox = view;
            this._viewModel = viewModel;
            this._sender = sender;
        }
    }
}
