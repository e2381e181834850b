/*
 * Event data for reporting a progress percentage or an exception; YModemClient raises the progress
 * form after each data block it sends.
 */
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

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
