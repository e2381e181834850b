using System;

namespace LorroMex
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(double progressPercent)
        {
            ProgressPercent = progressPercent;
        }

        /// <summary>
        /// Progress from 0 to 100.
        /// </summary>
        public double ProgressPercent { get; }
    }

    /// <summary>
    /// The exception is not kept: no handler reads it.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
        }
    }
}
