/*
 * Starts a task that is still cold and attaches a continuation that logs any failure; warning 4014
 * is disabled for the file.
 */
#pragma warning disable 4014

namespace System.Threading.Tasks
{
    using LorroMex.Logging;

    public static class TaskExtensions
    {
        /// <summary>
        /// 启动一个任务之后使用该方式调用```task.DoNotAwait();```，避免警告
        /// </summary>
        public static void DoNotAwait(this Task task, ILogger logger = null, bool throwAnyExceptions = true)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task), "task is null.");
            }

            if (task.Status == TaskStatus.Created)
            {
                task.Start();
            }

            task.ContinueWith(t =>
            {
                if (t.Exception == null) return;

                logger?.Error(t.Exception.GetBaseException().Message, t.Exception);

                if (throwAnyExceptions)
                {
                    // The rethrow faults only the continuation task, which is discarded, so the
                    // exception does not reach the caller of DoNotAwait; a cancelled task has no
                    // Exception and is skipped.
                    throw t.Exception;
                }
            });
        }
    }
}
#pragma warning restore 4014
