using System.Windows.Controls;

namespace Mvvm.Overlay.Views
{
    /// <summary>
    /// Interaction logic for ProgressOverlay.xaml
    /// </summary>
    public partial class ProgressOverlay : UserControl
    {
        /// <summary>
        /// Public and parameterless, so XAML markup can create this control.
        /// </summary>
        public ProgressOverlay()
        {
            InitializeComponent();
        }
    }
}
