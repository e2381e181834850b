using System;
using System.Collections.Generic;
using ELBELIA.Alta.Views;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Overlay.ViewModels;

namespace Mvvm.Overlay
{
    /// <summary>
    /// DEPRICATED
    /// Class OverlayMessage.
    /// </summary>
    [Obsolete]
    public abstract class OverlayMessage<T> :IOverlayMessage<T>
        where T : class
    {
        /// <summary>
        /// An explicitly assigned view model takes precedence over the view's DataContext in the
        /// ViewModel getter.
        /// </summary>
        private IOverlayViewModel _viewModel;
  

        /// <summary>
        /// Actions queued here run once, after the message is hidden, and are then removed.
        /// </summary>
        private readonly List<Action<OverlayMessage<T>>> _hideActions = new List<Action<OverlayMessage<T>>>();

        /// <summary>
        /// The gate
        /// </summary>
        protected readonly object Gate = new object();


        /// <summary>
        /// Initializes a new instance of the <see cref="OverlayMessage{T}"/> class.
        /// </summary>
        /// <param name="viewType">Type of the view.</param>
        /// <param name="viewModelType">Type of the view model.</param>
        /// <param name="priority">The priority.</param>
        protected OverlayMessage(Type viewType, Type viewModelType= null, NotificationPriority priority = NotificationPriority.Normal)
        {
            ViewType = viewType;
            ViewModelType = viewModelType;
            Priority = priority;
            ViewContext = ViewContext.CleanOnMain;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OverlayMessage{T}" /> class.
        /// </summary>
        /// <param name="viewType">Type of the view.</param>
        /// <param name="priority">The priority.</param>
        protected OverlayMessage(Type viewType, NotificationPriority priority)
            : this(viewType, null, priority)
        {

        }

        /// <summary>
        /// Gets the hide actions.
        /// </summary>
        /// <value>The hide actions.</value>
        protected IReadOnlyList<Action<OverlayMessage<T>>> HideActions
        {
            get { return _hideActions; }
        }


        /// <summary>
        /// Gets the type of the view.
        /// </summary>
        /// <value>The type of the view.</value>
        public Type ViewType { get; protected set; }
        /// <summary>
        /// Gets the type of the view model.
        /// </summary>
        /// <value>The type of the view model.</value>
        public Type ViewModelType { get; protected set; }
        /// <summary>
        /// Gets a value indicating whether this instance is hidden.
        /// </summary>
        /// <value><c>true</c> if this instance is hidden; otherwise, <c>false</c>.</value>
        public bool IsHidden { get; protected set; }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        /// <value>The priority.</value>
        public NotificationPriority Priority { get; set; }

 
        public IOverlayViewModel ViewModel
        {
            get
            {
                // Without an explicit view model, this falls back to the view's DataContext. That
                // is null before OnShowOverlay attaches a view, or when the DataContext is not an
                // IOverlayViewModel.
                if (_viewModel != null)
                    return _viewModel;
                if (View == null)
                    return null;

                return View.DataContext as IOverlayViewModel;
                
            }
            protected set
            {
                _viewModel = value;
            }
        }
        /// <summary>
        /// Gets the view.  This will be null until the view is created and attached to the host.
        /// </summary>
        public IWinView View { get; protected set; }

        public IOverlayHostViewModel Host { get; protected set; }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="token">The token that navigation should use to figure out who to send the request to.  If null a default is used.</param>
        public virtual void Send(string token = null)
        {
            // A message can be hosted by only one host at a time. OnHidden clears Host, so a
            // hidden message can be sent again.
            if (Host != null)
            {
                throw new InvalidOperationException(
                    string.Format("This message is already being hosted by {0}", GetHostDescriptor(Host)));
            }
            if (token == null)
                token = OverlayHostViewModel.DefaultToken;
            // Resetting IsHidden on resend makes WhenHidden wait for the next hide instead of
            // running the action immediately.
            if (IsHidden)
                IsHidden = false;

            OverlayHub.SendShowOverlayRequest(this, token);
        }

        /// <summary>
        /// Called when [hidden].
        /// </summary>
        /// <param name="host"></param>
        public virtual void OnHidden(IOverlayHostViewModel host)
        {
            if (host == null)
                throw new ArgumentNullException("host");
            // A null Host accepts any host, so OnHidden may come from a host that never called
            // OnShowOverlay.
            if (Host != null && Host != host)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "Only the host {0} can call OnHidden on an overlay message. {1} is not the current host.",
                        GetHostDescriptor(Host), GetHostDescriptor(host)));
            }
            // Host and IsHidden change before the event and actions run. Handlers can therefore
            // call Send again without the already-hosted error, and WhenHidden calls made inside
            // them run at once.
            Host = null;
            IsHidden = true;
            RaiseHidden();
            PerformHideActions();
  
        }

        /// <summary>
        /// Before this is shown this hides the previous on the host it is being shown on if not shown in another way.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="overlay"></param>
        public virtual void OnShowOverlay(IOverlayHostViewModel host, IWinView overlay)
        {

            if (host == null)
                throw new ArgumentNullException("host");
            if (overlay == null)
                throw new ArgumentNullException("overlay");
            // Calling again with the same host is allowed and only replaces the view.
            if (Host != null && host != Host)
            {
                throw new InvalidOperationException(string.Format(
                    "A host {0} is already handling this message.  The host {1} cannot also handle it",
                    GetHostDescriptor(Host), GetHostDescriptor(host)));
            }
            // Nothing is assigned until the checks pass, so a rejected call leaves the message
            // unchanged.
            View = overlay;
            // A view that already has a DataContext keeps it. Because View was just assigned,
            // ViewModel here falls back to that empty DataContext, so only an explicitly set view
            // model gets copied.
            if (View.DataContext == null  && ViewModel != null)
                View.DataContext = ViewModel;
            Host = host;  

        }

        /// <summary>
        /// Occurs when [hidden].
        /// </summary>
        public event EventHandler Hidden;
        /// <summary>
        /// Gets or sets the view context.
        /// </summary>
        /// <value>The view context.</value>
        public ViewContext ViewContext { get; set; }
        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        /// <value>The result.</value>
        public T Result { get; private set; }
        /// <summary>
        /// Occurs when [result received].
        /// </summary>
        public event EventHandler<T> ResultReceived;

        /// <summary>
        /// Requests the hide.
        /// </summary>
        /// <param name="result">The result.</param>
        public virtual void RequestHide(T result)
        {
            // Result is stored before anything is raised, so hide-request and ResultReceived
            // handlers can read it. IsHideRequested becomes true only after both have run.
            Result = result;
            RaiseHideRequest();
            RaiseResultReceived(result);
            IsHideRequested = true;
        }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is hide requested.
        /// </summary>
        /// <value><c>true</c> if this instance is hide requested; otherwise, <c>false</c>.</value>
        public bool IsHideRequested { get; protected set; }

        /// <summary>
        /// Action&lt;in T&gt; is contravariant, so an Action&lt;IOverlayMessage&lt;T&gt;&gt;
        /// converts to the Action&lt;OverlayMessage&lt;T&gt;&gt; the public overload expects.
        /// </summary>
        IOverlayMessage<T> IOverlayMessage<T>.WhenHidden(Action<IOverlayMessage<T>> hideAction)
        {
            return WhenHidden(hideAction);
        }

        /// <summary>
        /// Produces the host's type name and hash code joined by a colon, used only in exception
        /// messages.
        /// </summary>
        protected static string GetHostDescriptor(IOverlayHostViewModel host)
        {
            return string.Format("{0}:{1}", host.GetType(), host.GetHashCode());
        }

        /// <summary>
        /// Raises the hidden.
        /// </summary>
        protected virtual void RaiseHidden()
        {
            EventHandler handler = Hidden;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the result received.
        /// </summary>
        /// <param name="e">The e.</param>
        protected virtual void RaiseResultReceived(T e)
        {
            EventHandler<T> handler = ResultReceived;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Raises the hide request.
        /// </summary>
        protected virtual void RaiseHideRequest()
        {
            OverlayHub.SendHideOverlayRequest(this);
        }

        /// <summary>
        /// Registers an action to run when the message is hidden.
        /// </summary>
        /// <param name="hideAction">The hide action.</param>
        public virtual OverlayMessage<T> WhenHidden(Action<OverlayMessage<T>> hideAction)
        {
            // Gate is shared with PerformHideActions, so registering and running actions never
            // interleave across threads. If the message is already hidden, the action runs at once
            // on the calling thread.
            lock (Gate)
            {
                _hideActions.Add(hideAction);

                if (IsHidden)
                    PerformHideActions();

                return this;
            }
            
        }

        private void PerformHideActions()
        {
            lock (Gate)
            {
                if (_hideActions == null || _hideActions.Count == 0)
                    return;
                // The list is snapshotted and cleared before invoking, so each action runs at most
                // once. Actions that call WhenHidden add to the emptied list rather than the one
                // being enumerated. Actions run while Gate is held: re-entry on the same thread
                // works, but other threads block until they finish.
                var items = new List<Action<OverlayMessage<T>>>(_hideActions);
                _hideActions.Clear();
                foreach (var action in items)
                {
                    action(this);
                }
            }
        }
    }
}
