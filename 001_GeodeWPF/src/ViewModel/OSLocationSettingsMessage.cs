using GalaSoft.MvvmLight;
using Mvvm.Core;

namespace Geode.WPF.ViewModel;

/// <summary>
/// Navigation message for the OS location (location driver) screen.
/// </summary>
public class OSLocationSettingsMessage : ScreenChangeMessage<OSLocationSettingsViewModel>
{
    public OSLocationSettingsMessage() : base(ViewContext.CleanOnMain)
    {
    }

    protected override void OnShow(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
    {
        base.OnShow(viewHost, viewModel, isReshow);
        ViewModel.OnLoad(this);
    }
}
