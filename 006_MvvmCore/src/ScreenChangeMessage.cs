using System;
using GalaSoft.MvvmLight;

namespace Mvvm.Core
{
    /// <summary>
    /// Asks for a screen or dialog: Show and Hide go through ScreenChangerHub to the view model
    /// locator, which resolves the view model and hands the request to its view host.
    /// </summary>
    public abstract class ScreenChangeMessage
    {
        private ScreenRequest _request;

        protected ScreenChangeMessage(ViewContext viewContext)
        {
            ViewContext = viewContext;
        }

        public event EventHandler Hidden;

        public AnimationType Animation { get; set; }

        public bool IsBackPrevented { get; set; }

        public bool IsNavigationPrevented { get; set; }

        /// <summary>
        /// The context the view model is cached in; null means the application context.
        /// </summary>
        public ViewContext ViewContext { get; }

        /// <summary>
        /// When true every show gets its own view model instead of the one cached for the context.
        /// </summary>
        public bool NewInstance { get; set; }

        public ScreenRequestType RequestType { get; protected set; }

        public bool IsShown { get; private set; }

        /// <summary>
        /// The native view the view host made for this message.
        /// </summary>
        public object View { get; set; }

        public abstract Type GetViewModelType();

        public void Show()
        {
            _request = new ScreenRequest(this, RequestType, IsShown);
            IsShown = true;
            ScreenChangerHub.RequestShow(_request);
        }

        /// <summary>
        /// Hides with the request of the last show, so view hosts can tell which show it ends.
        /// </summary>
        public void Hide()
        {
            if (!IsShown)
                return;
            IsShown = false;
            ScreenChangerHub.RequestHide(_request);
            Hidden?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called by the locator after the view host has shown the view for this message.
        /// </summary>
        protected internal virtual void OnShow(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
        }
    }

    public class ScreenChangeMessage<TViewModel> : ScreenChangeMessage where TViewModel : ViewModelBase
    {
        public ScreenChangeMessage(ViewContext viewContext) : base(viewContext)
        {
        }

        public TViewModel ViewModel { get; private set; }

        public override Type GetViewModelType()
        {
            return typeof(TViewModel);
        }

        protected internal override void OnShow(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
            ViewModel = (TViewModel)viewModel;
        }
    }
}
