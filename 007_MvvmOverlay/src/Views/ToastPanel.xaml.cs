/*
 * Code-behind for a panel of notification toasts: two boolean properties that bind two-way by
 * default, mouse-wheel scrolling, and handlers for action buttons. Clicking an action removes the
 * enclosing notification from the list used as the panel's DataContext and then runs the action.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mvvm.Core.Notification;

namespace Mvvm.Overlay.Views
{
    /// <summary>
    /// Interaction logic for ToastPanel.xaml
    /// </summary>
    public partial class ToastPanel
    {
        /// <summary>
        /// Binds two-way by default, so setting it from the view also updates the bound source.
        /// </summary>
        public static DependencyProperty IsOutProperty =
            DependencyProperty.Register(
                "IsOut",
                typeof(bool),
                typeof(ToastPanel),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static DependencyProperty ShowPanelProperty =
            DependencyProperty.Register(
                "ShowPanel",
                typeof(bool),
                typeof(ToastPanel),
                new FrameworkPropertyMetadata(
                    default(bool),
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public ToastPanel()
        {
            InitializeComponent();
        }

        public bool IsOut
        {
            get { return (bool)GetValue(IsOutProperty); }
            set { SetValue(IsOutProperty, value); }
        }

        public bool ShowPanel
        {
            get { return (bool)GetValue(ShowPanelProperty); }
            set { SetValue(ShowPanelProperty, value); }
        }

        /// <summary>
        /// Moves the offset by the raw wheel delta. For example, a delta of 120 subtracts 120 from
        /// VerticalOffset and scrolls up. Marking the event handled stops the inner controls from
        /// also reacting to the wheel.
        /// </summary>
        private void WhenMouseWheelIsPreviewed(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);

            e.Handled = true;
        }

        /// <summary>
        /// Takes the notification out of the list the panel shows, then runs the chosen action.
        /// </summary>
        private void WhenActionIsClicked(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            DependencyObject item = button;
            // Walks up the visual tree from the button to the first element whose DataContext is a
            // NotificationRequest, or ends at null.
            while (item != null && !((item as FrameworkElement)?.DataContext is NotificationRequest))
                item = VisualTreeHelper.GetParent(item);

            // The request is removed before the action runs, and only when an ancestor was found.
            // The action still runs when none was found, and a null Action is skipped. The panel's
            // DataContext must be an IList, or the cast throws.
            if (item != null)
                ((IList)DataContext).Remove(((FrameworkElement)item).DataContext);
            ((UserNotificationAction)button.DataContext).Action?.Invoke();
        }
    }
}
