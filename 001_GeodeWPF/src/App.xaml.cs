/*
 * Starts the WPF application and decides how it runs. Start reads command-line flags to set the UI
 * culture and to choose between the installer window and the main window, configures logging,
 * builds the service module and registers driver configurators and menu items. Install decisions
 * compare the file version of the running executable with the copy at the local-user or all-users
 * install location. Unhandled exceptions from the dispatcher and the app domain are logged, shown
 * to the user, and then end the application. The static Args, Logger and module are shared with
 * the static helpers, so GetInstallType only sees flags once Start has loaded Args.
 */
using LorroMex.Logging;
using Geode.Core.IoC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Windows.Interop;
using System.Windows.Threading;
using Geode.Core.Properties;
using Geode.WPF.ViewModel;


namespace Geode.WPF
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Set once in Start, exposed through Ioc and disposed in OnExit.
        /// </summary>
        private static MainModule _mainModule;
        /// <summary>
        /// Lazy cache behind the Version property.
        /// </summary>
        private string _version;
        /// <summary>
        /// Assigned only when IsUpgradeable reaches the version comparison, so the startup log
        /// shows null when no installed copy was found.
        /// </summary>
        private static Version _installedVersion;

        public void Start()
        {
            // LoadCommandLineArgs returns null when no arguments were given, which is why every
            // later flag check guards against null.
            Args = LoadCommandLineArgs();
	        // The property pattern checks for null and captures the value. With "-lang fr-FR",
	        // fr-FR becomes the current and default UI culture. If -lang has no value, the culture
	        // is left unchanged and the else branch is not taken.
	        if (Args is { } args && args.HasFlag("-lang"))
	        {
		        var arg = args.FlagsToArgs["-lang"];
				if (arg != null && arg.Count > 0)
				{
					System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(arg.First());
					CultureInfo.DefaultThreadCurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
	            }
			}
            else
            {
                // Copies the current cultures into the thread defaults so threads created later
                // use the same UI culture and culture.
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CurrentUICulture;
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.CurrentUICulture;
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.CurrentCulture;
            }

            // Install mode is entered with -i or when IsUpgradeable is true. Adding -launch
            // overrides both and runs the normal application.
            if ((Args != null && Args.HasFlag("-i")) || IsUpgradeable())
            {
                if (Args == null || !Args.HasFlag("-launch"))
                {
	                IsInstall = true;
                }
            }

            // Logging is configured before the module is built so that module setup can log.
            Log4NetConfigure.ConfigureLog4Net();
	        var services = new WpfServicesProvider(this);
	        _mainModule = MainModule.Initialize(services);
	        // Each factory resolves its dependencies from _mainModule through Get when the lambda
	        // runs, not at registration.
	        _mainModule.Register(() => new LocationDriverConfigurator(_mainModule.Get<GARRINIX.Devices.IGnssReceiverHost>(), _mainModule.Get<VirtualPortDriverConfigurator>(), _mainModule.Get<Geode.Core.Model.AppSettings>(), _mainModule.Get<LorroMex.Logging.ILogger>()), true);
			_mainModule.Register(() => new VirtualPortDriverConfigurator(_mainModule.Get<LorroMex.Logging.ILogger>()), true);

			// Menu items are registered before the install check, so they exist on both paths.
			RegisterMenuItems(_mainModule.Get<Geode.Core.IMenuService>());

			// The install path returns here, so it gets no location-driver error hook, no
			// dispatcher exception handler and no MainWindow.
			if (IsInstall)
	        {
		        ShowInstall(services);
		        return;
			}

			_mainModule.Get<LocationDriverConfigurator>().ErrorOccurred += OnLocationDriverError;
			Logger.InfoFormatted("Starting application. Is Admin: {0}. Running Version {1} Installed Version: {2}", services.IsAdmin, Version, _installedVersion);
            // Culture details are logged only when the current culture differs from the UI culture
            // or the installed UI culture. Argument {5} supplies the line breaks.
            if (!object.Equals(CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) || !object.Equals(CultureInfo.CurrentCulture, CultureInfo.InstalledUICulture))
            {
                Logger.InfoFormatted("{5} Current culture: {0}{5} Current UI Culture: {1}{5} Installed UI Culture: {2}{5} Default UI: {3}{5} Default Culture: {4}", CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, CultureInfo.InstalledUICulture, CultureInfo.DefaultThreadCurrentUICulture, CultureInfo.DefaultThreadCurrentCulture, Environment.NewLine);
            }		

	        // Only the normal path hooks dispatcher exceptions. The domain-level handler is
	        // attached in OnStartup for every path.
	        DispatcherUnhandledException += WhenUnhandledExceptionOccurs;

			var win = new MainWindow();
            win.Show();
        }

        public static bool IsInstall { get; private set; }

        /// <summary>
        /// Read, open and port-setup failures share one warning about the source device. Every
        /// other error value gets a generic warning.
        /// </summary>
        private void OnLocationDriverError(object sender, LocationDriverErrorEventArgs e)
        {
            Logger.Info($"Got location driver error {e.Error} ({e.InnerError}).");
            switch (e.Error)
            {
                case LocationDriverError.SourceOpenFailed:
                case LocationDriverError.PortSetupFailed:
                case LocationDriverError.ReadFailed:
                    // Send notification.
                    Mvvm.Core.Notification.ToastNotification.SendWarning("The OS location reporting driver encountered an error reading from the configured source port. Ensure that the configured source device is present.", "Location Driver Error");
                    break;
                default:
                    // Send notification.
                    Mvvm.Core.Notification.ToastNotification.SendWarning("The location driver encountered an unknown error.", "Location Driver Error");
                    break;
            }
        }

        /// <summary>
        /// Each callback opens its settings screen and returns the screen-change message to the
        /// menu service.
        /// </summary>
        private void RegisterMenuItems(Geode.Core.IMenuService menuService)
        {
            menuService.RegisterMenuItem(ShowOSLocationSettings, "LocationDriver", "OS Location", Geode.Core.ViewModel.GeodeIcon.Device);
            menuService.RegisterMenuItem(ShowVirtualPortSettings, "VirtualPortDriver", "Virtual Ports", Geode.Core.ViewModel.GeodeIcon.Plug);
        }

        /// <summary>
        /// The message is shown and then returned, so the caller receives a screen that is already
        /// displayed.
        /// </summary>
        private Mvvm.Core.ScreenChangeMessage ShowOSLocationSettings(Geode.Core.ViewModel.IMenuItem arg)
        {
            var osLoc = new Geode.WPF.ViewModel.OSLocationSettingsMessage();
            osLoc.Show();
            return osLoc;
        }

        private Mvvm.Core.ScreenChangeMessage ShowVirtualPortSettings(Geode.Core.ViewModel.IMenuItem arg)
        {
            var virtualPortSettings = new Geode.WPF.ViewModel.VirtualPortSettingsMessage();
            virtualPortSettings.Show();
            return virtualPortSettings;
        }

		public static bool IsUpgradeable()
        {
			string runLocation = ResourceAssembly.Location;
	        var installLocation = Locations.LocalInstallLocation;
	        if (runLocation == installLocation)
	        {
		        return false;
	        }

			if (File.Exists(installLocation) == false)
            {
				if (File.Exists(Locations.AllUsersInstallLocation))
				{
					installLocation = Locations.AllUsersInstallLocation;
				}
				else
				{
                    return true;
				}
	        }
	        
            var installFileInfo = FileVersionInfo.GetVersionInfo(installLocation);
            var runFileInfo = FileVersionInfo.GetVersionInfo(ResourceAssembly.Location);

            var installedExeVersion = new Version(installFileInfo.FileVersion);
            var runExeVersion = new Version(runFileInfo.FileVersion);

            _installedVersion = installedExeVersion;

            if (installedExeVersion < runExeVersion)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The database file sits directly under the application data root.
        /// </summary>
        static string GetDataBasePath() => Path.Combine(Locations.AppDataRoot, "geode.sqlite");

		public static CommandLineArgs Args { get; set; }

		/// <summary>
		/// Element 0 of GetCommandLineArgs is the executable path, so it is removed. A launch with
		/// no further arguments yields null rather than an empty object.
		/// </summary>
		internal static CommandLineArgs LoadCommandLineArgs()
		{
			var args = new List<string>(Environment.GetCommandLineArgs());
			args.RemoveAt(0);
			if (args.Count == 0) return null;

			return new CommandLineArgs(args);
		}

		private void ShowInstall(WpfServicesProvider services)
        {
	        var win = new InstallWindow(services);
			win.Show();
        }

        private void WhenUnhandledExceptionOccurs(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
			// By default the "Visual Studio Hosting Process" blocks when a unhandled exception occurs, so we
			// will wire up the events to make sure it always gets caught and writen to the error log.
			WriteExceptionToLog(e.Exception);
			// Logs extra detail for null-reference failures after the main fatal entry.
			GetMoreInfoFromException(sender, e.Exception);

			// Marked handled, so the exception does not also reach the domain handler, which would
			// log and report it a second time and end the process hard.
			e.Handled = true;
            DisplayErrorAndExit();
        }
        /// <summary>
        /// The message is shown before Shutdown so the user sees it.
        /// </summary>
        private void DisplayErrorAndExit()
        {
            // The resource format receives the application name as its argument.
            System.Windows.MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, Geode.Core.Properties.Resources.EncountedAnUnknownErrorFormat, Geode.WPF.Properties.Resources.AppName));
			this.Shutdown();
        }

		/// <summary>
		/// Only NullReferenceException adds the sender, source and inner exception to the log.
		/// Other types get no extra detail.
		/// </summary>
		private void GetMoreInfoFromException(object sender, System.Exception exception)
		{
			if (exception is NullReferenceException)
			{
				Logger.ErrorFormatted("Exception sender: {0}", sender);
				Logger.InfoFormatted("Source: {0}", exception.Source);
				if (exception.InnerException != null)
				{
					Logger.Fatal("Inner exception: " + exception.InnerException.Message, exception.InnerException);
				}
			}
		}

		private void WriteExceptionToLog(System.Exception exception)
		{
			if (Logger != null)
			{
				Logger.Fatal(exception.Message, exception);
			}
		}

		/// <summary>
		/// Assigned only through SetLogger. WriteExceptionToLog and BeforeRun skip logging while it
		/// is null.
		/// </summary>
		public static ILogger Logger { get; private set; }

        public static IAppServiceContainer Ioc => _mainModule;

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            base.OnExit(e);
            // _mainModule stays null if Start never ran, hence the null-conditional call.
            _mainModule?.Dispose();
        }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            // Attached at startup so exceptions on any thread reach the log and the error dialog,
            // including on the install path.
            AppDomain.CurrentDomain.UnhandledException += OnDomaincUnhandledException;
        }

		/// <summary>
		/// ExceptionObject need not be an Exception. In that case nothing is logged, but the error
		/// dialog and shutdown still happen.
		/// </summary>
		private void OnDomaincUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			System.Exception ex = e.ExceptionObject as System.Exception;

		    if (ex != null)
		    {
                WriteExceptionToLog(ex);
                GetMoreInfoFromException(sender, ex);
            }

            DisplayErrorAndExit();
		}

		public static void SetLogger(ILogger logger)
		{
			Logger = logger;
		}

		/// <summary>
		/// Both invoke helpers forward to the running Application instance.
		/// </summary>
		public void InvokeOnUI(Action action)
		{
			Current.InvokeOnUI(action);
		}

		public void BeginInvokeOnUI(Action action)
		{
			Current.BeginInvokeOnUI(action);
		}

		/// <summary>
		/// Re-evaluated on every read from the current Windows identity.
		/// </summary>
		public bool IsAdmin => new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

		public string Description
		{
			get
			{
				AssemblyDescriptionAttribute asssemblyDescription = Assembly.GetExecutingAssembly()
					.GetCustomAttributes(false)
					.OfType<AssemblyDescriptionAttribute>()
					.FirstOrDefault();

				if (asssemblyDescription == null)
				{
					return string.Empty;
				}

				return asssemblyDescription.Description;
			}
		}

		/// <summary>
		/// Empty string when no company attribute is present.
		/// </summary>
		public string Company
		{
			get
			{
				AssemblyCompanyAttribute asssemblyCompany = Assembly.GetExecutingAssembly()
					.GetCustomAttributes(false)
					.OfType<AssemblyCompanyAttribute>()
					.FirstOrDefault();

				if (asssemblyCompany == null)
				{
					return string.Empty;
				}

				return asssemblyCompany.Company;
			}
		}

		/// <summary>
		/// Empty string when no title attribute is present.
		/// </summary>
		public string Title
		{
			get
			{
				AssemblyTitleAttribute asssemblyTitle = Assembly.GetExecutingAssembly()
					.GetCustomAttributes(false)
					.OfType<AssemblyTitleAttribute>()
					.FirstOrDefault();

				if (asssemblyTitle == null)
				{
					return string.Empty;
				}

				return asssemblyTitle.Title;
			}
		}

		/// <summary>
		/// Empty string when no product attribute is present.
		/// </summary>
		public string Product
		{
			get
			{
				AssemblyProductAttribute asssemblyProduct = Assembly.GetExecutingAssembly()
					.GetCustomAttributes(false)
					.OfType<AssemblyProductAttribute>()
					.FirstOrDefault();

				if (asssemblyProduct == null)
				{
					return string.Empty;
				}

				return asssemblyProduct.Product;
			}
		}

		public string Copyright
		{
			get
			{
				AssemblyCopyrightAttribute asssemblyCopyright = Assembly.GetExecutingAssembly()
					.GetCustomAttributes(false)
					.OfType<AssemblyCopyrightAttribute>()
					.FirstOrDefault();

				if (asssemblyCopyright == null)
				{
					return string.Empty;
				}

				return asssemblyCopyright.Copyright;
			}
		}

		/// <summary>
		/// The current instance shuts down only after the elevated copy has started. On refusal or
		/// failure it returns false and keeps running.
		/// </summary>
		public bool RestartElevated(params string[] args)
		{
			if (!RunElevated(Assembly.GetExecutingAssembly().Location, args)) return false;

			Shutdown();
			return true;
		}

        /// <summary>
        /// Uses ProductVersion for display and logging, while the install checks compare
        /// FileVersion.
        /// </summary>
        public string Version => _version ?? (_version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion);

        /// <summary>
        /// The "runas" verb asks Windows to start the executable with administrator rights.
        /// </summary>
        private static bool RunElevated(string fileName, string[] args)
		{
			Logger.InfoFormatted("Starting elevated process '{0}'", fileName);

			var processStartInfo = new ProcessStartInfo();
			processStartInfo.Verb = "runas";
			processStartInfo.FileName = fileName;

			if (args != null)
			{
				string arguments = string.Empty;
				// Each item is prefixed with a space, so { "-i", "-s" } becomes " -i -s".
				arguments = args.Aggregate(arguments, (current, item) => current + " " + item);
				processStartInfo.Arguments = arguments;
			}

			try
			{
				// Start the new process
				Process.Start(processStartInfo);
				return true;
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				Logger.Warn(ex.Message, ex);
				// The user did not allow the application to run as administrator
			} 

			return false;
		}

		/// <summary>
		/// The local-user install takes precedence over the all-users one. If neither exists, a
		/// fresh install is reported.
		/// </summary>
		public static InstallType GetInstallType()
		{
			// Check local user then all users installs.
			var runLocation = Locations.LocalInstallLocation;
            if (File.Exists(runLocation))
            {
                return GetInstallType(runLocation);
            }

            runLocation = Locations.AllUsersInstallLocation;
            if (File.Exists(runLocation))
            {
                return GetInstallType(runLocation);
            }

            return InstallType.Install;
		}

		/// <summary>
		/// Any value other than Local or AllUsers throws ArgumentOutOfRangeException.
		/// </summary>
		public static InstallType GetInstallType(InstallLevel level)
        {
            switch (level)
            {
                case InstallLevel.Local:
                    return GetInstallType(Locations.LocalInstallLocation);
                case InstallLevel.AllUsers:
                    return GetInstallType(Locations.AllUsersInstallLocation);
                default:
                    throw new ArgumentOutOfRangeException(nameof(level), level, null);
            }
		}

        /// <summary>
        /// The checks run in this order: -i with -s forces Install; -uninstall gives Uninstall;
        /// missing file version info gives Install; a newer running version gives Upgrade; an equal
        /// or older one gives Uninstall. Running 2.0 over installed 1.5 yields Upgrade. A location
        /// with no file yields Install.
        /// </summary>
        private static InstallType GetInstallType(string location)
        {
            if (File.Exists(location))
            {
                if (Args != null && Args.HasFlag("-i") && Args.HasFlag("-s"))
                {
                    return InstallType.Install;
                }

                if (Args != null && Args.HasFlag("-uninstall"))
                {
                    return InstallType.Uninstall;
                }

                if (File.Exists(location) == false)
                {
                    return InstallType.Install;
                }

                var installFileInfo = FileVersionInfo.GetVersionInfo(location);
                var runFileInfo = FileVersionInfo.GetVersionInfo(ResourceAssembly.Location);

                if (string.IsNullOrEmpty(installFileInfo?.FileVersion) || string.IsNullOrEmpty(runFileInfo?.FileVersion))
                {
                    return InstallType.Install;
                }

                var installedExeVersion = new Version(installFileInfo.FileVersion);
                var runExeVersion = new Version(runFileInfo.FileVersion);

                if (runExeVersion > installedExeVersion)
                {
                    return InstallType.Upgrade;
                }

                return InstallType.Uninstall;
            }

            return InstallType.Install;
        }

        /// <summary>
        /// The stopwatch is started and passed in by the caller, so the logged time covers whatever
        /// it measured.
        /// </summary>
        public void BeforeRun(Stopwatch timer)
        {
            if (Logger != null)
            {
                Logger.Info($"LAUNCH TIME {timer.ElapsedMilliseconds} ms");
            }
        }
    }
}
