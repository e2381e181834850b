/*
 * A gray button that adds a bindable CornerRadius and, once its markup is loaded, replaces the
 * border brush with a solid colour parsed from a hex string.
 */
using System.Windows;
using System.Windows.Media;

// ReSharper disable once CheckNamespace
namespace ELBELIA.Alta.Views.Controls
{
    public partial class GrayButton
    {
        public static DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            "CornerRadius", typeof(CornerRadius), typeof(GrayButton),
            new PropertyMetadata((default(CornerRadius))));

        public CornerRadius CornerRadius
        {
            get => (CornerRadius) GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        [System.ComponentModel.Localizable(false)]
        public GrayButton()
        {
            InitializeComponent();
            // This runs after InitializeComponent, so it overrides any border brush set while the
            // markup loads.
            var hexToColour = ColorConverter.ConvertFromString("#464748");
            if (hexToColour != null) BorderBrush = new SolidColorBrush((Color) hexToColour);
        }
    }
}
