/*
 * Handles version 1 Bluetooth module firmware by bridging the receiver to the module and
 * exchanging at+ab configuration commands. Reads go through GetAtAbConfigAsync with the key
 * constants below and writes through SetAtAbConfig. Every bridged operation here removes the
 * bridge in a finally block, so cleanup runs even when a step throws. The connected port, needed
 * for each bridge setup, is queried once and cached. ReconfigureAsync writes the full
 * configuration set, and IsConfiguredAsync checks the subset that marks a module as configured.
 */
using System;
using System.Threading.Tasks;
using LorroMex;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Hemisphere.JSI;

namespace GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware
{
    public class InstalledFirmwareV1 : InstalledFirmwareBase
    {
        /// <summary>
        /// Each key ends in a space; the same constants are used both to request values and to look
        /// them up in the response, so the space is part of the key.
        /// </summary>
        private const string DeviceNameConfigKey = "DeviceName ";
        /// <summary>
        /// The two accepted product plan values: IsConfiguredAsync accepts either one, while
        /// ConfigureAsync always writes the second.
        /// </summary>
        private const string Gns2ProductPlanUid = "<GNS2_PRODUCT_PLAN_UID>";
        private const string Gns3ProductPlanUid = "<GNS3_PRODUCT_PLAN_UID>";
        private const string HardwareTypeConfigKey = "HardwareType ";
        private const string ModelNumberConfigKey = "AccModelNumber ";
        private const string ProductPlanConfigKey = "iAP2ProductPlanUID ";
        private const string SerialNumberConfigKey = "AccSerialNumber ";
        /// <summary>
        /// Set by the first successful port query; a failed query leaves it null, so the next call
        /// asks again.
        /// </summary>
        private Port? _connectedPort;

        public InstalledFirmwareV1(GnssReceiver receiver, Version installedVersion, IGeodeHardwareInfoRetriever geodeInfoRetriever, ILogger logger) : base(receiver, geodeInfoRetriever, logger)
        {
            Version = installedVersion;
        }

        /// <summary>
        /// Static so it can be called with explicit values. The model is written to the receiver
        /// with a normal command before the bridge is set up. DisableSendCommand is then held true
        /// until the finally block, which also removes the bridge. The device name and the location
        /// info name both embed the serial number.
        /// </summary>
        public static async Task ConfigureAsync(GnssReceiver receiver, string modelNumber, string serialNumber, string versionNumber, Port connectedPort)
        {
            try
            {
                receiver.SendCommand(new ConfigCommand("MODEL", modelNumber));
                await receiver.SetupBluetoothModuleBridgeAsync(connectedPort);
                receiver.DisableSendCommand = true;

                await receiver.SetAtAbConfig($"DeviceName = Geode {serialNumber}");
                await receiver.SetAtAbConfig($"PIN = 0000");
                await receiver.SetAtAbConfig($"HostEvents = false");
                await receiver.SetAtAbConfig($"COD = 010000");
                await receiver.SetAtAbConfig($"DefaultAuth = 4");
                await receiver.SetAtAbConfig($"ProfileRole = c");
                await receiver.SetAtAbConfig($"BLEModemMode = 2");
                await receiver.SetAtAbConfig($"EnableIAP = false");
                await receiver.SetAtAbConfig($"EnableIAP = true");
                await receiver.SetAtAbConfig($"iAPAppID = <IAP_APP_ID>");
                await receiver.SetAtAbConfig($"IAPAppIDStr = com.example.geodeconnect");
                await receiver.SetAtAbConfig($"iAPProtocolStrMain = com.example.geode");
                await receiver.SetAtAbConfig($"iAPProtocolStrAlt = com.example.geodealt");
                await receiver.SetAtAbConfig($"iAP2LocationInfoName = Geode {serialNumber}");
                await receiver.SetAtAbConfig($"AccName = Geode");
                await receiver.SetAtAbConfig($"AccManufacturer = Contoso Devices Inc.");
                await receiver.SetAtAbConfig($"AccModelNumber = {modelNumber}");
                await receiver.SetAtAbConfig($"AccSerialNumber = {serialNumber}");
                // Unlike the plain settings, this call waits for the module's
                // "autoreconnectsetupdone" reply before continuing.
                await receiver.SendCommandToBluetoothModuleAsync("at+ab AutoReconnectSetup 60 15\r\n", stopOnFirstMatch: "at-ab autoreconnectsetupdone");
                await receiver.SetAtAbConfig($"StreamingSerial = false");
                await receiver.SetAtAbConfig($"iAPAutoLaunchEnable = false");
                await receiver.SetAtAbConfig($"iAP2HardwareVersion = 28114-01");
                await receiver.SetAtAbConfig($"iAP2ProductPlanUID = {Gns3ProductPlanUid}");
                await receiver.SetAtAbConfig($"iAP2FirmwareVersion = {versionNumber}");
                // After the reset the method waits six seconds before the finally block removes
                // the bridge.
                receiver.SendCommand($"at+ab reset\r\n");
                await Task.Delay(6000);
            }
            finally
            {
                receiver.DisableSendCommand = false;
                await receiver.RemoveBluetoothModuleBridgeAsync();
            }
        }

        public override async Task EnterBootloaderAsync()
        {
            // Waits up to six seconds and stops at the first reply that matches either prompt
            // text.
            await Receiver.SendCommandToBluetoothModuleAsync("at+ab invalidateapplication\r\n", timeout: TimeSpan.FromSeconds(6),
                            stopOnFirstMatch: new[] { "Download Application Image", "Enter:" });
        }

        private Task<Port> GetConnectedPortAsync()
        {
            if (!_connectedPort.HasValue)
            {
                var command = HemisphereCommands.Jshow;
                var result = Receiver.SendCommand(command, true);
                if (result.CompletedSuccessfully)
                {
                    _connectedPort = command.ConnectedPort;
                }
            }

            if (!_connectedPort.HasValue)
            {
                throw new Exception("Failed to get connected port");
            }

            return Task.FromResult(_connectedPort.Value);
        }

        /// <summary>
        /// Reads the four keys, passing null for the timeout. Returns true only if the device name,
        /// model and serial are all present, non-empty and differ from the defaults, and the
        /// product plan equals one of the two accepted values. The port query runs inside the try,
        /// so if it throws the finally still removes the bridge. Exceptions are not caught and
        /// reach the caller.
        /// </summary>
        public override async Task<bool> IsConfiguredAsync()
        {
            bool isConfigured = false;
            try
            {
                await Receiver.SetupBluetoothModuleBridgeAsync(await GetConnectedPortAsync());
                var response = await Receiver.GetAtAbConfigAsync(null, DeviceNameConfigKey, ModelNumberConfigKey, SerialNumberConfigKey, ProductPlanConfigKey);
                if (response.TryGetValue(DeviceNameConfigKey, out var deviceName) &&
                    !string.IsNullOrEmpty(deviceName) && deviceName != DefaultDeviceName &&
                    response.TryGetValue(ModelNumberConfigKey, out var model) &&
                    !string.IsNullOrEmpty(model) && model != DefaultModelNumber &&
                    response.TryGetValue(SerialNumberConfigKey, out var serial) &&
                    !string.IsNullOrEmpty(serial) && serial != DefaultSerialNumber &&
                    response.TryGetValue(ProductPlanConfigKey, out var productPlanUid) &&
                    (productPlanUid == Gns2ProductPlanUid || productPlanUid == Gns3ProductPlanUid))
                {
                    isConfigured = true;
                }
            }
            finally
            {
                await Receiver.RemoveBluetoothModuleBridgeAsync();
            }

            return isConfigured;
        }

        /// <summary>
        /// Calls the base first, which does nothing, then returns early if hardware, model and
        /// serial are all already valid. Otherwise it reads the three keys with a five-second
        /// timeout and assigns only the fields that were invalid on entry, so a good value is never
        /// replaced. A model or serial read back as the default text is still stored and still
        /// counts as invalid.
        /// </summary>
        public override async Task PopulateInfoViaBluetoothBridgeAsync()
        {
            await base.PopulateInfoViaBluetoothBridgeAsync();

            var hardwareIsInvalid = Hardware == BluetoothHardwareVersion.Unknown;
            var modelNumberIsInvalid = !IsModelNumberValid();
            var serialNumberIsInvalid = !IsSerialNumberValid();
            if (!hardwareIsInvalid && !modelNumberIsInvalid && !serialNumberIsInvalid)
            {
                return;
            }

            await Receiver.SetupBluetoothModuleBridgeAsync(await GetConnectedPortAsync());
            try
            {
                Receiver.DisableSendCommand = true;
                var response = await Receiver.GetAtAbConfigAsync(TimeSpan.FromSeconds(5), HardwareTypeConfigKey, ModelNumberConfigKey, SerialNumberConfigKey);
                if (hardwareIsInvalid && response.TryGetValue(HardwareTypeConfigKey, out var value))
                {
                    // A hardware value that does not parse leaves Hardware as it was.
                    if (Enum.TryParse(value, out BluetoothHardwareVersion hardwareVersion))
                    {
                        Hardware = hardwareVersion;
                    }
                }

                if (modelNumberIsInvalid && response.TryGetValue(ModelNumberConfigKey, out value))
                {
                    ModelNumber = value;
                }

                if (serialNumberIsInvalid && response.TryGetValue(SerialNumberConfigKey, out value))
                {
                    SerialNumber = value;
                }
            }
            finally
            {
                Receiver.DisableSendCommand = false;
                await Receiver.RemoveBluetoothModuleBridgeAsync();
            }
        }

        public override async Task<bool> ReconfigureAsync()
        {
            await ConfigureAsync(Receiver, ModelNumber, SerialNumber, Version.ToString(3), await GetConnectedPortAsync());
            return true;
        }
    }
}
