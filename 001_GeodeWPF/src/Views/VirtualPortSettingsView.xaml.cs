/*
 * Code-behind that only loads the view's XAML through InitializeComponent, nothing else.
 */
using System.Windows.Controls;

namespace Geode.WPF.Views
{
    public partial class VirtualPortSettingsView : UserControl
    {
        public VirtualPortSettingsView()
        {
            InitializeComponent();
        }
    }
}
