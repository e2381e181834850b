using System.Windows.Controls;
using ELBELIA.Alta.Views;

namespace Mvvm.Overlay.Views
{
    /// <summary>
    /// Interaction logic for ToastPanelHost.xaml
    /// </summary>
    public partial class ToastPanelHost : IWinView
    {
        /// <summary>
        /// Empty host whose only role is to be an IWinView.
        /// </summary>
        public ToastPanelHost()
        {
            InitializeComponent();
        }
    }
}
