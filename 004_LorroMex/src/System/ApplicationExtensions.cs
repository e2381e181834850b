using System.Threading.Tasks;

namespace System
{
    public static class ApplicationExtensions
    {
        /// <summary>
        /// Queues the function on the UI thread; the task ends with its result or its exception.
        /// </summary>
        public static Task<T> InvokeOnUIAsync<T>(this IApplication application, Func<T> func)
        {
            var completion = new TaskCompletionSource<T>();
            application.BeginInvokeOnUI(() =>
            {
                try
                {
                    completion.SetResult(func());
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            });
            return completion.Task;
        }
    }
}
