using LorroMex;
using System;

namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// Class that represents the progress of a process.
    /// </summary>
    public class ProgressConfigurationParameter : ConfigurationParameter
    {
        /// <summary>
        /// Occurs when the progress has updated.
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// Occurs when the process has finished; carries no data.
        /// </summary>
        public event EventHandler ProgressComplete;

        /// <summary>
        /// Carries the failure as ExceptionEventArgs; raised only through RaiseProgressError.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> ProgressError;

        public event EventHandler ProgressStarted;

        public event EventHandler StatusChanged;

        private string _status;

        /// <summary>
        /// Constructor of the progress configuration parameter.
        /// </summary>
        public ProgressConfigurationParameter(ReceiverConfiguration parent)
            : base(parent, ConfigurationParameterType.Progress)
        {
            
        }


        /// <summary>
        /// Contains the current status of the progress. This should be relatively user friendly.
        /// </summary>
        public string Status {
            get { return _status; }
            // Raised on every assignment, even when the text is unchanged; the event carries no
            // text, so listeners read Status back.
            set { _status = value; StatusChanged?.Invoke(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Raises the progress changed event.
        /// </summary>
        public void RaiseProgressChanged(ProgressEventArgs args)
        {
            // Handlers run synchronously on the caller's thread; with no subscribers this does
            // nothing, and args is passed on unchecked, including null.
            ProgressChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the progress complete event.
        /// </summary>
        public void RaiseProgressComplete()
        {
            ProgressComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the progress error event.
        /// </summary>
        public void RaiseProgressError(ExceptionEventArgs args)
        {
            ProgressError?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the progress started event.
        /// </summary>
        public void RaiseProgressStarted()
        {
            ProgressStarted?.Invoke(this, EventArgs.Empty);
        }
    }
}
