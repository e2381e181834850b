/*
 * Runs the app's main module without WPF and checks what the app does with it. A test Platform
 * stands in for the WPF provider: it points every folder at a fresh temporary root, hands out one
 * serial port fed by a simulated Hemisphere receiver and, with views on, shows screens through a
 * ViewHost that records them. The tests resolve services and screens, run the menu commands, open
 * a device connection, and drive the location readout and the points screen from the simulator's
 * position. Anything saved to a root is read back by a second module opened on the same root. The
 * settings and the command-line parser are tested on their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Geode.Core;
using Geode.Core.IoC;
using Geode.Core.Model;
using Geode.Core.Services;
using Geode.Core.ViewModel;
using Geode.WPF;
using Geode.WPF.ViewModel;
using Geode.WPF.ViewModel.GeodeTroubleshooter;
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using HemisphereSimulator;
using LorroMex;
using LorroMex.Core.IO;
using LorroMex.IO.Ports;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Xunit;
using static Tests.Garrinix.ReceiverTests;

namespace Tests.App
{
    public class AppTests
    {
        /// <summary>
        /// Puts every folder under one root: for a root r, exports go to r/export and captured
        /// input to r/capture, which is why the export test expects the file at
        /// root/export/trip.json.
        /// </summary>
        internal sealed class Folders : ILocations
        {
            public Folders(string root) => LocalAppDataFolder = root;
            public string LocalAppDataFolder { get; }
            public string ExportFilesFolder => Path.Combine(LocalAppDataFolder, "export");
            public string CaptureInputDataFolder => Path.Combine(LocalAppDataFolder, "capture");
        }

        private sealed class Analytics : IAnalytics, IUserIdProvider
        {
            /// <summary>
            /// Static, so it counts the initializations of every instance in every test of the run;
            /// the test only checks that it is above zero, so the order in which tests run does not
            /// matter.
            /// </summary>
            public static int Initialized;
            public void Initialize() => Initialized++;
            public void TrackEvent(string name, System.Collections.Generic.IDictionary<string, string> properties = null) { }
            public string GetUserId() => "user";
        }

        private sealed class NoLocator : IViewModelLocator
        {
            /// <summary>
            /// Any request through this locator throws, so a test run without views fails at once
            /// if the module tries to create a screen.
            /// </summary>
            public GalaSoft.MvvmLight.ICleanup GetFromKernel(Type viewModelType, ViewContext context, bool newInstance = true, Func<GalaSoft.MvvmLight.ICleanup, ViewContext> onCreateAction = null) => throw new NotSupportedException();
        }

        private sealed class Ports : ISmartSerialPortProvider
        {
            private readonly ISerialPort _port;

            public Ports(ISerialPort port) => _port = port;

            /// <summary>
            /// Every port name gives the same port object, renamed to the name asked for, so the
            /// device test can see "COM5" come back; for a Platform made without a port this throws
            /// a NullReferenceException.
            /// </summary>
            public ISerialPort GetPort(string portName, bool allowVirtualization = true)
            {
                _port.PortName = portName;
                return _port;
            }
        }

        /// <summary>
        /// The simulated receiver behind a serial port.
        /// </summary>
        internal sealed class SimulatorPort : ISerialPort
        {
            private readonly SimulatedHemisphereReceiver _sim;
            private Action<byte[]> _callback;

            public SimulatorPort(SimulatedHemisphereReceiver sim)
            {
                _sim = sim;
                // Bytes reach the callback only after Enable has stored it; before that the
                // null-conditional call drops them. When the event carries no raw bytes, its
                // decoded text is sent as ASCII.
                _sim.DataReceived += (_, e) => _callback?.Invoke(e.Data ?? Encoding.ASCII.GetBytes(e.DecodedString));
            }

            public event EventHandler<SerialPortErrorReceivedEventArgs> ErrorReceived;
            public event EventHandler<SerialPortPinChangedEventArgs> PinChanged;
            public event EventHandler<SerialPortChangedEventArgs> PortChanged;
            /// <summary>
            /// True while any handler is subscribed to PortChanged; the device test reads it to see
            /// that the device manager has let go of the port.
            /// </summary>
            public bool Watched => PortChanged != null;
            public int BaudRate { get; set; }
            public bool BreakState => false;
            public bool CDHolding => false;
            /// <summary>
            /// The port counts as open exactly while the simulator is enabled.
            /// </summary>
            public bool IsOpen => _sim.IsEnabled;
            public string PortName { get; set; }

            public void Enable(Action<byte[]> callback)
            {
                // The callback is stored before the simulator starts, so the first data it
                // produces is not lost.
                _callback = callback;
                _sim.Enable();
                PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, false));
            }

            public void Disable()
            {
                _sim.Disable();
                PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, false));
            }

            public void Write(byte[] data) => _sim.SendCommand(data);
            public void Write(string text) => _sim.SendCommand(text);
            /// <summary>
            /// Appends CR LF, so each line reaches the simulator as one terminated command.
            /// </summary>
            public void WriteLine(string data) => _sim.SendCommand(data + "\r\n");
            /// <summary>
            /// Disposing also raises PortChanged through Disable.
            /// </summary>
            public void Dispose() => Disable();
        }

        /// <summary>
        /// Stands for the app's view host: keeps the view models of the screens shown, the file
        /// picker it is asked to show and the notifications.
        /// </summary>
        internal sealed class ViewHost : IViewHost
        {
            public readonly List<ViewModelBase> Shown = new List<ViewModelBase>();
            public readonly List<NotificationRequest> Notifications = new List<NotificationRequest>();
            public FilePickerMessage Picker;

            public void ShowView(ScreenRequest request, ViewModelBase viewModel)
            {
                Shown.Add(viewModel);
                // A request whose message is not a file picker gives null from the cast, and the
                // earlier picker is kept.
                Picker = request.Message as FilePickerMessage ?? Picker;
            }

            /// <summary>
            /// Does nothing, so Shown keeps every screen in the order it was shown; the menu test
            /// compares that order.
            /// </summary>
            public void HideView(ScreenRequest request) { }
            public void ShowNotification(NotificationRequest notification) => Notifications.Add(notification);
        }

        /// <summary>
        /// The platform services the WPF provider hands the main module, without WPF: the same
        /// registrations in Load, and the device manager resolved through the container. With
        /// views, the module's own locator shows screens through a ViewHost, as in the app.
        /// </summary>
        internal sealed class Platform : IGeodePlatformServices, ILoggerProvider
        {
            private readonly string _root;
            private readonly ISerialPort _port;
            private readonly bool _views;
            /// <summary>
            /// Set only in Load; DeviceManager reads it, so reading DeviceManager before Load
            /// throws a NullReferenceException.
            /// </summary>
            private IAppServiceContainer _ioc;

            public Platform(string root, ISerialPort port = null, bool views = false)
            {
                _root = root;
                _port = port;
                _views = views;
            }

            public void Load(IAppServiceRegistrar iocContainer)
            {
                _ioc = iocContainer;
                iocContainer.Register<IUserIdProvider, Analytics>(true);
                iocContainer.Register<IAnalytics, Analytics>(true);
                // The readout test asserts that the location view model comes out as this WPF
                // type.
                iocContainer.Register<LocationInfoViewModel, WpfLocationInfoViewModel>(false);
                // Only with views is there a ViewHost to resolve; the menu test casts the resolved
                // IViewHost to ViewHost and needs this registration.
                if (_views)
                    iocContainer.Register<IViewHost, ViewHost>(true);
            }

            public ILoggerProvider LogProvider => this;
            public IApplication App => this;
            public IViewModelLocator Locator => _views ? null : new NoLocator();
            /// <summary>
            /// Each read makes a new provider, but all of them hand out the one port given to the
            /// constructor.
            /// </summary>
            public ISmartSerialPortProvider SerialPortProvider => new Ports(_port);
            public ISocketProvider SocketProvider => new Geode.WPF.SocketProvider(new DebugLogger());
            public ILocations Locations => new Folders(_root);
            public IDeviceManager DeviceManager => _ioc.Get<DeviceManager>();

            /// <summary>
            /// Every logger, whatever the type or name asked for, is a new DebugLogger.
            /// </summary>
            public ILogger GetLogger(Type type) => new DebugLogger();
            public ILogger GetLogger(string name) => new DebugLogger();
            public Type GetLoggerType<T>() => typeof(DebugLogger);
            public Type GetLoggerType(Type requestingType) => typeof(DebugLogger);

            /// <summary>
            /// Both run the action at once on the calling thread, so work the app would hand to the
            /// UI thread finishes before the call returns and the tests need no dispatcher.
            /// </summary>
            public void InvokeOnUI(Action action) => action();
            public void BeginInvokeOnUI(Action action) => action();
            public bool IsAdmin => false;
            public bool RestartElevated(params string[] args) => false;
            public string Version => "1.0";
            public string Description => string.Empty;
            public string Company => string.Empty;
            public string Title => string.Empty;
            public string Product => string.Empty;
            public string Copyright => string.Empty;
        }

        /// <summary>
        /// The main module as App.Start builds it: after Initialize, the driver configurators it
        /// registers, the location driver's first.
        /// </summary>
        internal static MainModule Start(Platform platform)
        {
            var module = MainModule.Initialize(platform);
            // Each factory calls module.Get only when it runs, not when registered, so the
            // location configurator's factory can name the virtual-port configurator registered on
            // the next line.
            module.Register(() => new LocationDriverConfigurator(module.Get<IGnssReceiverHost>(), module.Get<VirtualPortDriverConfigurator>(), module.Get<AppSettings>(), module.Get<ILogger>()), true);
            module.Register(() => new VirtualPortDriverConfigurator(module.Get<ILogger>()), true);
            return module;
        }

        [Fact]
        public void MainModule_ResolvesTheDeviceManagerAndScreensThroughAppsLazyRegistrations()
        {
            // A new folder with a unique name per test keeps settings written by one test from
            // being read by another.
            var root = Directory.CreateTempSubdirectory("geode-app-").FullName;
            using (var module = Start(new Platform(root)))
            {
                var deviceManager = module.Get<IDeviceManager>();
                Assert.IsType<DeviceManager>(deviceManager);
                // Two requests give one instance, and the manager's receiver host is the module's
                // own.
                Assert.Same(deviceManager, module.Get<IDeviceManager>());
                Assert.Same(module.Get<IGnssReceiverHost>(), deviceManager.ReceiverHost);
                // Resolving the location configurator twice gives the same object.
                Assert.Same(module.Get<LocationDriverConfigurator>(), module.Get<LocationDriverConfigurator>());
                Assert.True(Analytics.Initialized > 0);

                // These screens are resolved by type through the non-generic Get, as a locator
                // would ask for them.
                Assert.IsType<VirtualPortSettingsViewModel>(module.Get(typeof(VirtualPortSettingsViewModel)));
                Assert.IsType<OSLocationSettingsViewModel>(module.Get(typeof(OSLocationSettingsViewModel)));
                Assert.IsType<GeodeTroubleshooterViewModel>(module.Get(typeof(GeodeTroubleshooterViewModel)));
            }
        }

        [Fact]
        public void MenuItems_ShowTheirScreens_EvenAfterAGarbageCollection()
        {
            using (var module = Start(new Platform(Directory.CreateTempSubdirectory("geode-app-").FullName, views: true)))
            {
                var items = module.Get<IMenuService>().MenuItems;
                // Any object the menu commands need but nothing holds strongly is collected here,
                // before the commands run; the commands must still show their screens.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                foreach (var item in items)
                    item.Command.Execute(null);

                // The four commands must show these four screens, one each, in this order; the
                // cast holds only because the views registration put a ViewHost behind IViewHost.
                Assert.Equal(new[] { typeof(DevicesViewModel), typeof(WpfLocationInfoViewModel), typeof(ConfigurationViewModel), typeof(PointsViewModel) },
                    ((ViewHost)module.Get<IViewHost>()).Shown.Select(v => v.GetType()));
                // After every command has run, every item is reported selected.
                Assert.All(items, i => Assert.True(i.IsSelected));
            }
        }

        [Fact]
        public void DeviceManager_OpensTheDevicesPortAndConnectsTheReceiverDetectedOnIt()
        {
            var sim = new SimulatedHemisphereReceiver();
            var port = new SimulatorPort(sim);
            try
            {
                using (var module = Start(new Platform(Directory.CreateTempSubdirectory("geode-app-").FullName, port)))
                {
                    var manager = module.Get<IDeviceManager>();

                    // The port provider renames the shared port to "COM5", so the provider
                    // returned here reports that name.
                    var provider = manager.OpenConnection(new SerialConnectedDevice("COM5", null, null, new DebugLogger()));

                    Assert.Equal("COM5", provider.PortName);
                    Assert.True(provider.IsEnabled);
                    // The receiver is detected from the simulator's replies on the port, and its
                    // data provider is the same provider that was returned above.
                    Assert.IsType<HemisphereReceiver>(manager.ReceiverHost.Current);
                    Assert.Same(provider, manager.ReceiverHost.Current.DataProvider);

                    // Closing the port ends the device manager's watch on it.
                    provider.Disable();
                    Assert.False(port.Watched);
                }
            }
            finally
            {
                // The simulator is disposed even when the module or an assertion throws.
                sim.Dispose();
            }
        }

        [Fact]
        public void LocationReadout_FollowsTheConnectedReceiver_AndKeepsTheOrderItsLinesWereGiven()
        {
            var root = Directory.CreateTempSubdirectory("geode-app-").FullName;
            // The test expects fix quality 4 to read as "RTK" below.
            var sim = new SimulatedHemisphereReceiver { Latitude = 45.5, Longitude = -73.25, FixQuality = 4 };
            try
            {
                // Initialize alone, without Start's configurators, is enough for the readout and
                // the points screen.
                using (var module = MainModule.Initialize(new Platform(root)))
                {
                    var readout = Assert.IsType<WpfLocationInfoViewModel>(module.Get(typeof(LocationInfoViewModel)));
                    // The simulator itself is given as the data provider; a non-null result means
                    // a receiver was detected on it.
                    Assert.NotNull(module.Get<IGnssReceiverHost>().DetectReceiverType(sim, true));
                    var latitude = readout.LocationItems.First(i => i.Id == "latitude");
                    var fix = readout.LocationItems.First(i => i.Id == "fix");
                    // Values arrive from the simulator asynchronously, so the test polls with
                    // WaitUntil, imported statically from ReceiverTests; the readout shows
                    // latitude 45.5 with at least seven decimals.
                    WaitUntil(() => latitude.Value.StartsWith("45.5000000"));
                    WaitUntil(() => fix.Value == "RTK");

                    // As a drop does: the line moves, and the order is saved.
                    readout.LocationItems.Move(2, 0);
                    readout.SaveCurrentLocationItemSortOrderIds();
                }

                // A second module on the same root can only know the order from what the first one
                // saved there.
                using (var module = MainModule.Initialize(new Platform(root)))
                {
                    var readout = (LocationInfoViewModel)module.Get(typeof(LocationInfoViewModel));
                    Assert.Equal(new[] { "altitude", "latitude", "longitude", "fix", "satellites", "accuracy" }, readout.LocationItems.Select(i => i.Id));
                }
            }
            finally
            {
                sim.Dispose();
            }
        }

        [Fact]
        public void Points_MarksWaypointsAtTheReceiversPosition_DeletesAndExportsTheSelectedOnes()
        {
            var root = Directory.CreateTempSubdirectory("geode-app-").FullName;
            var sim = new SimulatedHemisphereReceiver { Latitude = 45.5, Longitude = -73.25 };
            try
            {
                using (var module = MainModule.Initialize(new Platform(root)))
                {
                    var points = (PointsViewModel)module.Get(typeof(PointsViewModel));
                    Assert.NotNull(module.Get<IGnssReceiverHost>().DetectReceiverType(sim, true));
                    // Polls until the simulator's first position has reached the screen's
                    // receiver.
                    WaitUntil(() => points.Receiver.Position != null);
                    Assert.True(points.Receiver.IsConnected);

                    // As PointsView does: mark twice, select the first and delete it.
                    points.MarkCustomWaypointCommand.Execute(points.Receiver.Position);
                    points.MarkCustomWaypointCommand.Execute(points.Receiver.Position);
                    points.ScreenGeometry[0].IsSelected = true;
                    // Walking a copy of the selection keeps RemoveGeometry from changing the
                    // collection while it is enumerated.
                    foreach (var geometry in points.ScreenGeometry.Where(g => g.IsSelected).ToList())
                        points.RemoveGeometry(geometry);
                    // Only the second waypoint is left, which is why the export below holds
                    // "Waypoint 2".
                    var left = Assert.Single(points.ScreenGeometry);

                    // Export the selection through the export dialog's view model.
                    left.IsSelected = true;
                    string written = null;
                    // GetPath ignores its argument and always gives the export folder; the
                    // completion callback captures the written path for the assertions.
                    var model = new ExportWaypointsModel(points.Analytics)
                    {
                        GeometryData = points.ScreenGeometry.Where(g => g.IsSelected).Select(g => g.ToSeriazableGeometry()).ToList(),
                        GetPath = _ => module.Get<ILocations>().ExportFilesFolder,
                        OnExportWaypointsComplete = (_, path) => written = path,
                    };
                    var dialog = new InputTextDialogViewModel();
                    // The dialog takes the model from the message; the text typed becomes the file
                    // name, so "trip" is written as trip.json.
                    dialog.OnLoad(new ExportWaypointsMessage("Export", model, null));
                    dialog.Text = "trip";
                    dialog.AcceptCommand.Execute(null);

                    Assert.Equal(Path.Combine(root, "export", "trip.json"), written);
                    var waypoint = Assert.Single(Newtonsoft.Json.JsonConvert.DeserializeObject<SerializableGeometry[]>(File.ReadAllText(written)));
                    Assert.Equal("Waypoint 2", waypoint.Name);
                    // Coordinates are compared to six decimal places, so rounding in the stored
                    // file does not fail the test.
                    Assert.Equal(45.5, waypoint.Latitude, 6);
                    Assert.Equal(-73.25, waypoint.Longitude, 6);
                }
            }
            finally
            {
                sim.Dispose();
            }
        }

        [Fact]
        public void AppSettings_AreSavedToTheSettingsFileAndLoadedBack()
        {
            var locations = new Folders(Directory.CreateTempSubdirectory("geode-settings-").FullName);
            var storage = new FileStorageManager(locations);
            // Each load is given a storage manager over a fresh temporary root.
            var settings = AppSettings.Load(storage);
            settings.EnablePortVirtualization = true;
            settings.EnableLocationDriver = false;
            settings.IsDeveloperMode = true;
            settings.HardwareInfoServiceUrl = "http://127.0.0.1:5099/hardware";
            settings.Save(storage);

            // Loading through a new storage manager proves the values came from the file, not from
            // the first instance.
            var loaded = AppSettings.Load(new FileStorageManager(locations));
            Assert.True(loaded.EnablePortVirtualization);
            Assert.False(loaded.EnableLocationDriver);
            Assert.True(loaded.IsDeveloperMode);
            Assert.Equal("http://127.0.0.1:5099/hardware", loaded.HardwareInfoServiceUrl);
            // GARRINIX's pages read flags as the text "true".
            Assert.Equal("true", new FileStorageManager(locations).Get("enable_port_virtualization"));
        }

        [Fact]
        public void CommandLineArgs_GroupValuesUnderTheLastFlag_CaseInsensitively()
        {
            // "first" precedes any flag, so it goes under the empty key; "-LANG" is stored in
            // lower case as "-lang" while its value "fr-CA" keeps its case; "-i" takes no value;
            // "-s" takes "extra"; the second "-i" adds no new flag.
            var args = new CommandLineArgs(new[] { "first", "-LANG", "fr-CA", "-i", "-s", "extra", "-i" });

            Assert.Equal(new[] { "first" }, args.FlagsToArgs[string.Empty]);
            Assert.Equal(new[] { "fr-CA" }, args.FlagsToArgs["-lang"]);
            Assert.Equal(new[] { "extra" }, args.FlagsToArgs["-s"]);
            Assert.True(args.HasFlag("-I"));
            // HasFlag ignores case, and a name without the leading dash still matches "-lang".
            Assert.True(args.HasFlag("lang"));
            Assert.False(args.HasFlag("-launch"));
            // Flags are listed once each, in the order they first appear, the empty key first.
            Assert.Equal(new[] { string.Empty, "-lang", "-i", "-s" }, args.Flags);
        }
    }
}
