/*
 * Represents a GNSS receiver reached over a serial port, finding its baud rate by probing. Detect
 * tries each rate from highest to lowest. For each one it gets an unvirtualized port from the
 * smart provider, wraps it in a data provider and asks the receiver host to recognise a receiver.
 * The first match stores the receiver, its name and that rate, and marks the device connected. The
 * host's detection results decide whether to give up early. DetectAsync runs Detect on a pool
 * thread and turns any exception into false. DeviceName and Address are rebuilt from the port,
 * rate and receiver name, so they change as detection proceeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Geode.Core;
using Geode.Core.Model;
using LorroMex.Logging;
using GARRINIX.Devices;

namespace Geode.WPF
{
    public class SerialConnectedDevice : IConnectedDevice
    {
        private string _portName;

        private readonly ILogger _logger;

        private readonly ISmartSerialPortProvider _portProvider;
        private readonly IGnssReceiverHost _receiverHost;
        private string _receiverName;

        /// <summary>
        /// Detect walks this list in reverse, 115200 first and 4800 last. Its Count of 7 also sets
        /// the early-stop limit for NoMatchingMessage results.
        /// </summary>
        public static readonly IReadOnlyList<int> Baudrates = new List<int>() { 4800, 9600, 19200, 28800, 38400, 57600, 115200} ;

        private string _deviceName;
        private IGnssReceiver _receiver;

        internal SerialConnectedDevice(string portName, ILogger logger)
            : this(portName, null, null, logger)
        {
        }

        public SerialConnectedDevice(string portName, ISmartSerialPortProvider portProvider,
            IGnssReceiverHost receiverHost, ILogger logger)
        {
            _portProvider = portProvider;
            _portName = portName;
            _receiverHost = receiverHost;
            _logger = logger;
        }

        public int BaudRate { get; internal set; }

        /// <summary>
        /// A name set through the setter always wins. BaudRate stays 0 until Detect assigns it, so
        /// before then this falls back to Address. After that it gives "COM3 @ 9600" until a
        /// receiver name is known, then the receiver name alone. Detect passes this value to the
        /// host while probing each rate.
        /// </summary>
        public string DeviceName
        {
            get
            {
                if (_deviceName != null)
                    return _deviceName;
                if (BaudRate <= 0 || string.IsNullOrEmpty(_portName))
                    return Address;

                return string.IsNullOrEmpty(_receiverName)
                    ? $"{_portName} @ {BaudRate}"
                    : $"{_receiverName}";
            }
            internal set { _deviceName = value; }
        }

        public DateTime LastUsed { get; set; }

        /// <summary>
        /// The setter accepts only the current value and throws for any other, including null when
        /// a port is set; UpdatePortName is the way to change ports.
        /// </summary>
        public string LastPortName
        {
            get { return _portName; }
            set
            {
                if (_portName != value)
                {
                    throw new InvalidOperationException("Serial port devices cannot set port names");
                }
            }
        }

        public bool IsAuthenticated => true;

        public bool IsConnected { get; set; }

        public DeviceClass DeviceClass => DeviceClass.Serial;

        /// <summary>
        /// Gives "[COM3]" until a receiver name is known, then "[COM3 @ 115200]" with the current
        /// BaudRate.
        /// </summary>
        public string Address
        {
            get
            {
                return string.IsNullOrEmpty(_receiverName)
                    ? $"[{_portName}]"
                    : $"[{_portName} @ {BaudRate}]";
            }
        }

        /// <summary>
        /// Always the current local time, not a time the device was actually heard.
        /// </summary>
        public DateTime LastSeen => DateTime.Now;

        public IGnssReceiver Receiver => _receiver;

        /// <summary>
        /// Runs detection synchronously on the caller's thread with a token that is never
        /// cancelled, and discards the result.
        /// </summary>
        public void Refresh()
        {
            Detect(new CancellationToken());
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~SerialConnectedDevice() => Dispose(false);

        public string FindPortName() => LastPortName;

        public void Dispose(bool disposing)
        {
        }

        public Task<bool> DetectAsync()
        {
            return DetectAsync(CancellationToken.None);
        }

        /// <summary>
        /// Cancelling the token before the task starts makes Task.Run throw. That exception, like
        /// any other from Detect, is logged and returned as false.
        /// </summary>
        public async Task<bool> DetectAsync(CancellationToken cancellationToken)
        {
            _logger.InfoFormatted("Detecting GNSS data on port {0}", _portName);
            try
            {
                return await Task.Run(() => Detect(cancellationToken), cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormatted("ERROR when detecting GNSS data on port {0}.\n{1}", _portName, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the host identifies a receiver. It returns false on cancellation,
        /// on either early stop, or after every rate fails. BaudRate is left at the last rate
        /// tried.
        /// </summary>
        internal bool Detect(CancellationToken cancellationToken)
        {
            // Counts consecutive rates whose results were all NoData; a rate with any other result
            // resets it.
            var hasRetriedNoDataReceiver = 0;
            // Counts rates whose results mix NoMatchingMessage and NoData (not all NoData); it is
            // never reset.
            var hasRetriedNoDataProvider = 0;

            foreach (var baudRate in Baudrates.Reverse())
            {
                // Each rate gets a fresh port, disposed at the end of its iteration, so every
                // attempt starts from a closed port.
                using (var port = _portProvider.GetPort(_portName, false))
                {
                    // Cancellation is checked once per rate, so a probe already under way at one
                    // rate runs to its end.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.Warn("Serial port detection cancelled");
                        return false;
                    }

                    port.PortName = _portName;
                    // Setting the device's BaudRate too makes the DeviceName passed to the host
                    // reflect the rate under test.
                    port.BaudRate = BaudRate = baudRate;

                    _logger.DebugFormatted("Detecting at baud {0} on port {1}", baudRate, _portName);
                    using (var provider = new SerialPortGnssDataProvider(port, false))
                    {
                        try
                        {
                            _receiver = _receiverHost.DetectReceiverType(provider, false, DeviceName);

                            if (_receiver != null)
                            {
                                _logger.InfoFormatted("Success found GNSS reciever {0} on port {1} at {2}",
                                    _receiver.ReceiverName, _portName, BaudRate);
                                _receiverName = _receiver.ReceiverName;
                                IsConnected = true;
                                return true;
                            }

                            // Queried only after identification failed. A null or empty result
                            // leaves both counters unchanged and moves to the next rate.
                            var detectionResults = _receiverHost.GetDetectionResults(provider);
                            if (detectionResults != null && detectionResults.Count > 0)
                            {
                                // Example: all NoData at 115200 and again at 57600 brings the
                                // counter to 2, and detection stops without trying the five lower
                                // rates.
                                if (detectionResults.All(r => r == DetectionResult.NoData))
                                {
                                    hasRetriedNoDataReceiver++;
                                    if (hasRetriedNoDataReceiver > 1)
                                    {
                                        _logger.InfoFormatted(
                                            "No data was detected on port {0} at 2 different baud rates. Skipping test on remaining baud rates",
                                            _portName);
                                        return false;
                                    }
                                }
                                else
                                {
                                    // Reached only when some result is not NoData. Example: with 7
                                    // rates, the fifth such rate brings the counter to 5, equal to
                                    // Count minus 2, and detection stops.
                                    if (detectionResults.All(r =>
                                            r == DetectionResult.NoMatchingMessage ||
                                            r == DetectionResult.NoData))
                                    {
                                        hasRetriedNoDataProvider++;
                                        if (hasRetriedNoDataProvider == Baudrates.Count - 2)
                                        {
                                            _logger.InfoFormatted(
                                                "No GNSS receiver found on port {0} at {1} because no data was detected",
                                                _portName, BaudRate);
                                            return false;
                                        }
                                    }

                                    // The results string is built only when debug logging is on.
                                    if (_logger.IsDebugEnabled)
                                    {
                                        var resultsString = string.Empty;
                                        foreach (var r in detectionResults)
                                        {
                                            resultsString += r.ToString() + " ";
                                        }

                                        _logger.DebugFormatted("Detection results for port {0} @ {1}: {2}", _portName,
                                            baudRate, resultsString);
                                    }

                                    // Any result other than NoData breaks the run, so only two
                                    // consecutive all-NoData rates trigger the early stop.
                                    hasRetriedNoDataReceiver = 0;
                                }
                            }
                        }
                        catch (UnauthorizedAccessException uex)
                        {
                            // An access error, such as a port held by another program, is only
                            // logged, and the loop goes on to the next rate.
                            _logger.Warn(uex.Message, uex);
                        }
                        catch (Exception ex)
                        {
                            // Any other failure at this rate is logged at info level, and the next
                            // rate is tried as well.
                            _logger.Info(ex);
                        }
                    }
                }

                // Runs after the port and provider are disposed, before the next rate reopens the
                // port; the log line still shows the failed rate held in BaudRate.
                Thread.Sleep(150);
                _logger.InfoFormatted("No GNSS receiver found on port {0} at {1}", _portName, BaudRate);
            }

            return false;
        }

        /// <summary>
        /// Has no effect on an identification already made; the new name is used by the next
        /// Detect, DeviceName and Address.
        /// </summary>
        public void UpdatePortName(string portName)
        {
            _portName = portName;
        }
    }
}
