/*
 * A WPF toggle button that adds bindable settings for its template: corner radius, text, an
 * optional icon with its size and padding, and a brush for the pressed state. Each setting is a
 * dependency property, and its CLR wrapper only reads or writes the stored value. Right-button
 * presses and releases are marked handled at the preview stage, so later handlers that skip
 * handled events ignore them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

// ReSharper disable once CheckNamespace
namespace ELBELIA.Alta.Views.Controls
{
    public partial class AltaToggleButton : ToggleButton
    {
        public static DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            "CornerRadius", typeof(CornerRadius), typeof(AltaToggleButton),
            new PropertyMetadata((default(CornerRadius))));

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public static DependencyProperty TextProperty = DependencyProperty.Register("Text",
            typeof(string), typeof(AltaToggleButton), new PropertyMetadata(null));

        public string Text
        {
            get => (string) GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// This must stay declared above PressedBrushProperty. Static initializers run in text
        /// order, and that registration reads PressedDefault, so a null assignment placed after it
        /// would throw away the brush already built.
        /// </summary>
        private static GradientBrush _pressedBrush = null;
        public static GradientBrush PressedDefault
        {
            // The brush is built on the first read, and the same instance is returned after that.
            // Both stops use the same colour string, so the brush paints one flat colour.
            get => _pressedBrush ?? (_pressedBrush = new LinearGradientBrush(new GradientStopCollection(new List<GradientStop>
            {
                new GradientStop("#D87500".GetColorFromHexString(), -0.1),
                new GradientStop("#D87500".GetColorFromHexString(), 0.75),
            })));
        }

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon",
            typeof(ButtonIcons?), typeof(AltaToggleButton), new PropertyMetadata(null));

        public ButtonIcons? Icon
        {
            get => (ButtonIcons?)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        /// <summary>
        /// The default is written as 0.0 because a dependency property default must match the
        /// registered double type; an int literal would be rejected at registration.
        /// </summary>
        public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register("IconSize",
            typeof(double), typeof(AltaToggleButton), new PropertyMetadata(0.0));

        public double IconSize
        {
            get => (double) GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }

        public static readonly DependencyProperty IconPaddingProperty = DependencyProperty.Register("IconPadding",
            typeof(Thickness), typeof(AltaToggleButton), new PropertyMetadata(default(Thickness)));

        public Thickness IconPadding
        {
            get => (Thickness) GetValue(IconPaddingProperty);
            set => SetValue(IconPaddingProperty, value);
        }

        /// <summary>
        /// Every toggle button uses the single shared PressedDefault brush until PressedBrush is
        /// set on it.
        /// </summary>
        public static readonly DependencyProperty PressedBrushProperty = DependencyProperty.Register("PressedBrush",
            typeof(Brush), typeof(AltaToggleButton), new PropertyMetadata(PressedDefault));

        public Brush PressedBrush
        {
            get => (Brush)GetValue(PressedBrushProperty);
            set => SetValue(PressedBrushProperty, value);
        }

        public AltaToggleButton()
        {
            InitializeComponent();
        }

        protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
        {
            // The event is marked handled before the base call, so later handlers on the route
            // that ignore handled events skip right-button presses; the release override below
            // does the same.
            e.Handled = true;
            base.OnPreviewMouseRightButtonDown(e);
        }

        protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
        {
            e.Handled = true;
            base.OnPreviewMouseRightButtonUp(e);
        }
    }
}
