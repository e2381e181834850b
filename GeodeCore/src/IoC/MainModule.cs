/*
 * Builds the program's Ninject kernel. Initialize lets the platform register first, then binds the
 * platform's pieces and the core's services, adds the menu items, and routes library notifications
 * to the user. Last, it sets the view-model locator on the same kernel and starts analytics.
 * Register and Get wrap the kernel's Bind and Get, and Dispose releases the locator before the
 * kernel.
 */
using System;
using Geode.Core.Model;
using Geode.Core.Services;
using Geode.Core.ViewModel;
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Devices.Ublox;
using LorroMex;
using LorroMex.Core.IO;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Ninject;

namespace Geode.Core.IoC
{
    /// <summary>
    /// Resolves what the program gets from <see cref="IAppServiceContainer"/>: it holds the
    /// kernel that the view-model locator builds view models from, so screens and services share
    /// one graph. Every registration is lazy: nothing is built until it is first asked for.
    /// </summary>
    public class MainModule : IAppServiceRegistrar, IAppServiceProvider, IDisposable
    {
        private readonly StandardKernel _kernel = new StandardKernel();

        /// <summary>
        /// Private, so a module is made only through Initialize.
        /// </summary>
        private MainModule()
        {
        }

        public IViewModelLocator Locator { get; private set; }

        /// <summary>
        /// Registers the platform's services and the core's own, then starts analytics.
        /// </summary>
        public static MainModule Initialize(IGeodePlatformServices platform)
        {
            var module = new MainModule();
            // The platform's Load runs first, on this same module, so its bindings go into the
            // same kernel.
            platform.Load(module);

            var logProvider = platform.LogProvider;
            // These factories close over the platform, so each property is read when its type is
            // first requested. Singleton scope then keeps that one instance.
            module.Register(() => logProvider, true);
            module.Register(() => logProvider.GetLogger("Geode"), true);
            module.Register(() => platform.App, true);
            module.Register(() => platform.Locations, true);
            module.Register(() => platform.SocketProvider, true);
            module.Register(() => platform.SerialPortProvider, true);
            module.Register(() => platform.DeviceManager, true);
            // The module binds itself, so anything that asks for an IAppServiceProvider gets this
            // module.
            module.Register<IAppServiceProvider>(() => module, true);
            module.Register<IStorageManager, FileStorageManager>(true);
            // Settings are read from storage on first request, and every consumer shares that one
            // object.
            module.Register(() => AppSettings.Load(module.Get<IStorageManager>()), true);
            module.Register<IGnssReceiverHost>(() =>
            {
                // The host gets the module and the Geode logger, and UbloxReceiver is registered
                // before the host is handed out.
                var host = new GnssReceiverHost(module, module.Get<ILogger>());
                host.RegisterReceiver<UbloxReceiver>();
                return host;
            }, true);
            module.Register<IMenuService, MenuService>(true);

            // Each selection shows a new message for its screen.
            module.Get<IMenuService>().RegisterMenuItem(_ => Show(new DevicesMessage()), "Devices", "Devices", GeodeIcon.Device);
            module.Get<IMenuService>().RegisterMenuItem(_ => Show(new LocationInfoMessage()), "Location", "Location", GeodeIcon.Location);
            module.Get<IMenuService>().RegisterMenuItem(_ => Show(new ConfigurationMessage()), "Configuration", "Configuration", GeodeIcon.Device);
            module.Get<IMenuService>().RegisterMenuItem(_ => Show(new PointsMessage()), "Points", "Points", GeodeIcon.Location);

            NotificationHelper.SendUser = (_, args) => SendUser(args);

            // A platform's own locator replaces the core's ViewModelLocator, which is given this
            // kernel.
            module.Locator = platform.Locator ?? new ViewModelLocator(module._kernel);
            // The cast happens when IViewNavigation is first requested, so the locator must
            // implement it by then.
            module.Register(() => (IViewNavigation)module.Locator, true);
            // Analytics starts last, once the bindings and the locator are in place.
            module.Get<IAnalytics>().Initialize();
            return module;
        }

        private static ScreenChangeMessage Show(ScreenChangeMessage message)
        {
            message.Show();
            return message;
        }

        /// <summary>
        /// What GARRINIX has to tell the user, as a user notification of its severity.
        /// </summary>
        private static void SendUser(NotificationArgs args)
        {
            // Error and Warning map one-to-one, and any other severity goes out as a normal
            // notification.
            switch (args.Severity)
            {
                case Severity.Error:
                    UserNotification.SendError(args.Message, args.Caption);
                    break;
                case Severity.Warning:
                    UserNotification.SendWarning(args.Message, args.Caption);
                    break;
                default:
                    UserNotification.SendNormal(args.Message, args.Caption);
                    break;
            }
        }

        public void Register<TService, TImplementation>(bool asSingleton) where TImplementation : TService
        {
            // Ninject builds TImplementation, resolving its constructor parameters from this
            // kernel. Without asSingleton, each Get builds a new instance.
            var binding = _kernel.Bind<TService>().To<TImplementation>();
            if (asSingleton) binding.InSingletonScope();
        }

        public void Register<T>(Func<T> factory, bool asSingleton)
        {
            // The factory runs on each activation: once for a singleton, and on every Get
            // otherwise.
            var binding = _kernel.Bind<T>().ToMethod(_ => factory());
            if (asSingleton) binding.InSingletonScope();
        }

        public T Get<T>()
        {
            return _kernel.Get<T>();
        }

        public object Get(Type type)
        {
            return _kernel.Get(type);
        }

        public void Dispose()
        {
            (Locator as IDisposable)?.Dispose();
            // Disposing the kernel also disposes the disposable singletons it created.
            _kernel.Dispose();
        }
    }

    public interface IAppServiceContainer
    {
        T Get<T>();
    }

    public interface IAppServiceRegistrar : IAppServiceContainer
    {
        void Register<TService, TImplementation>(bool asSingleton) where TImplementation : TService;
    }

    public interface ILoggerProvider
    {
        ILogger GetLogger(Type type);

        ILogger GetLogger(string name);

        Type GetLoggerType<T>();

        Type GetLoggerType(Type requestingType);
    }
}
