using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using Mvvm.Core.Notification;

namespace Mvvm.Core
{
    /// <summary>
    /// Shows and hides the views of the requests the locator hands on, and shows notifications.
    /// </summary>
    public interface IViewHost
    {
        void ShowView(ScreenRequest request, ViewModelBase viewModel);

        void HideView(ScreenRequest request);

        void ShowNotification(NotificationRequest notification);
    }

    /// <summary>
    /// The platform's screen, dialog and notification hosts that a view host puts native views in.
    /// </summary>
    public interface IViewPresenter
    {
        IList<string> ViewAssemblies { get; }

        object NotificationContent { get; set; }

        void ShowView(object nativeView, ScreenRequest request);

        void ShowDialog(object nativeView, ScreenRequest request);

        void HideView(ScreenRequest request);

        void HideDialog(ScreenRequest request);
    }

    public interface IViewNavigation
    {
        /// <summary>
        /// Goes back from the top screen; false when there is none or it cannot be left.
        /// </summary>
        bool NavigateBack();
    }

    public interface IViewModelLocator
    {
        ICleanup GetFromKernel(Type viewModelType, ViewContext context, bool newInstance = true, Func<ICleanup, ViewContext> onCreateAction = null);
    }

    public interface ICommandManager
    {
        void InvalidateRequerySuggested();
    }
}
