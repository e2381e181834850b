using System.Threading.Tasks;

namespace System
{
    /// <summary>
    /// Lets a subscriber tell the raiser that it took care of the event.
    /// </summary>
    public class HandledAsyncEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Raises the event on the caller's thread, one subscriber after another; a null handler
        /// does nothing.
        /// </summary>
        public static Task InvokeAsync<T>(this EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
            return Task.CompletedTask;
        }
    }
}
