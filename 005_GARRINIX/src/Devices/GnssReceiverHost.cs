/*
 * Picks which GNSS receiver type is talking on a data provider and keeps that receiver as the
 * current one. Receiver types are registered in an ordered list, and detection resolves each type
 * through the app service provider and tries them in turn until one reports success. The winning
 * receiver is installed through the Current setter. That setter moves the error subscription to
 * the new receiver, disposes the old one and raises CurrentGnssDeviceChanged. The outcome of every
 * attempt is recorded per provider so callers can read it once afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorroMex;
using LorroMex.Logging;

namespace GARRINIX.Devices
{
    public class GnssReceiverHost : IGnssReceiverHost, IDisposable
    {
        public event EventHandler CurrentGnssDeviceChanged;
        public event EventHandler<GnssDeviceErrorEventArgs> ReceiverError;

        /// <summary>
        /// Keyed by the provider's ToString() text. Each detection run clears its list, and
        /// GetDetectionResults removes the entry when it is read.
        /// </summary>
        private readonly Dictionary<string, IList<DetectionResult>> _lastDetectionResults = new Dictionary<string, IList<DetectionResult>>();
        /// <summary>
        /// List order is detection order. The constructor registers the Hemisphere type first, and
        /// later front insertions are tried before it.
        /// </summary>
        private readonly List<Type> _registeredReceivers = new List<Type>();

        private readonly IAppServiceProvider _appServiceProvider;
        private readonly ILogger _logger;
        private IGnssReceiver _current;
        private IGnssDataProvider _dataProvider;

        public GnssReceiverHost(IAppServiceProvider appServiceProvider, ILogger logger)
        {
            _appServiceProvider = appServiceProvider;
            _logger = logger;
            RegisterReceiver<Hemisphere.HemisphereReceiver>();
        }

        public IGnssReceiver Current
        {
            get => _current;
            // Setting a new receiver unsubscribes OnReceiverError from the old one and subscribes
            // it to the new one. This way ReceiverError only relays errors from the current
            // receiver.
            private set
            {
                if (_current == value) return;

                var previous = _current;

                if (previous != null) previous.Error -= OnReceiverError;

                _current = value;

                if (value != null) value.Error += OnReceiverError;

                if (previous != _current)
                {
                    (previous as GnssReceiver)?.Dispose();
                    RaiseCurrentGnssDeviceChanged();
                }
            }
        }

        public bool Connect<T>(IGnssDataProvider provider) where T : IGnssReceiver
        {
            // Tries only type T. The provider is neither enabled nor disabled here, so the caller
            // controls its state.
            var receiver = (GnssReceiver) _appServiceProvider.Get(typeof(T));
            var result = receiver.Detect(provider);

            if (result == DetectionResult.Success)
            {
                _logger.InfoFormatted("Detected receiver type {0}", receiver);

                Current = receiver;

                // Detection success makes the receiver current, but the return value reports
                // whether that receiver is enabled.
                return receiver.IsEnabled;
            }

            _logger.DebugFormatted("Failed to detect required data for {0}", receiver);

            if (result == DetectionResult.ErrorOut) _logger.WarnFormatted("Detection errored out on {0}", receiver.ReceiverName);

            return false;
        }

        public bool DetectReceiverType(string receiverTypeHint = null)
        {
            // Uses the provider given to UpdateDataProvider. If none was set, the overload below
            // throws ArgumentNullException.
            var result = DetectReceiverType(_dataProvider, true, receiverTypeHint);

            if (result != null)
            {
                _logger.InfoFormatted("setting current receiver to {0}", result.ReceiverName);

                Current = result;

                return true;
            }

            // On failure the stored provider is disabled even if it was already enabled
            // beforehand.
            _dataProvider.Disable();

            return false;
        }

        public IGnssReceiver DetectReceiverType(IGnssDataProvider provider, bool leaveEnabled = false, string receiverTypeHint = null)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));

            IGnssReceiver result = null;
            var enabled = false;

            // Records whether this call enabled the provider, so a failed detection can restore
            // the disabled state.
            if (!provider.IsEnabled)
            {
                provider.Enable();

                enabled = true;
            }

            var key = provider.ToString();

            if (!_lastDetectionResults.ContainsKey(key)) _lastDetectionResults.Add(key, new List<DetectionResult>());

            var results = _lastDetectionResults[key];
            results.Clear();

            // Sorts a copy, so the hint never changes the registration order kept in
            // _registeredReceivers.
            var registeredReceivers = new List<Type>(_registeredReceivers);

            if (receiverTypeHint != null)
            {
                // For example, the hint "Hemi sphere" becomes "hemisphere", which is contained in
                // the lowercased type name "hemispherereceiver".
                var normalized = receiverTypeHint.Replace("-", string.Empty).Replace(" ", string.Empty);
                receiverTypeHint = normalized.ToLowerInvariant();

                _logger.DebugFormatted("Detection hint: {0}", receiverTypeHint);

                // Types whose lowercased name contains the hint come first. Ties keep their
                // registration order, compared by their index in the original list.
                registeredReceivers.Sort((first, second) =>
                {
                    var matches = first.Name.ToLowerInvariant().Contains(receiverTypeHint);
                    if (matches != second.Name.ToLowerInvariant().Contains(receiverTypeHint)) return matches ? -1 : 1;

                    var firstIndex = _registeredReceivers.IndexOf(first);
                    var secondIndex = _registeredReceivers.IndexOf(second);

                    if (firstIndex < secondIndex) return -1;

                    return firstIndex == secondIndex ? 0 : 1;
                });
            }
            else
                _logger.DebugFormatted("No detection hint");

            foreach (var registeredReceiver in registeredReceivers)
            {
                var receiver = (GnssReceiver) _appServiceProvider.Get(registeredReceiver);
                receiver.DetectionHint = receiverTypeHint;

                // With only one candidate type, its DetectionTimeout is raised by 1000 before
                // detecting.
                if (registeredReceivers.Count == 1) receiver.DetectionTimeout += 1000;

                var r = receiver.Detect(provider);

                results.Add(r);

                // The first success stops the loop, so later types are never tried.
                if (r == DetectionResult.Success)
                {
                    _logger.InfoFormatted("Detected receiver type {0}", receiver);

                    result = receiver;

                    break;
                }

                _logger.DebugFormatted("Failed to detect required data for {0}", receiver);

                // ErrorOut also ends the search, and the remaining types get no attempt.
                if (r == DetectionResult.ErrorOut)
                {
                    _logger.WarnFormatted("Detection errored out on {0}", receiver.ReceiverName);

                    break;
                }
            }

            // Three cases. If nothing was found and this call enabled the provider, it is
            // disabled. Otherwise, without leaveEnabled the provider is disabled. Otherwise
            // result, possibly null, becomes Current.
            if (result == null & enabled) provider.Disable();
            else if (!leaveEnabled)
                provider.Disable();
            else
                Current = result;

            return result;
        }

        /// <summary>
        /// Disables the current receiver and clears the field directly, so the setter's dispose
        /// step does not run. The change event is raised even if nothing was current.
        /// </summary>
        public void Dispose()
        {
            if (_current != null && _current.IsEnabled)
            {
                _logger.Info("Disposing current receiver connection");

                _current.Disable();
            }

            if (_current != null) _current.Error -= OnReceiverError;

            _current = null;

            RaiseCurrentGnssDeviceChanged();
        }

        /// <summary>
        /// Read-once: the entry is removed, so a second call for the same provider returns null
        /// until detection runs again.
        /// </summary>
        public IList<DetectionResult> GetDetectionResults(IGnssDataProvider dataProvider)
        {
            var key = dataProvider.ToString();

            if (_lastDetectionResults.ContainsKey(key))
            {
                var results = _lastDetectionResults[key];
                _lastDetectionResults.Remove(key);

                return results;
            }

            return null;
        }

        private void OnReceiverError(object sender, GnssDeviceErrorEventArgs e)
        {
            RaiseReceiverError(e);
        }

        protected virtual void RaiseCurrentGnssDeviceChanged()
        {
            CurrentGnssDeviceChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseReceiverError(GnssDeviceErrorEventArgs e)
        {
            ReceiverError?.Invoke(this, e);
        }

        /// <summary>
        /// Ignores a type that is already registered, leaving it at its old position. A new type is
        /// inserted at the front.
        /// </summary>
        public void RegisterReceiver<T>() where T : GnssReceiver
        {
            var receiver = typeof(T);
            if (_registeredReceivers.Contains(receiver)) return;

            if (_registeredReceivers.Any(registered => registered == receiver)) return;

            if (_registeredReceivers.Contains(receiver)) _registeredReceivers.Remove(receiver);

            _registeredReceivers.Insert(0, receiver);

            _logger.DebugFormatted("Registered receiver: '{0}'", receiver);
        }

        public void RegisterReceiver<T>(bool appendToEnd) where T : GnssReceiver
        {
            if (!appendToEnd)
            {
                RegisterReceiver<T>();

                return;
            }

            var receiver = typeof(T);
            if (_registeredReceivers.Contains(receiver)) return;

            if (_registeredReceivers.Any(registered => registered == receiver)) return;

            if (_registeredReceivers.Contains(receiver)) _registeredReceivers.Remove(receiver);

            // Appending puts the type after every existing registration, so it is tried last.
            _registeredReceivers.Add(receiver);

            _logger.DebugFormatted("Registered receiver: '{0}' appended", receiver);
        }

        public void UpdateDataProvider(IGnssDataProvider dataProvider)
        {
            if (dataProvider == null)
            {
                throw new ArgumentNullException(nameof(dataProvider));
            }

            // Only stores the provider. It is not enabled until DetectReceiverType runs.
            _dataProvider = dataProvider;
        }
    }
}
