/*
 * Exercises the location driver and virtual port configurators against a native library that
 * answers their device queries from a windevices.state file in the current directory. Each test
 * writes that file into a fresh temporary directory through StateIn. StateIn also switches the
 * current directory there and returns the previous one, which the finally block restores. The
 * state lines list devices, ports and groups. The tests then set a configuration, read it back and
 * check the status. Some build the configurators directly; others take them from a started app
 * module, with a simulated receiver connected through SerialSimulator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using Geode.Core.IoC;
using Geode.Core.Model;
using Geode.WPF;
using Geode.WPF.ViewModel;
using GARRINIX.Devices;
using HemisphereSimulator;
using LorroMex;
using LorroMex.Logging;
using Xunit;
using static Tests.Garrinix.ReceiverTests;

namespace Tests.App
{
    /// <summary>
    /// The drivers' configuration through the app's configurators and their IOCTLs, answered by
    /// the native stand-in (stubs/WinDevices), which .NET loads as setupapi.dll.so and
    /// kernel32.dll.so and which keeps its state in the current directory.
    /// </summary>
    public class DriverTests
    {
        /// <summary>
        /// The simulated receiver as if on a serial port, as the device manager connects one.
        /// </summary>
        private sealed class SerialSimulator : ISerialGnssDataProvider
        {
            private readonly SimulatedHemisphereReceiver _sim;

            public SerialSimulator(SimulatedHemisphereReceiver sim, string portName)
            {
                _sim = sim;
                PortName = portName;
            }

            /// <summary>
            /// Each event accessor forwards the subscription straight to the simulator, so removing
            /// a handler here removes it there; the wrapper keeps no handler list of its own.
            /// </summary>
            public event EventHandler<GnssDataReceivedEventArgs> DataReceived { add => _sim.DataReceived += value; remove => _sim.DataReceived -= value; }
            public event EventHandler<GnssDeviceErrorEventArgs> Error { add => _sim.Error += value; remove => _sim.Error -= value; }
            public event EventHandler<bool> IsEnabledChanged { add => _sim.IsEnabledChanged += value; remove => _sim.IsEnabledChanged -= value; }
            public event EventHandler PulseReceived { add => _sim.PulseReceived += value; remove => _sim.PulseReceived -= value; }
            public string PortName { get; }
            /// <summary>
            /// Fixed rate; the screen test expects 115200 in the driver source it shows, matching
            /// this value.
            /// </summary>
            public int BaudRate => 115200;
            public bool IsEnabled => _sim.IsEnabled;
            public void Enable() => _sim.Enable();
            public void Disable() => _sim.Disable();
            public void SendCommand(byte[] data) => _sim.SendCommand(data);
            public void SendCommand(string text) => _sim.SendCommand(text);
        }

        /// <summary>
        /// One state record with fields instance 1, a class GUID, hardware id Root\GeodeGnss, '-'
        /// for both property key and value, then the INF; the trailing newline ends the record.
        /// </summary>
        private const string LocationDriver = "device 1 {5175d334-c371-4806-b3ba-71fd53c9258d} Root\\GeodeGnss - - geodegnss.inf\n";

        /// <summary>
        /// Writes the state file and makes dir the current directory, because the native library
        /// reads windevices.state from there. The caller must pass the returned directory back to
        /// Directory.SetCurrentDirectory in a finally, or later tests keep running in this
        /// temporary directory.
        /// </summary>
        private static string StateIn(string dir, string state = LocationDriver)
        {
            File.WriteAllText(Path.Combine(dir, "windevices.state"), state);
            var previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            return previous;
        }

        [Fact]
        public void ConfigIsSetAndReadBack_AndStatusTellsWhetherTheSourceOpens()
        {
            // An empty file serves as the driver's source, so opening it succeeds once the
            // configured path names it directly.
            var dir = Directory.CreateTempSubdirectory("geode-gnss-").FullName;
            var source = Path.Combine(dir, "ttyGNSS0");
            File.WriteAllText(source, string.Empty);
            var previous = StateIn(dir);
            try
            {
                var logger = new DebugLogger();
                var configurator = new LocationDriverConfigurator(new GnssReceiverHost(null, logger), new VirtualPortDriverConfigurator(logger), new AppSettings(), logger);
                // Present because the default state lists the location driver device.
                Assert.True(configurator.IsPresent());

                var guid = System.Guid.NewGuid();
                // Every field gets a non-default value, so the round trip shows each is stored and
                // returned separately; the path carries the \\.\ device prefix.
                configurator.SetConfig(new LocationDriverConfiguration
                {
                    PortName = @"\\.\" + source, BaudRate = 38400, Parity = Parity.Even, DataBits = 7,
                    StopBits = StopBits.OnePointFive, UseVirtualPort = true, VirtualPortGuid = guid,
                });
                var config = configurator.GetConfig();
                Assert.Equal((@"\\.\" + source, 38400, Parity.Even, 7, StopBits.OnePointFive, true, guid),
                    (config.PortName, config.BaudRate, config.Parity, config.DataBits, config.StopBits, config.UseVirtualPort, config.VirtualPortGuid));

                // A virtual source must be the port host's interface, which is not installed.
                Assert.Equal(LocationDriverError.SourceOpenFailed, configurator.GetStatus().Error);
                // With the virtual port off the driver opens the temporary file itself, which
                // exists, so the status turns active with no error.
                config.UseVirtualPort = false;
                configurator.SetConfig(config);
                var status = configurator.GetStatus();
                Assert.True(status.Active);
                Assert.Equal(LocationDriverError.None, status.Error);

                // Disabling clears the port name, and an empty port name reads back as inactive.
                configurator.DisableLocation();
                Assert.Equal(string.Empty, configurator.GetConfig().PortName);
                Assert.False(configurator.GetStatus().Active);
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }

        [Fact]
        public void ConnectedReceiverConfiguresTheDriver_WhoseErrorsTheMonitorReports_AndTheScreenTurnsItOff()
        {
            // Only the default state is written; the app module's platform is rooted in the same
            // directory.
            var dir = Directory.CreateTempSubdirectory("geode-gnss-").FullName;
            var previous = StateIn(dir);
            var sim = new SimulatedHemisphereReceiver();
            try
            {
                using (var module = AppTests.Start(new AppTests.Platform(dir)))
                {
                    var configurator = module.Get<LocationDriverConfigurator>();
                    // ErrorOccurred can be raised on another thread, so errors go into a
                    // BlockingCollection that the test takes from with a timeout.
                    var errors = new BlockingCollection<LocationDriverError>();
                    configurator.ErrorOccurred += (_, e) => errors.Add(e.Error);

                    // A port this machine does not have, so the driver cannot open its source.
                    Assert.NotNull(module.Get<IGnssReceiverHost>().DetectReceiverType(new SerialSimulator(sim, "COM77"), true));
                    // Copies the detected receiver's port into the driver configuration, prefixed
                    // with \\.\, after which the driver fails to open COM77.
                    configurator.ConfigureForCurrentDevice(true);

                    Assert.Equal(@"\\.\COM77", configurator.GetConfig().PortName);
                    // Allows up to 30 seconds for the driver's failure to be reported through
                    // ErrorOccurred.
                    Assert.True(errors.TryTake(out var error, TimeSpan.FromSeconds(30)));
                    Assert.Equal(LocationDriverError.SourceOpenFailed, error);

                    // The OS location screen shows the driver's source and error, and turns it off.
                    var screen = (OSLocationSettingsViewModel)module.Get(typeof(OSLocationSettingsViewModel));
                    // Refresh reads the source and status from the driver; the source is the port
                    // name, '@' and the baud rate.
                    screen.Refresh();
                    Assert.Equal(@"\\.\COM77 @ 115200", screen.Source);
                    Assert.StartsWith("Error: SourceOpenFailed", screen.Status);
                    // The command's effect is polled for rather than checked at once, then the
                    // saved settings are loaded to confirm the driver was recorded as disabled.
                    screen.DisableCommand.Execute(null);
                    WaitUntil(() => configurator.GetConfig().PortName == string.Empty);
                    Assert.False(AppSettings.Load(module.Get<IStorageManager>()).EnableLocationDriver);
                }
            }
            finally
            {
                // Runs after the module's using block has ended, and also when an assertion fails.
                sim.Dispose();
                Directory.SetCurrentDirectory(previous);
            }
        }

        [Fact]
        public void VirtualPortsOfTheGeodeGroupAreListedAndTheirEditsSaved()
        {
            var dir = Directory.CreateTempSubdirectory("geode-ports-").FullName;
            var group = VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid;
            var port = Guid.NewGuid();
            // Three devices, two virtual ports differing only in their GUID property plus the port
            // host, and a port line that puts only the first port in the Geode group with flag 1;
            // the asserted COM index 3 matches that port's instance number.
            var previous = StateIn(dir,
                "device 3 {4d36e978-e325-11ce-bfc1-08002be10318} Root\\VirtualPort {168a8fe0-2a1e-426d-8d9f-bb1894cf8c31}/2 {" + port + "} VirtualPort.inf\n" +
                "device 4 {4d36e97d-e325-11ce-bfc1-08002be10318} Root\\VirtualPortHost - - VirtualPortHost.inf\n" +
                "device 5 {4d36e978-e325-11ce-bfc1-08002be10318} Root\\VirtualPort {168a8fe0-2a1e-426d-8d9f-bb1894cf8c31}/2 {" + Guid.NewGuid() + "} VirtualPort.inf\n" +
                "port {" + port + "} {" + group + "} 1\n");
            try
            {
                var configurator = new VirtualPortDriverConfigurator(new DebugLogger());

                // Only the first port is in the group, while GetAllPorts counts both virtual port
                // devices but not the host.
                var listed = Assert.Single(configurator.GetPortsInGroup(group));
                Assert.Equal((port, 3, true), (listed.Guid, listed.ComIndex, listed.Config.Writable));
                Assert.Equal(2, configurator.GetAllPorts().Length);

                var deleted = new List<VirtualPortConfigViewModel>();
                // The delete callback is the list's Add, so a delete request shows up as the row
                // itself in the list.
                var row = VirtualPortConfigViewModel.FromPortInfo(listed, deleted.Add);
                // Forces a collection and runs finalizers before the command runs, so the delete
                // callback must still be reachable through the row after a GC.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                row.DeleteCommand.Execute(null);
                Assert.Same(row, Assert.Single(deleted));
                // Editing Writable marks the row changed; Save writes it through the configurator
                // and clears HasChanges, and a fresh GetPortConfig reads the new value back.
                row.Writable = false;
                Assert.True(row.HasChanges);
                row.Save(configurator);
                Assert.False(row.HasChanges);
                Assert.False(configurator.GetPortConfig(port).Writable);
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }

        [Fact]
        public void TheGeodeGroupsComPortIsSetAndReadBack_AndAGroupWithoutOneReadsBackWithNone()
        {
            var dir = Directory.CreateTempSubdirectory("geode-ports-").FullName;
            var group = VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid;
            // Only the port host is installed; group settings are stored without any port device.
            var previous = StateIn(dir, "device 4 {4d36e97d-e325-11ce-bfc1-08002be10318} Root\\VirtualPortHost - - VirtualPortHost.inf\n");
            try
            {
                var configurator = new VirtualPortDriverConfigurator(new DebugLogger());
                // ComIndex is a nullable int, set to 7 here and then to null to show that a group
                // without a COM port reads back as null, not as 7.
                configurator.SetGroupConfig(group, new PortGroupConfig { BaudRate = 115200, ComIndex = 7, Name = "Geode" });
                var config = configurator.GetGroupConfig(group);
                Assert.Equal((115200, (int?)7, "Geode"), (config.BaudRate, config.ComIndex, config.Name));

                config.ComIndex = null;
                configurator.SetGroupConfig(group, config);
                Assert.Null(configurator.GetGroupConfig(group).ComIndex);
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }
    }
}
