using System.Windows.Controls;

namespace Geode.WPF.Views
{
    public partial class ExportWaypointsView : UserControl
    {
        public ExportWaypointsView()
        {
            InitializeComponent();
        }
    }
}
