/*
 * Code-behind for a WPF form overlay that adapts the control to the IWinView and IView
 * abstractions, so overlay code can size, place, show and bind it without WPF types. Most members
 * are explicit interface implementations that forward to the inherited FrameworkElement members
 * and events of the same name. It adds two behaviors: releasing Return runs the OK button's
 * command when that command can execute, and a text box tagged with a string form item moves focus
 * on once its text reaches the item's maximum length.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ELBELIA.Alta.Views;
using Mvvm.Core;
using Mvvm.Core.ViewModel.FormOverlay;

namespace Mvvm.Overlay.Views
{
    /// <summary>
    /// Interaction logic for FormOverlayView.xaml
    /// </summary>
    public partial class FormOverlayView : IWinView
    {
        /// <summary>
        /// A dependency property, so bindings and XAML can set it; it defaults to null and is kept
        /// apart from DataContext.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel", typeof (FormOverlayViewModel), typeof (FormOverlayView), new PropertyMetadata(default(FormOverlayViewModel)));

        public FormOverlayView()
        {
            // This builds the XAML-declared elements, including OkButton, which OnKeyUp needs.
            InitializeComponent();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Base handling runs first, so the command runs after it.
            base.OnKeyUp(e);
            // KeyUp bubbles, so releasing Return inside any child runs the command too; marking it
            // handled stops ancestors from seeing it.
            if (e.Key == Key.Return && OkButton.Command != null && OkButton.Command.CanExecute(null))
            {
                OkButton.Command.Execute(null);
                e.Handled = true;
            }
        }

        public FormOverlayViewModel ViewModel
        {
            get { return (FormOverlayViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty,value); }
        }

        /// <summary>
        /// Text boxes whose Tag is not a StringFormItem, and senders that are not text boxes, are
        /// ignored.
        /// </summary>
        private void OnStringTextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb != null)
            {
                var item = tb.Tag as StringFormItem;
                if (item != null)
                {
                    // With MaxLength 4, typing the fourth character gives 4 >= 4 and moves focus
                    // on; with MaxLength 0, every change moves it, even clearing the box.
                    if (tb.Text != null && tb.Text.Length >= item.MaxLength)
                    {
                        var request = new TraversalRequest(FocusNavigationDirection.Next);

                        // Moving from the element that holds keyboard focus, normally the box just
                        // edited, sends focus to the next tab stop.
                        var focusedElement = Keyboard.FocusedElement as UIElement;
                        if (focusedElement != null)
                            focusedElement.MoveFocus(request);

                    }
                }
            }
        }

        public Type ViewModelType
        {
            // This is a fixed type, whatever ViewModel or DataContext hold at the moment.
            get { return typeof (FormOverlayViewModel); }
        }

        /// <summary>
        /// Handlers added through the interface go onto the inherited WPF event, so they get the
        /// same notifications as direct subscribers.
        /// </summary>
        event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
        {
            add
            {
                DataContextChanged += value;
            }
            remove
            {
                DataContextChanged -= value;
            }
        }

        /// <summary>
        /// This is the view's own Tag, not the text box tags that OnStringTextChanged reads.
        /// </summary>
        object IWinView.Tag
        {
            get
            {
                return Tag;
            }
            set
            {
                Tag = value;
            }

        }

        /// <summary>
        /// These are read-only because layout sets the actual size; they stay zero until the view
        /// has been measured and arranged.
        /// </summary>
        double IWinView.ActualWidth
        {
            get { return ActualWidth; }
        }

        double IWinView.ActualHeight
        {
            get { return ActualHeight; }
        }

        /// <summary>
        /// Size limits forward to FrameworkElement, so layout clamps the view as it would any
        /// element.
        /// </summary>
        double IWinView.MinWidth
        {
            get
            {
                return MinWidth;
            }
            set
            {
                MinWidth = value;
            }

        }

        double IWinView.MaxWidth
        {
            get
            {
                return MaxWidth;
            }
            set
            {
                MaxWidth = value;
            }

        }

        double IWinView.MinHeight
        {
            get
            {
                return MinHeight;
            }
            set
            {
                MinHeight = value;
            }

        }

        double IWinView.MaxHeight
        {
            get
            {
                return MaxHeight;
            }
            set
            {
                MaxHeight = value;
            }

        }

        bool IWinView.IsFocused
        {
            get { return IsFocused; }
        }

        bool IWinView.IsVisible
        {
            get { return IsVisible; }
        }

        /// <summary>
        /// Setting Collapsed also removes the view from layout, while Hidden keeps its space.
        /// </summary>
        Visibility IWinView.Visibility
        {
            get
            {
                return Visibility;
            }

            set
            {
                Visibility = value;
            }
        }

        HorizontalAlignment IWinView.HorizontalAlignment
        {
            get
            {
                return HorizontalAlignment;
            }

            set
            {
                HorizontalAlignment = value;
            }
        }

        VerticalAlignment IWinView.VerticalAlignment
        {
            get
            {
                return VerticalAlignment;
            }

            set
            {
                VerticalAlignment = value;
            }
        }

        Thickness IWinView.Margin
        {
            get
            {
                return Margin;
            }

            set
            {
                Margin = value;
            }
        }

        /// <summary>
        /// Mouse events forward the same way, so an overlay host can detect clicks on the view.
        /// </summary>
        event MouseButtonEventHandler IWinView.MouseDown
        {
            add
            {
                MouseDown += value;
            }
            remove
            {
                MouseDown -= value;
            }
        }

        event MouseButtonEventHandler IWinView.MouseUp
        {
            add
            {
                MouseUp += value;
            }
            remove
            {
                MouseUp -= value;
            }
        }

        event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
        {
            add
            {
                IsVisibleChanged += value;
            }
            remove
            {
                IsVisibleChanged -= value;
            }
        }

        /// <summary>
        /// A value set here is inherited by child elements that do not set their own DataContext.
        /// </summary>
        object IView.DataContext
        {
            get
            {
                return DataContext;
            }
            set
            {
                DataContext = value;
            }
        }
    }
}
