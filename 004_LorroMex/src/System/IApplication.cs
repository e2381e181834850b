namespace System
{
    /// <summary>
    /// The running application as libraries see it: its UI thread.
    /// </summary>
    public interface IApplication
    {
        /// <summary>
        /// Queues the action on the UI thread and returns at once.
        /// </summary>
        void BeginInvokeOnUI(Action action);
    }
}
