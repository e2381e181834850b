using System;

namespace Mvvm.Core
{
    /// <summary>
    /// Carries show and hide requests from messages to the view model locator.
    /// </summary>
    public static class ScreenChangerHub
    {
        public static event EventHandler<ScreenRequest> ShowScreenRequested;

        public static event EventHandler<ScreenRequest> HideScreenRequested;

        internal static void RequestShow(ScreenRequest request)
        {
            ShowScreenRequested?.Invoke(request.Message, request);
        }

        internal static void RequestHide(ScreenRequest request)
        {
            HideScreenRequested?.Invoke(request.Message, request);
        }
    }

    /// <summary>
    /// Announces that the view models cached for a context are to be cleaned up.
    /// </summary>
    public static class ViewContextHub
    {
        public static event EventHandler<ViewContext> ViewContextCleaning;

        public static void Clean(ViewContext context)
        {
            ViewContextCleaning?.Invoke(null, context);
        }
    }
}
