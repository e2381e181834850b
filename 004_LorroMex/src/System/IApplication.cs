namespace System
{
    /// <summary>
    /// The running application as libraries see it: its UI thread, elevation and identity.
    /// </summary>
    public interface IApplication
    {
        /// <summary>
        /// Runs the action on the UI thread and waits for it.
        /// </summary>
        void InvokeOnUI(Action action);

        /// <summary>
        /// Queues the action on the UI thread and returns at once.
        /// </summary>
        void BeginInvokeOnUI(Action action);

        bool IsAdmin { get; }

        /// <summary>
        /// Starts the application again elevated with the arguments; true when it was started.
        /// </summary>
        bool RestartElevated(params string[] args);

        string Version { get; }

        string Description { get; }

        string Company { get; }

        string Title { get; }

        string Product { get; }

        string Copyright { get; }
    }
}
