/*
 * Exercises the Devices screen through the app's device manager. The Bluetooth test writes a state
 * file, points BLUETOOTH_STATE at it, and checks how each line's third field goes from 0 to 1 on
 * pairing and back on unpairing. The serial test uses a simulator that starts silent, then
 * answers. The constructor and Dispose attach and detach a notification handler and reset the
 * variable around each test instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Geode.Core.IoC;
using Geode.Core.ViewModel;
using Geode.WPF;
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using HemisphereSimulator;
using LorroMex;
using Mvvm.Core.Notification;
using Xunit;

namespace Tests.App
{
    /// <summary>
    /// The devices screen through the app's device manager: Bluetooth devices put in range in the
    /// 32feet stand-in's state file, and a serial device on the simulated receiver.
    /// </summary>
    public class DevicesTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder, which holds the Bluetooth state file
        /// and the app's files.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("geode-devices-").FullName;
        private readonly List<NotificationRequest> _notifications = new List<NotificationRequest>();

        public DevicesTests()
        {
            NotificationHub.NotificationSent += OnNotificationSent;
        }

        public void Dispose()
        {
            NotificationHub.NotificationSent -= OnNotificationSent;
            // Cleared so that tests run later do not read this instance's state file.
            Environment.SetEnvironmentVariable("BLUETOOTH_STATE", null);
        }

        private void OnNotificationSent(object sender, NotificationRequest notification)
        {
            // Additions are made under a lock on the list.
            lock (_notifications)
                _notifications.Add(notification);
        }

        private MainModule Start(SimulatedHemisphereReceiver sim = null)
        {
            // Without a simulator no serial port is given to the app.
            return AppTests.Start(new AppTests.Platform(_root, sim == null ? null : new AppTests.SimulatorPort(sim)));
        }

        [Fact]
        public async Task SearchFindsTheBluetoothDevicesInRange_ConnectPairsOnlyWithTheDevicesPin_AndUnpairDropsIt()
        {
            var state = Path.Combine(_root, "bluetooth.state");
            // The second device's PIN, 9876, is not among the PINs the device manager tries, so it
            // never pairs.
            File.WriteAllLines(state, new[] { "00A0C9112233 1234 0 0 Survey Receiver", "00A0C9445566 9876 0 0 Other Receiver" });
            Environment.SetEnvironmentVariable("BLUETOOTH_STATE", state);
            using (var module = Start())
            {
                var screen = (DevicesViewModel)module.Get(typeof(DevicesViewModel));
                await screen.Search();
                var survey = screen.Devices.Single(d => d.DeviceName == "Survey Receiver");
                var other = screen.Devices.Single(d => d.DeviceName == "Other Receiver");
                Assert.False(screen.IsSearching);
                // A Bluetooth device can be unpaired; the serial device below cannot.
                Assert.True(screen.UnpairCommand.CanExecute(survey));

                // The device manager tries 0000, 1234, 1111 and no PIN: the first device takes its
                // own, the other none. (Its port is then looked up through WMI, which does not run
                // here, so connecting it ends in an error too.)
                await screen.Connect(survey);
                await screen.Connect(other);
                // Only the first device's line changes, its third field now 1.
                Assert.Equal(new[] { "00A0C9112233 1234 1 0 Survey Receiver", "00A0C9445566 9876 0 0 Other Receiver" }, File.ReadAllLines(state));
                Assert.Contains(_notifications, n => n.Title == "Connection Failed" && n.Message == "Device was not paired");

                await screen.Unpair(survey);
                Assert.False(survey.IsAuthenticated);
                // Unpairing sets the first device's third field back to 0.
                Assert.Equal("00A0C9112233 1234 0 0 Survey Receiver", File.ReadAllLines(state)[0]);
            }
        }

        [Fact]
        public async Task ConnectMakesTheSerialDevicesReceiverCurrent_AndOneThatDoesNotAnswerIsToldAndLeavesNone()
        {
            // Silent at first, so the first connect gets no answer.
            var sim = new SimulatedHemisphereReceiver { Silent = true };
            try
            {
                using (var module = Start(sim))
                {
                    var screen = (DevicesViewModel)module.Get(typeof(DevicesViewModel));
                    var host = module.Get<IGnssReceiverHost>();
                    var device = new ConnectedDeviceViewModel(new SerialConnectedDevice("COM5", null, null, new DebugLogger()));
                    Assert.False(screen.UnpairCommand.CanExecute(device));

                    await screen.Connect(device);
                    // The failed connect leaves no current receiver.
                    Assert.Null(host.Current);
                    Assert.Contains(_notifications, n => n.Title == "Connection Failed" && n.Severity == NotificationSeverity.Error);

                    sim.Silent = false;
                    // The same device view model is connected again once the simulator answers.
                    await screen.Connect(device);
                    Assert.IsType<HemisphereReceiver>(host.Current);
                    // The current receiver reads from the serial port of the device that was
                    // connected.
                    Assert.Equal("COM5", ((ISerialGnssDataProvider)host.Current.DataProvider).PortName);
                }
            }
            finally
            {
                sim.Dispose();
            }
        }
    }
}
