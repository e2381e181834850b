/*
 * Screen message for the virtual port settings view. Once the base show logic has run, it passes
 * itself to the view model's OnLoad.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;

namespace Geode.WPF.ViewModel;

public class VirtualPortSettingsMessage : ScreenChangeMessage<VirtualPortSettingsViewModel>
{
    public VirtualPortSettingsMessage() : base(ViewContext.CleanOnMain)
    {
    }
    protected override void OnShow(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
    {
        base.OnShow(viewHost, viewModel, isReshow);
        ViewModel.OnLoad(this);
    }
}
