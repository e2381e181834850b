/*
 * Code-behind that only loads the view's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace Geode.WPF.Views
{
    public partial class InputTextDialogView : UserControl
    {
        public InputTextDialogView()
        {
            InitializeComponent();
        }
    }
}
