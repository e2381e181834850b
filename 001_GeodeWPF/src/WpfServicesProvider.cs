/*
 * Registers the WPF implementations of the app's view, command, user id, analytics and location
 * services in the service container, and passes UI dispatching, elevation and assembly text
 * through to the host App. Load must run before any member that reads Ioc (SerialPortProvider,
 * SocketProvider, DeviceManager), because Ioc is null until Load sets it. The web view dependency
 * path works in three steps: it writes the embedded loader DLL if it is missing, then checks the
 * registry for the runtime, and if the runtime is not found it downloads the bootstrapper and runs
 * it, either silently or after the user agrees.
 */
using Geode.Core;
using Geode.Core.IoC;
using Geode.Core.Model;
using Geode.Core.Services;
using LorroMex.Core.IO;
using LorroMex.Logging;
using GARRINIX;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Mvvm.Core;
using Mvvm.Core.Notification;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;

namespace Geode.WPF
{
    public class WpfServicesProvider : IGeodePlatformServices
    {
        #region private member variables

        /// <summary>
        /// These two registry paths differ only by the WOW6432Node segment. Finding either one
        /// counts as the runtime being installed.
        /// </summary>
        const string regKeyEdgeRuntime64Bit = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        const string regKeyEdgeRuntime32Bit = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        /// <summary>
        /// UI dispatching, elevation and the assembly text properties are all passed through to
        /// this host application.
        /// </summary>
        private readonly App _app;

        #endregion

        #region public member variables
        /// <summary>
        /// The service container passed to Load, used to resolve the platform services
        /// </summary>
        public IAppServiceContainer Ioc { get; private set; }
        #endregion

        #region constructors
        public WpfServicesProvider(App app)
        {
            _app = app;
        }
        #endregion

        /// <summary>
        /// Registers the platform's view presenter and view host, command manager, user id provider, analytics services and its location readout
        /// </summary>
        public void Load(IAppServiceRegistrar iocContainer)
        {
            // The container is kept so that the property getters further down can resolve their
            // dependencies from it later.
            Ioc = iocContainer;

            // The first five services are registered as singletons. The location view model is
            // registered as non-singleton, so each resolve returns a new WPF instance.
            iocContainer.Register<IViewPresenter, WpfViewPresenter>(asSingleton: true);
            iocContainer.Register<ICommandManager, WpfCommandManager>(asSingleton: true);
            iocContainer.Register<IUserIdProvider, Services.WpfUserIdProvider>(asSingleton: true);
            iocContainer.Register<IAnalytics, Services.WpfAppCenterAnalytics>(asSingleton: true);
            iocContainer.Register<IViewHost, Mvvm.Overlay.PresenterViewFactory>(asSingleton: true);
            iocContainer.Register<Geode.Core.ViewModel.LocationInfoViewModel, ViewModel.WpfLocationInfoViewModel>(asSingleton: false);
        }

        /// <summary>
        /// Extract the webview2 loader for mapcontrol
        /// Ensures that we can start our webview2 content
        /// </summary>
        public bool AttemptWebViewDependenciesInstall(bool silentInstall, Func<ScreenChangeMessage> showWebView = null)
        {
            // extract the dependency that we need for the mapcontrol
            if (!File.Exists(Geode.WPF.Locations.WebView2LoaderDllLocation))
            {
                // GetDirectoryName can return null, for example for a root path. In that case no
                // directory is created before the write.
                string directory = Path.GetDirectoryName(Geode.WPF.Locations.WebView2LoaderDllLocation);
                if (directory != null && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The loader is written from an embedded resource only when the file is absent, so
                // an existing file is never overwritten.
                File.WriteAllBytes(Geode.WPF.Locations.WebView2LoaderDllLocation, Properties.Resources.WebView2Loader);
            }

            bool edgeRuntime64Installed = IsEdgeRuntimeInstalled(regKeyEdgeRuntime64Bit);
            bool edgeRuntime32Installed = IsEdgeRuntimeInstalled(regKeyEdgeRuntime32Bit);

            // The check only looks for the presence of a key. No version is read.
            if (edgeRuntime64Installed || edgeRuntime32Installed)
            {
                Geode.WPF.App.Logger.Warn("Edge Runtime installed, WebView2 should load");
                return true;
            }

            // just silently install the dependency
            if (silentInstall)
            {
                // In silent mode the caller gets the actual install result, which is true only
                // when the installer exits within the wait.
                return BeginMicrosoftEdgeWebview2Install(Geode.WPF.App.Logger, true);
            }
            // prompt user to install
            else
            {
                // The prompt gives two choices. Install Now runs WaitOnInstall, and Later does
                // nothing.
                BlockingUserNotification.SendNormal("Please allow Geode Connect to install an update to Microsoft Edge to access Geode Upgrade functionality.", "Install Depencency",
                    UserNotificationAction.ForAction(WaitOnInstall, "Install Now"),
                    UserNotificationAction.NoOp("Later"));

                // This reopens the web view only when the installer exits within the wait. A
                // failed or timed-out install leaves the view closed.
                void WaitOnInstall()
                {
                    if(BeginMicrosoftEdgeWebview2Install(Geode.WPF.App.Logger, false))
                    {
                        showWebView?.Invoke();
                    }
                }

                // On the prompt path the method returns false whatever the user chooses, so the
                // caller must rely on showWebView to learn of a later success.
                return false;
            }
        }

        private bool IsEdgeRuntimeInstalled(string regKey)
        {
            // The HKEY_LOCAL_MACHINE prefix is removed because OpenSubKey expects a path relative
            // to the LocalMachine hive. A null key means the path does not exist.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey.Replace(@"HKEY_LOCAL_MACHINE\", "")))
            {
                return key != null;
            }
        }

        public static bool BeginMicrosoftEdgeWebview2Install(ILogger log, bool silentInstall)
        {
            // Every attempt uses the same fixed temp subfolder, and the finally block deletes it
            // again.
            string tempFolder = Path.Combine(Path.GetTempPath(), "GeodeConnectResource");

            try
            {
                Directory.CreateDirectory(tempFolder);

                string filePath = Path.Combine(tempFolder, "MicrosoftEdgeWebview2Setup.exe");
                log.Info($"beginning download of bootstrapper: {filePath}");

                using (WebClient webClient = new WebClient())
                {
                    // DownloadFile blocks until the download ends. Network failures surface as the
                    // WebException caught below.
                    webClient.DownloadFile("https://go.microsoft.com/fwlink/p/?LinkId=2124703", filePath);
                    log.Info($"Microsoft Edge Webview: Bootstrapper should have downloaded to {filePath}");
                }

                // This guards against a download that returned without leaving a file. The user
                // gets the same connection warning as on a WebException.
                if (!File.Exists(filePath))
                {
                    log.Info("Downloaded bootstrapper file does not exist");
                    UserNotification.SendWarning("Please ensure you have an internet connection to proceed. Alternatively, you may contact Northwind Surveying to have your Geode upgraded.", "Depencencies Not Installed");
                    return false;
                }

                log.Info($"File downloaded and exists. Beginning install process");
                // The silent flag adds /silent in front of /install. The runas verb is set on the
                // start info.
                var startInfo = new ProcessStartInfo()
                {
                    FileName = filePath,
                    Arguments = silentInstall ? "/silent /install" : "/install",
                    Verb = "runas"
                };

                var process = Process.Start(startInfo);
                log.Info($"Install Started");

                // Process.Start can return null when no new process is started. That is treated as
                // a failed install.
                if (process == null)
                {
                    log.Error("failed to install because process was null");
                    return false;
                }

                process.EnableRaisingEvents = true;
                // The Exited handler only logs. The result comes from WaitForExit below.
                process.Exited += (object sender, EventArgs args) =>
                {
                    log.Info($"Install process exited");
                };

                // This returns true when the installer process ends within the timeout and false
                // when the wait runs out. The installer's exit code is not read.
                return process.WaitForExit(300000); // 5 min
            }
            catch (WebException e)
            {
                log.Error("WebView2 WebException", e);
                UserNotification.SendWarning("Please ensure you have an internet connection to proceed. Alternatively, you may contact Northwind Surveying to have your Geode upgraded.", "Depencencies Not Installed");
                return false;
            }
            catch (Exception e)
            {
                // Any other failure, such as an error from Process.Start, is logged and reported
                // as false without notifying the user.
                log.Error(e);
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns, so the downloaded bootstrapper
                // is removed after each attempt. One that a running installer still holds stays,
                // and the result above stands.
                try
                {
                    Directory.Delete(tempFolder, true);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
        }

        #region public methods

        #region IAppService and IAppContainer implementations

        /// <summary>
        /// Each access builds a new provider: a Log4Net one when App.IsInstall is set, and a crash
        /// analytics one otherwise.
        /// </summary>
        public ILoggerProvider LogProvider => Geode.WPF.App.IsInstall ? (ILoggerProvider)new Log4NetLogProvider() : new CrashAnalyticsLogProvider();
        public IApplication App { get { return this; } }
        /// <summary>
        /// No locator is supplied on this platform, so callers receive null.
        /// </summary>
        public IViewModelLocator Locator { get { return null; } }
        /// <summary>
        /// Each access builds a new composite provider from three port providers. The
        /// VirtualPortDriverConfigurator, ILogger and AppSettings it needs are resolved from Ioc,
        /// so Load must have run first.
        /// </summary>
        public ISmartSerialPortProvider SerialPortProvider => new SmartSerialPortProvider(new SerialPortProvider(), new UBloxSerialPortProvider(), new PortDriverSerialPortProvider(Ioc.Get<VirtualPortDriverConfigurator>(), Ioc.Get<ILogger>()), Ioc.Get<VirtualPortDriverConfigurator>(), Ioc.Get<AppSettings>());
        public ISocketProvider SocketProvider { get { return new SocketProvider(Ioc.Get<ILogger>()); } }
        /// <summary>
        /// A new Locations instance is created on each access.
        /// </summary>
        public ILocations Locations { get { return new Locations(); } }

        /// <summary>
        /// DeviceManager is resolved from the container on each access, so its lifetime depends on
        /// how it was registered.
        /// </summary>
        public IDeviceManager DeviceManager { get { return Ioc.Get<DeviceManager>(); } }

        public PlatformType Platform { get { return PlatformType.Wpf; } }

        public Task<T> InvokeOnUIAsync<T>(Func<T> action)
        {
            return App.InvokeOnUIAsync(action);
        }

        public void InvokeOnUI(Action action)
        {
            _app.InvokeOnUI(action);
        }

        public void BeginInvokeOnUI(Action action)
        {
            _app.BeginInvokeOnUI(action);
        }

        public T InvokeOnUI<T>(Func<T> action)
        {
            return _app.InvokeOnUI(action);
        }

        #endregion

        /// <summary>
        /// The elevation state and the restart both come from the host App.
        /// </summary>
        public bool IsAdmin => _app.IsAdmin;

        public bool RestartElevated(params string[] args)
        {
            return _app.RestartElevated(args);
        }
        #endregion

        #region IAppService.App implementation

        public string Version => _app.Version;
        public string CompanyWebsite => "northwindsurveying.example";
        public string Description => _app.Description;
        public string Company => _app.Company;
        public string Title => _app.Title;
        public string Product => _app.Product;
        /// <summary>
        /// The year is read from the local clock on each access, so the text follows the current
        /// year.
        /// </summary>
        public string Copyright => "Copyright ©" + DateTime.Now.Year + ", All Rights Reserved";
        #endregion
    }
}
