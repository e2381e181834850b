/*
 * Navigation message that opens the troubleshooter screen with the CleanOnMain view context and,
 * after the base show logic, calls the view model's OnLoad.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;

namespace Geode.WPF.ViewModel.GeodeTroubleshooter
{
    public class GeodeTroubleshooterMessage : ScreenChangeMessage<GeodeTroubleshooterViewModel>
    {
        public GeodeTroubleshooterMessage() : base(ViewContext.CleanOnMain) {}

        protected override void OnShow(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }
    }
}
