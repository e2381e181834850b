/*
 * Keeps a locked list of the progress dialogs that are open. Each dialog is added by Track and
 * removed by its own Hidden handler, and Cleanup hides whatever is still listed.
 */
using System.Collections.Generic;
using log4net;
using Mvvm.Core.ViewModel;

namespace Mvvm.Core
{
    /// <summary>
    /// Keeps the progress dialogs that are open, so that clean-up closes those left open.
    /// </summary>
    public static class WorkingMessage
    {
        private static readonly List<ProgressMessage> Open = new List<ProgressMessage>();

        public static ILog Logger { get; set; }

        internal static void Track(ProgressMessage message)
        {
            lock (Open)
                Open.Add(message);
            message.Hidden += (sender, args) =>
            {
                lock (Open)
                    Open.Remove(message);
            };
        }

        public static void Cleanup()
        {
            ProgressMessage[] open;
            // Hiding works on a copy taken under the lock, so a Hidden handler that removes from
            // the list cannot change the list being looped over.
            lock (Open)
                open = Open.ToArray();
            foreach (var message in open)
            {
                Logger?.Debug("Closing a progress dialog left open.");
                message.Hide();
            }
        }
    }
}
