using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELBELIA.Alta.Views.Controls
{
    /// <summary>
    /// Icons an AltaToggleButton can show.
    /// </summary>
    public enum ButtonIcons
    {
    }

    /// <summary>
    /// A button with no background or border of its own.
    /// </summary>
    public class ClearButton : Button
    {
        public ClearButton()
        {
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
        }
    }

    /// <summary>
    /// A round button that floats over the content at the bottom right.
    /// </summary>
    public class FloatingActionButton : Button
    {
        public FloatingActionButton()
        {
            Width = Height = 56;
            Margin = new Thickness(16);
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Bottom;
            Content = "+";
            FontSize = 24;
        }
    }

    /// <summary>
    /// A row of menu items that is only visible while IsShown is true.
    /// </summary>
    public class HorizontalMenuDrawer : ItemsControl
    {
        public static readonly DependencyProperty IsShownProperty = DependencyProperty.Register(
            "IsShown", typeof(bool), typeof(HorizontalMenuDrawer),
            new PropertyMetadata(false, (d, e) => ((UIElement)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public HorizontalMenuDrawer()
        {
            Visibility = Visibility.Collapsed;
            VerticalAlignment = VerticalAlignment.Bottom;
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }

        public bool IsShown
        {
            get => (bool)GetValue(IsShownProperty);
            set => SetValue(IsShownProperty, value);
        }
    }
}
