/*
 * Tests of the Bluetooth firmware page run the app's device manager against a simulated receiver
 * and a local hardware-info server. Each test builds a Connection, which starts the app module
 * with its own temporary directory, sets developer mode and the service URL, opens a serial
 * connection and takes configuration 11. The tests then refresh the page or open the configuration
 * screen and push a firmware file through the picker. They check the page's parameters, progress
 * events, notifications and the simulated module's image, version and settings.
 * ModuleAnsweringInPieces is used alone, to feed a split reply to the module-command helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Geode.Core.IoC;
using Geode.Core.Model;
using Geode.Core.ViewModel;
using Geode.WPF;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Geode.BluetoothFirmware;
using GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using GARRINIX.Devices.Geode.BluetoothFirmware.Installer;
using GARRINIX.Devices.Hemisphere;
using HardwareInfoService;
using HemisphereSimulator;
using LorroMex;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Xunit;
using static Tests.Garrinix.ReceiverTests;

namespace Tests.App
{
    /// <summary>
    /// The Bluetooth firmware page (receiver configuration 11) as the device manager wires it in
    /// developer mode, with the simulated receiver connected and the hardware-info stand-in.
    /// </summary>
    public class FirmwareTests
    {
        // The hardware info of the simulated receiver, by the serial number its $JI reports.
        private static readonly HardwarePart Unit = new HardwarePart { Esn = "6510-1234-5678", PartDescription = "Geode GNS3 Single-Frequency Receiver", PartNumber = "GNS3S-001", SerialNumber = "1234-5678" };

        /// <summary>
        /// The receiver connected through the app's device manager, its firmware page and the
        /// parts of the page the view shows.
        /// </summary>
        private sealed class Connection : IDisposable
        {
            /// <summary>
            /// The app module started for this connection; Dispose releases it after the simulator.
            /// </summary>
            private readonly MainModule _module;

            public Connection(SimulatedHemisphereReceiver sim, HardwareInfoServer service)
            {
                Sim = sim;
                // Each connection starts the app on a fresh temporary directory, so nothing
                // written by an earlier connection in the same test is read back here.
                _module = AppTests.Start(new AppTests.Platform(Directory.CreateTempSubdirectory("geode-firmware-").FullName, new AppTests.SimulatorPort(sim), true));
                var settings = _module.Get<AppSettings>();
                // The settings are changed after Start but before OpenConnection, so the
                // connection opened below already sees developer mode and a service URL built from
                // the local server's actual port.
                settings.EnableLocationDriver = false;
                settings.IsDeveloperMode = true;
                settings.HardwareInfoServiceUrl = $"http://127.0.0.1:{service.Port}/hardware/";

                var manager = _module.Get<IDeviceManager>();
                // Asserting non-null stops the test at once if the connection could not be opened,
                // before ReceiverHost.Current is read.
                Assert.NotNull(manager.OpenConnection(new SerialConnectedDevice("COM7", null, null, new DebugLogger())));
                // Assert.IsType both checks and casts; if the device manager set up any other
                // receiver type, the test fails here.
                Receiver = Assert.IsType<HemisphereReceiver>(manager.ReceiverHost.Current);
                Page = Assert.IsType<FirmwareUpdateConfiguration>(Receiver.GetConfiguration(11));
            }

            /// <summary>
            /// The cast gives access to the test platform's view host, whose Picker and
            /// Notifications the tests read.
            /// </summary>
            public AppTests.ViewHost Host => (AppTests.ViewHost)_module.Get<IViewHost>();
            public SimulatedHemisphereReceiver Sim { get; }
            public HemisphereReceiver Receiver { get; }
            public FirmwareUpdateConfiguration Page { get; }
            /// <summary>
            /// These properties search Page.Parameters on every read, so they reflect the page as
            /// it was last read, for example the version after an update.
            /// </summary>
            public string Version => Page.Parameters.OfType<DisplayTextConfigurationParameter>().First(p => p.DisplayName == "Current Firmware Version").DisplayText;
            /// <summary>
            /// The USB hint is found as the first display-text parameter with an empty display
            /// name.
            /// </summary>
            public DisplayTextConfigurationParameter ConnectViaUsb => Page.Parameters.OfType<DisplayTextConfigurationParameter>().First(p => p.DisplayName == string.Empty);
            public ButtonConfigurationParameter UpdateFromFile => Page.Parameters.OfType<ButtonConfigurationParameter>().First(p => p.Label == "Update firmware from file");
            /// <summary>
            /// Single throws if the page has no progress parameter or more than one.
            /// </summary>
            public ProgressConfigurationParameter Progress => Page.Parameters.OfType<ProgressConfigurationParameter>().Single();

            /// <summary>
            /// As the configuration screen does when the page is opened; waits until it is done.
            /// </summary>
            public void Refresh()
            {
                Page.Refresh(Receiver);
                // Page.IsEnabled is the sign that the refresh has finished. WaitUntil comes from
                // the static import of ReceiverTests.
                WaitUntil(() => Page.IsEnabled);
            }

            /// <summary>
            /// The configuration screen as the menu shows it, once it has read the pages.
            /// </summary>
            public ConfigurationViewModel OpenScreen()
            {
                var screen = (ConfigurationViewModel)_module.Get(typeof(ConfigurationViewModel));
                // Resolving the screen starts its reading of the pages. Waiting on both conditions
                // makes sure the screen is idle and the firmware page is usable before the test
                // presses anything.
                WaitUntil(() => !screen.IsBusy && Page.IsEnabled);
                return screen;
            }

            /// <summary>
            /// Presses "Update firmware from file" on the screen and picks the file, as the file
            /// picker's view does once shown; waits until the page has been read again after it.
            /// </summary>
            public void PickAndUpdate(ConfigurationViewModel screen, string path)
            {
                // Clearing the picker first means the wait below only ends on the picker shown by
                // this press, not on one left from an earlier call.
                Host.Picker = null;
                screen.ButtonCommand.Execute(UpdateFromFile);
                WaitUntil(() => Host.Picker != null);
                Host.Picker.Pick(path);
                // A flash plus a re-read of the page takes longer than a plain refresh, so this
                // wait passes the larger limit of 90.
                WaitUntil(() => !screen.IsBusy && Page.IsEnabled, 90);
            }

            public void Dispose()
            {
                Sim.Dispose();
                _module.Dispose();
            }
        }

        /// <summary>
        /// A link to the Bluetooth module whose answer to any command is one setting line that
        /// comes in two reads: its key first, the rest of the line half a second later.
        /// </summary>
        private sealed class ModuleAnsweringInPieces : IGnssDataProvider
        {
            /// <summary>
            /// The interface requires these events, but only DataReceived is ever raised.
            /// </summary>
            public event EventHandler<GnssDataReceivedEventArgs> DataReceived;
            public event EventHandler<GnssDeviceErrorEventArgs> Error;
            public event EventHandler<bool> IsEnabledChanged;
            public event EventHandler PulseReceived;

            public bool IsEnabled => true;

            public void Enable()
            {
            }

            public void Disable()
            {
            }

            public void SendCommand(string text) => SendCommand(Encoding.ASCII.GetBytes(text));

            public void SendCommand(byte[] data)
            {
                // Every command gets the same answer on a background task, whatever its text. The
                // line arrives as "AccModelNumber = GN", then 500 ms later "S3S\r\n", so the full
                // "AccModelNumber = GNS3S" only exists once both reads are joined.
                Task.Run(async () =>
                {
                    Answer("AccModelNumber = GN");
                    await Task.Delay(500);
                    Answer("S3S\r\n");
                });
            }

            private void Answer(string text) => DataReceived?.Invoke(this, new GnssDataReceivedEventArgs(Encoding.ASCII.GetBytes(text), TimeSpan.Zero));
        }

        private static string MakeFirmwareFile(string name, byte[] contents)
        {
            // Each file goes into its own new temporary directory so it keeps exactly the given
            // name. The tests use the name to carry the hardware and version, for example
            // "Geode-BT53H-2.2.0.bin".
            var path = Path.Combine(Directory.CreateTempSubdirectory("geode-firmware-file-").FullName, name);
            File.WriteAllBytes(path, contents);
            return path;
        }

        [Fact]
        public void Page_ShowsTheInstalledVersion_AndOffersTheUpdateFromFileOnlyOverUsb()
        {
            // The server is created with port 0; Connection reads the real port back from
            // service.Port when it builds the URL.
            using (var service = new HardwareInfoServer(0, new[] { Unit }))
            {
                // With ThisPort set to "PORTU" the page offers the file update and hides the USB
                // hint. The default simulator below gets the opposite, as on a Bluetooth link.
                using (var usb = new Connection(new SimulatedHemisphereReceiver { ThisPort = "PORTU" }, service))
                {
                    usb.Refresh();
                    Assert.Equal("2.1.0", usb.Version);
                    Assert.True(usb.UpdateFromFile.IsVisible);
                    Assert.False(usb.ConnectViaUsb.IsVisible);
                }

                using (var bluetooth = new Connection(new SimulatedHemisphereReceiver(), service))
                {
                    bluetooth.Refresh();
                    Assert.Equal("2.1.0", bluetooth.Version);
                    Assert.False(bluetooth.UpdateFromFile.IsVisible);
                    Assert.True(bluetooth.ConnectViaUsb.IsVisible);
                }
            }

            // An unconfigured module on a receiver the service has no part for: the lookup finds
            // nothing (404), and the page still shows what the module told.
            using (var service = new HardwareInfoServer(0, new HardwarePart[0]))
            using (var unknown = new Connection(new SimulatedHemisphereReceiver { ThisPort = "PORTU" }, service))
            {
                // The module settings are changed after connecting but before Refresh, so the page
                // reads the default model and serial.
                unknown.Sim.BluetoothModule.Config["MODEL"] = InstalledFirmwareBase.DefaultModelNumber;
                unknown.Sim.BluetoothModule.Config["SERIAL"] = InstalledFirmwareBase.DefaultSerialNumber;
                unknown.Refresh();
                Assert.Equal("2.1.0", unknown.Version);
                Assert.True(unknown.UpdateFromFile.IsVisible);
            }
        }

        [Fact]
        public void UpdateFromFile_SendsItOverYModem_ThenTheModuleRunsIt_AndIsConfiguredFromTheHardwareInfo_TwiceInARow()
        {
            // The bytes are i*7 cut to a byte (i = 37 gives 259, stored as 3), so the image is not
            // uniform and a misplaced block shows in the comparison.
            var image = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            var path = MakeFirmwareFile("Geode-BT53H-2.2.0.bin", image);
            using (var service = new HardwareInfoServer(0, new[] { Unit }))
            using (var usb = new Connection(new SimulatedHemisphereReceiver { ThisPort = "PORTU" }, service))
            {
                // A module whose configuration was lost: the model and serial number come from
                // the hardware info of the receiver's serial.
                var module = usb.Sim.BluetoothModule;
                module.Config["MODEL"] = InstalledFirmwareBase.DefaultModelNumber;
                module.Config["SERIAL"] = InstalledFirmwareBase.DefaultSerialNumber;
                var screen = usb.OpenScreen();
                var progress = new List<double>();
                Exception error = null;
                // The handlers are attached after OpenScreen, so only progress from the updates is
                // recorded.
                usb.Progress.ProgressChanged += (_, e) => progress.Add(e.ProgressPercent);
                usb.Progress.ProgressError += (_, e) => error = e.Exception;

                usb.PickAndUpdate(screen, path);

                Assert.Null(error);
                Assert.StartsWith("Firmware update complete.", usb.Progress.Status);
                // The update reports progress five times, and the last report must equal 100 to
                // three decimal places.
                Assert.Equal(5, progress.Count);
                Assert.Equal(100, progress.Last(), 3);
                Assert.Equal(image, module.Image);
                Assert.Equal(new Version(2, 2, 0), module.Version);
                // The expected values match Unit's SerialNumber and the start of its PartNumber,
                // so they can only have come from the hardware-info lookup.
                Assert.Equal("GNS3S", module.Config["MODEL"]);
                Assert.Equal("1234-5678", module.Config["SERIAL"]);

                // The bridge is gone: the page, read again, shows the new version from the receiver.
                Assert.Equal("2.2.0", usb.Version);

                // A second update without opening the page again.
                usb.PickAndUpdate(screen, MakeFirmwareFile("Geode-BT53H-2.3.0.bin", image));
                // The error handler is still attached from the first run, so a failure in the
                // second run would set it here.
                Assert.Null(error);
                Assert.Equal("2.3.0", usb.Version);
            }
        }

        [Fact]
        public void UpdateFromFile_OnAModuleThatLosesItsNewConfiguration_IsReportedAsFailed()
        {
            var path = MakeFirmwareFile("Geode-BT53H-2.2.0.bin", new byte[3000]);
            using (var service = new HardwareInfoServer(0, new[] { Unit }))
            using (var usb = new Connection(new SimulatedHemisphereReceiver { ThisPort = "PORTU" }, service))
            {
                var module = usb.Sim.BluetoothModule;
                module.Config["MODEL"] = InstalledFirmwareBase.DefaultModelNumber;
                module.Config["SERIAL"] = InstalledFirmwareBase.DefaultSerialNumber;
                // With config writes dropped, the settings written after flashing are lost. The
                // version still changing to 2.2.0 shows that the failure came after the image was
                // installed.
                module.KeepsCfgWrites = false;
                var screen = usb.OpenScreen();
                Exception error = null;
                usb.Progress.ProgressError += (_, e) => error = e.Exception;

                usb.PickAndUpdate(screen, path);

                Assert.Equal(new Version(2, 2, 0), module.Version);
                Assert.NotNull(error);
                Assert.Equal("Failed to upgrade firmware", usb.Progress.Status);
            }
        }

        [Fact]
        public void AModuleSettingLineArrivingInPieces_IsTakenWhole()
        {
            // The reply is keyed by the prefix passed in, trailing space included. Its value must
            // be the whole line joined from both reads, not just the first piece.
            var reply = new ModuleAnsweringInPieces().SendCommandToBluetoothModuleAsync(new DebugLogger(), "at+ab config\r\n", null, "AccModelNumber ").GetAwaiter().GetResult();
            Assert.Equal("AccModelNumber = GNS3S", reply["AccModelNumber "]);
        }

        [Fact]
        public void UpdateFromFile_OnVersion1Firmware_GoesThroughTheAtAbBootloaderAndConfiguration()
        {
            var path = MakeFirmwareFile("Geode-BT53H-1.2.0.bin", new byte[3000]);
            using (var service = new HardwareInfoServer(0, new[] { Unit }))
            using (var usb = new Connection(new SimulatedHemisphereReceiver { ThisPort = "PORTU" }, service))
            {
                // Version 1 keeps its identity in AT+AB settings, here still the maker's.
                var module = usb.Sim.BluetoothModule;
                // A 1.x version sends the update down the version 1 path; SERIAL is left as the
                // simulator has it.
                module.Version = new Version(1, 1, 8);
                module.Config["MODEL"] = InstalledFirmwareBase.DefaultModelNumber;
                var screen = usb.OpenScreen();
                Exception error = null;
                usb.Progress.ProgressError += (_, e) => error = e.Exception;

                usb.PickAndUpdate(screen, path);

                Assert.Null(error);
                Assert.Equal(new Version(1, 2, 0), module.Version);
                // The device name is "Geode " followed by the receiver's serial from the hardware
                // info.
                Assert.Equal("Geode 1234-5678", module.Config["DeviceName"]);
                Assert.Equal("GNS3S", module.Config["AccModelNumber"]);
                Assert.Equal("1234-5678", module.Config["AccSerialNumber"]);
                // The version written to the module comes from the file name, 1.2.0.
                Assert.Equal("1.2.0", module.Config["iAP2FirmwareVersion"]);
            }
        }

        [Fact]
        public void UpdateFromFile_RefusesAFileItCannotName_AndOneForOtherHardware_TellingTheUserWhy()
        {
            using (var service = new HardwareInfoServer(0, new[] { Unit }))
            using (var usb = new Connection(new SimulatedHemisphereReceiver { ThisPort = "PORTU" }, service))
            {
                var screen = usb.OpenScreen();
                // ProgressStarted is counted to tell a file refused at the picker from one refused
                // once the update has begun.
                var started = 0;
                Exception error = null;
                usb.Progress.ProgressStarted += (_, e) => started++;
                usb.Progress.ProgressError += (_, e) => error = e.Exception;

                // A name that tells no hardware or version: the picker warns, nothing starts.
                usb.PickAndUpdate(screen, MakeFirmwareFile("firmware.bin", new byte[100]));
                // A name the picker cannot read produces the warning notification and no progress
                // start.
                Assert.Contains(usb.Host.Notifications, n => n.Title == "Invalid firmware file");
                Assert.Equal(0, started);

                // Version 1 firmware for the BT53I, while the module is a BT53H.
                usb.PickAndUpdate(screen, MakeFirmwareFile("Geode-BT53I-1.9.0.bin", new byte[100]));
                // This file passes the name check and starts, then fails with an
                // IncompatibleFirmwareException as the inner exception.
                Assert.Equal(1, started);
                Assert.IsType<IncompatibleFirmwareException>(error.InnerException);
                Assert.Contains(usb.Host.Notifications, n => n.Severity == NotificationSeverity.Error && n.Message == "This firmware is incompatible with your Geode.");
                // Nothing was written: no image, the version is still 2.1.0, and the receiver is
                // enabled again afterwards.
                Assert.Null(usb.Sim.BluetoothModule.Image);
                Assert.Equal(new Version(2, 1, 0), usb.Sim.BluetoothModule.Version);
                Assert.True(usb.Receiver.IsEnabled);
            }
        }
    }
}
