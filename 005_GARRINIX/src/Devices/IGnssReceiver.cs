/*
 * Declares the contract for a detected receiver: an NMEA device that also manages configurations,
 * can be detected on a data provider and accepts commands. It also declares a host that detects
 * receivers on providers and exposes the current one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices
{
    public interface IGnssReceiver : INmeaGnssDevice, IConfigurationManager
    {
        event EventHandler<ReceiverCommand> CommandTimeout;
        event EventHandler<GnssProcessedDataEventArgs> DataProcessed;

        IGnssDataProvider DataProvider { get; }
        bool DisableSendCommand { get; set; }
        bool IsConnected { get; }
        ILogger Logger { get; }
        string ReceiverModel { get; }
        string ReceiverName { get; }

        /// <summary>
        /// Detection runs against one provider and reports a single DetectionResult.
        /// </summary>
        DetectionResult Detect(IGnssDataProvider dataProvider);
        ReceiverConfiguration GetConfiguration(int key);
        void Save(ISettingStore storage);
        DeviceCommandResult SendCommand(ReceiverCommand command);
        DeviceCommandResult SendCommand(ReceiverCommand command, bool wait);
        void SendCommand(string command);
    }

    public interface IGnssReceiverHost
    {
        event EventHandler CurrentGnssDeviceChanged;

        IGnssReceiver Current { get; }

        /// <summary>
        /// leaveEnabled defaults to false and receiverTypeHint to null, so a caller that passes
        /// only a provider gets both defaults.
        /// </summary>
        IGnssReceiver DetectReceiverType(IGnssDataProvider provider, bool leaveEnabled = false, string receiverTypeHint = null);
        /// <summary>
        /// Gives a list of results for the provider rather than one value, so a caller can look at
        /// more than one outcome for the same source.
        /// </summary>
        IList<DetectionResult> GetDetectionResults(IGnssDataProvider dataProvider);
    }
}
