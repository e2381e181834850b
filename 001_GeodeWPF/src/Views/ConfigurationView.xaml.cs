/*
 * Loads the XAML markup in the constructor; there is no other code-behind.
 */
using System.Windows.Controls;

namespace Geode.WPF.Views
{
    public partial class ConfigurationView : UserControl
    {
        public ConfigurationView()
        {
            InitializeComponent();
        }
    }
}
