/*
 * Adapts any FrameworkElement to IWinView. Each property reads or writes the wrapped element, and
 * each event adds or removes handlers on it, so the wrapper holds no state beyond the element. Any
 * change made through the wrapper is a change to the element. The file also declares
 * OverlayMessageResult, which has two values.
 */
using System.Windows;
using System.Windows.Input;
using ELBELIA.Alta.Views;

namespace Mvvm.Overlay
{
    /// <summary>
    /// Lets a FrameworkElement that is not an IWinView be handled as one.
    /// </summary>
    public class WinViewWrapper : IWinView
    {
        public WinViewWrapper(FrameworkElement element)
        {
            Element = element;
        }

        /// <summary>
        /// PresenterViewFactory reads this to hand the element itself to the presenter.
        /// </summary>
        public FrameworkElement Element { get; }

        /// <summary>
        /// The view model set here lands on the element's DataContext, where its bindings read it.
        /// </summary>
        public object DataContext { get => Element.DataContext; set => Element.DataContext = value; }

        /// <summary>
        /// Handlers are attached to the element's own event, so the sender they receive is the
        /// element, not the wrapper.
        /// </summary>
        public event DependencyPropertyChangedEventHandler DataContextChanged { add => Element.DataContextChanged += value; remove => Element.DataContextChanged -= value; }
        public event DependencyPropertyChangedEventHandler IsVisibleChanged { add => Element.IsVisibleChanged += value; remove => Element.IsVisibleChanged -= value; }
        public event MouseButtonEventHandler MouseDown { add => Element.MouseDown += value; remove => Element.MouseDown -= value; }
        public event MouseButtonEventHandler MouseUp { add => Element.MouseUp += value; remove => Element.MouseUp -= value; }
        public object Tag { get => Element.Tag; set => Element.Tag = value; }
        /// <summary>
        /// These sizes come from the element's last layout pass.
        /// </summary>
        public double ActualWidth => Element.ActualWidth;
        public double ActualHeight => Element.ActualHeight;
        public double MinWidth { get => Element.MinWidth; set => Element.MinWidth = value; }
        public double MaxWidth { get => Element.MaxWidth; set => Element.MaxWidth = value; }
        public double MinHeight { get => Element.MinHeight; set => Element.MinHeight = value; }
        public double MaxHeight { get => Element.MaxHeight; set => Element.MaxHeight = value; }
        public bool IsFocused => Element.IsFocused;
        public bool IsVisible => Element.IsVisible;
        public Visibility Visibility { get => Element.Visibility; set => Element.Visibility = value; }
        public HorizontalAlignment HorizontalAlignment { get => Element.HorizontalAlignment; set => Element.HorizontalAlignment = value; }
        public VerticalAlignment VerticalAlignment { get => Element.VerticalAlignment; set => Element.VerticalAlignment = value; }
        public Thickness Margin { get => Element.Margin; set => Element.Margin = value; }
    }

    public enum OverlayMessageResult
    {
        None,
        Cancel
    }
}
