/*
 * Loads the XAML markup in its constructor; there is no other logic here.
 */
using System.Windows.Controls;

namespace Geode.WPF.Views
{
    public partial class GeodeTroubleshooterView : UserControl
    {
        public GeodeTroubleshooterView()
        {
            InitializeComponent();
        }
    }
}
