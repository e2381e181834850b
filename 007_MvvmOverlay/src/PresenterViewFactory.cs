/*
 * Turns locator requests into WPF views on the UI thread. A view model's type is mapped to a view
 * type by name, and the result is cached. The view is built or reused, given the view model, and
 * passed to the presenter as a screen or a dialog. Notifications go into one observable list that
 * a toast panel, created on first use, displays.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using ELBELIA.Alta.Views;
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Overlay.Views;

namespace Mvvm.Overlay
{
    /// <summary>
    /// The locator's view host: makes the view named after the view model (FooViewModel shows
    /// FooView, or Foo) and hands it to the presenter's screen or dialog host; notifications are
    /// listed in a toast panel in the presenter's notification host.
    /// </summary>
    public class PresenterViewFactory : ViewFactory, IViewHost
    {
        private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(5);

        private readonly IViewPresenter _presenter;

        /// <summary>
        /// Holds the view type found for each view-model type. It is used only inside ShowView's
        /// UI-thread call.
        /// </summary>
        private readonly Dictionary<Type, Type> _viewTypes = new Dictionary<Type, Type>();

        /// <summary>
        /// The toast panel's data context, holding toasts and other notifications alike.
        /// </summary>
        private readonly ObservableCollection<NotificationRequest> _notifications = new ObservableCollection<NotificationRequest>();

        private ToastPanel _toastPanel;

        public PresenterViewFactory(IViewPresenter presenter)
        {
            _presenter = presenter;
        }

        public override IView ShowView(ScreenRequest request, ViewModelBase viewModel)
        {
            // Runs on the UI thread and waits, so the view returned is the one just handed to the
            // presenter.
            return Application.Current.InvokeOnUI(() =>
            {
                // A message shown again keeps the view it was given the first time.
                var native = request.Message.View as FrameworkElement;
                // Without a stored view, the type is found by name and built by the base GetView.
                // A stored element that is not an IWinView is wrapped.
                var view = native == null ? GetView(FindViewType(viewModel.GetType())) : native as IWinView ?? new WinViewWrapper(native);
                view.DataContext = viewModel;
                // This is the element itself, unwrapped. It is stored on the message so that
                // showing the message again reuses it.
                native = (view as WinViewWrapper)?.Element ?? (FrameworkElement)view;
                request.Message.View = native;

                if (request.Type == ScreenRequestType.Dialog)
                    _presenter.ShowDialog(native, request);
                else
                    _presenter.ShowView(native, request);
                return view;
            });
        }

        void IViewHost.ShowView(ScreenRequest request, ViewModelBase viewModel)
        {
            ShowView(request, viewModel);
        }

        public override void HideView(ScreenRequest screenRequest)
        {
            Application.Current.InvokeOnUI(() =>
            {
                if (screenRequest.Type == ScreenRequestType.Dialog)
                    _presenter.HideDialog(screenRequest);
                else
                    _presenter.HideView(screenRequest);
            });
        }

        /// <summary>
        /// Urgent notifications go first; toasts leave by themselves, the others when one of their
        /// actions is chosen.
        /// </summary>
        public void ShowNotification(NotificationRequest notification)
        {
            Application.Current.InvokeOnUI(() =>
            {
                // The panel is made once and handed to the presenter at that time.
                if (_toastPanel == null)
                    _presenter.NotificationContent = _toastPanel = new ToastPanel { DataContext = _notifications };

                // Priorities at or below High in the enum's order go to index 0, so the newest of
                // them is listed first. Others are appended: with three listed, a normal one goes
                // to index 3.
                _notifications.Insert(notification.Priority <= NotificationPriority.High ? 0 : _notifications.Count, notification);
                if (notification.Kind == NotificationKind.Toast)
                {
                    // Each toast gets its own timer. Its first tick stops the timer and removes
                    // that toast, five seconds after it was added.
                    var timer = new DispatcherTimer { Interval = ToastDuration };
                    timer.Tick += (sender, args) =>
                    {
                        timer.Stop();
                        _notifications.Remove(notification);
                    };
                    timer.Start();
                }
            });
        }

        private Type FindViewType(Type viewModelType)
        {
            if (_viewTypes.TryGetValue(viewModelType, out var viewType))
                return viewType;

            var name = viewModelType.Name;
            // For example, DevicesViewModel gives the stem Devices and searches for DevicesView,
            // then Devices. A name without the suffix is used whole.
            var stem = name.EndsWith("ViewModel") ? name.Substring(0, name.Length - "ViewModel".Length) : name;
            var names = new[] { stem + "View", stem };
            // Searches the presenter's listed assemblies, the view model's assembly and
            // ViewFactory's assembly, each once. Only concrete FrameworkElement types count, and
            // the name ending in View wins.
            viewType = _presenter.ViewAssemblies.Select(Assembly.Load)
                .Concat(new[] { viewModelType.Assembly, typeof(ViewFactory).Assembly })
                .Distinct()
                .SelectMany(a => a.GetTypes())
                .Where(t => names.Contains(t.Name) && typeof(FrameworkElement).IsAssignableFrom(t) && !t.IsAbstract)
                .OrderBy(t => Array.IndexOf(names, t.Name))
                .FirstOrDefault();
            if (viewType == null)
                throw new InvalidOperationException($"No view named {names[0]} or {names[1]} for {viewModelType}.");

            // Only a found type is cached, so a missing view throws again on each later request.
            return _viewTypes[viewModelType] = viewType;
        }
    }
}
