/*
 * Queues overlay messages by priority and shows one at a time, driven by the static OverlayHub
 * show and hide events. A request first passes a token filter, then runs on the UI thread under a
 * single lock, so the shows and hides that come from the handlers never overlap. ShowOverlay
 * either puts a message on screen, pushing the current one back into its queue, or queues the new
 * one. HideOverlay drops a message and, if it was the one on screen, shows the next queued
 * message. Cleanup detaches this instance from the hub's events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Mvvm.Core.Notification;
using ELBELIA.Alta.Views;

namespace Mvvm.Overlay.ViewModels
{
    [Obsolete]
    public class OverlayHostViewModel : ViewModelBase, IOverlayHostViewModel
    {
        public const string DefaultToken = "__defaultHost";

        private readonly IViewModelLocator _locator;

        /// <summary>
        /// One waiting list per priority. Index 0 is the message shown next, and a displaced
        /// current message is put back there.
        /// </summary>
        private readonly Dictionary<NotificationPriority, List<IOverlayMessage>> _messages;

        private readonly object _gate = new object();

        /// <summary>
        /// A null token accepts requests with any token. Otherwise a request's token must be equal
        /// to this one.
        /// </summary>
        private readonly string _token;

        private readonly IWinViewFactory _viewFactory;

        private IOverlayMessage _currentOverlayMessage;

        private IWinView _overlay;

        /// <summary>
        /// The hub events are static and keep a reference to this instance until Cleanup removes
        /// both handlers.
        /// </summary>
        public OverlayHostViewModel(IWinViewFactory viewFactory, IViewModelLocator locator, string token)
        {
            _messages = new Dictionary<NotificationPriority, List<IOverlayMessage>>
                {
                    { NotificationPriority.Critical, new List<IOverlayMessage>() },
                    { NotificationPriority.Warning, new List<IOverlayMessage>() },
                    { NotificationPriority.Information, new List<IOverlayMessage>() }
                };

            _viewFactory = viewFactory;
            _locator = locator;
            _token = token;

            OverlayHub.ShowOverlayRequest += WhenOverlayRequestReceived;
            OverlayHub.HideOverlayRequest += WhenHideRequestReceived;
        }

        public IViewModelLocator Locator
        {
            get
            {
                return _locator;
            }
        }

        public IWinViewFactory ViewFactory
        {
            get
            {
                return _viewFactory;
            }
        }

        public IOverlayMessage CurrentOverlayMessage
        {
            get
            {
                return this._currentOverlayMessage;
            }

            private set
            {
                this._currentOverlayMessage = value;
                this.RaisePropertyChanged(() => this.CurrentOverlayMessage);
            }
        }

        public IWinView Overlay
        {
            get
            {
                return this._overlay;
            }

            set
            {
                this._overlay = value;
                this.RaisePropertyChanged(() => this.Overlay);
            }
        }

        public string Token
        {
            get { return _token; }
        }

        private void WhenHideRequestReceived(object sender, OverlayRequest e)
        {
            if (Token == null || Token.Equals(e.Token))
            {
                // A hide is handled only when the message names no host or names this host.
                if (e.OverlayMessage.Host == null || e.OverlayMessage.Host.Equals(this))
                {
                    // On the UI thread and under the lock, as a show is.
                    Application.Current.InvokeOnUI(() =>
                        {
                            lock (this._gate)
                            {
                                this.HideOverlay(e.OverlayMessage);
                            }
                        });
                }
            }
        }

        private void WhenOverlayRequestReceived(object sender, OverlayRequest e)
        {
            if (Token == null || Token.Equals(e.Token))
            {
                // Only messages with no Host are shown here, so a message already bound to a host
                // is ignored on show.
                if (e.OverlayMessage.Host == null)
                {
                    WhenOverlayDialogMessageReceived(e.OverlayMessage);
                }
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();
            OverlayHub.ShowOverlayRequest -= WhenOverlayRequestReceived;
            OverlayHub.HideOverlayRequest -= WhenHideRequestReceived;
        }

        private void WhenOverlayDialogMessageReceived(IOverlayMessage msg)
        {
            Application.Current.InvokeOnUI(() =>
                {
                    ShowOverlayMessage(msg);
                });
        }

        private void ShowOverlayMessage(IOverlayMessage msg)
        {
            lock (this._gate)
            {
                this.ShowOverlay(msg);
            }
        }

        /// <summary>
        /// Both the caller's lock and the UI thread are expected. A new message whose Priority
        /// compares less than or equal to the current one takes the screen, and the current message
        /// goes to the front of its own list. For example, if Warning A is showing and Warning B
        /// arrives, B is shown and A waits at index 0 of the Warning list. A new message that
        /// compares greater is appended to its list and waits. The displaced message gets no
        /// OnHidden call.
        /// </summary>
        protected virtual void ShowOverlay(IOverlayMessage msg)
        {
            // Check if there is an overlay and if the priority of the new message should take precendence
            if (this.CurrentOverlayMessage != null)
            {
                if (msg.Priority <= this.CurrentOverlayMessage.Priority)
                {
                    this._messages[this.CurrentOverlayMessage.Priority].Insert(0, this.CurrentOverlayMessage);
                }
                else
                {
                    this._messages[msg.Priority].Add(msg);

                    return;
                }
            }

            // The message's own view is used when it has one. Otherwise a view is built through
            // the factory.
            this.Overlay = msg.View ?? this.CreateOverlay(msg);
            
            // OnShowOverlay runs before CurrentOverlayMessage is set, so during that callback the
            // property still holds the previous message or null.
            msg.OnShowOverlay(this, this.Overlay);
            
            this.CurrentOverlayMessage = msg;
        }

        /// <summary>
        /// The DataContext is replaced only when it is null or of a different type than
        /// ViewModelType, and ViewModelType is set. A view model that already matches is reused.
        /// OnLoad runs whenever the final DataContext implements IOverlayViewModel, including a
        /// reused one.
        /// </summary>
        protected virtual IWinView CreateOverlay(IOverlayMessage msg)
        {
            var overlay = this._viewFactory.GetView(msg.ViewType);
            
            IOverlayViewModel vm;
            
            if (overlay.DataContext == null || overlay.DataContext.GetType() != msg.ViewModelType)
            {
                if (msg.ViewModelType != null)
                {
                    overlay.DataContext = this._locator.GetFromKernel(
                        msg.ViewModelType,
                        msg.ViewContext ?? ViewContext.CleanOnMain,
                        true);
                }
            }

            vm = overlay.DataContext as IOverlayViewModel;
            
            if (vm != null)
            {
                vm.OnLoad(msg);
            }

            return overlay;
        }

        /// <summary>
        /// OnHidden runs for every hide, even when the message is only queued. For a queued
        /// message, removing it from its list is all that happens, and that does nothing if it is
        /// not there.
        /// </summary>
        protected virtual void HideOverlay(IOverlayMessage msg)
        {
            msg.OnHidden(this);

            // If the message is not being shown simply remove it
            if (this.CurrentOverlayMessage != msg)
            {
                this._messages[msg.Priority].Remove(msg);
                
                return;
            }

            // Clear current overlay
            this.Overlay = null;
            
            this.CurrentOverlayMessage = null;

            // Next message to be shown
            var nextMsg = this.GetNextMessage();
            
            if (nextMsg != null)
            {
                // CurrentOverlayMessage is null at this point, so ShowOverlay shows the next
                // message directly, without comparing priorities.
                this.ShowOverlay(nextMsg);
            }
        }

        private IOverlayMessage GetNextMessage()
        {
            // Critical messages are taken first, then Warning, then Information. Within a level
            // the front of the list comes first.
            return this.GetNextMessage(NotificationPriority.Critical) ?? this.GetNextMessage(NotificationPriority.Warning)
                   ?? this.GetNextMessage(NotificationPriority.Information);
        }

        /// <summary>
        /// Removes and returns the first waiting message at this level, or returns null when the
        /// list is empty.
        /// </summary>
        private IOverlayMessage GetNextMessage(NotificationPriority priority)
        {
            if (this._messages[priority].Count > 0)
            {
                var msg = this._messages[priority][0];
                
                this._messages[priority].RemoveAt(0);
                
                return msg;
            }

            return null;
        }
    }
}
