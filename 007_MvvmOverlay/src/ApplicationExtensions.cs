/*
 * Extension methods that run a delegate on the application dispatcher's thread. The action runs
 * directly when the caller is already on that thread, and otherwise through a blocking Invoke.
 */
using System;

namespace System.Windows
{
    /// <summary>
    /// Runs work on the application's UI thread.
    /// </summary>
    public static class ApplicationExtensions
    {
        public static void InvokeOnUI(this Application application, Action action)
        {
            if (application.Dispatcher.CheckAccess())
                action();
            else
                application.Dispatcher.Invoke(action);
        }

        public static T InvokeOnUI<T>(this Application application, Func<T> action)
        {
            return application.Dispatcher.CheckAccess() ? action() : application.Dispatcher.Invoke(action);
        }

        public static void BeginInvokeOnUI(this Application application, Action action)
        {
            // This is queued even when called on the UI thread, so the action runs after the
            // caller goes on.
            application.Dispatcher.BeginInvoke(action);
        }
    }
}
