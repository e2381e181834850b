using System;
using Geode.Core.IoC;
using Geode.Core.Model;
using LorroMex.Core.IO;
using Mvvm.Core;

namespace Geode.Core
{
    public enum PlatformType
    {
        Wpf,
    }

    /// <summary>
    /// What a platform hands the core: its services, registered through Load, and the pieces the
    /// main module registers for it.
    /// </summary>
    public interface IGeodePlatformServices : IApplication
    {
        void Load(IAppServiceRegistrar iocContainer);

        ILoggerProvider LogProvider { get; }

        IApplication App { get; }

        /// <summary>
        /// Null to use the core's locator.
        /// </summary>
        IViewModelLocator Locator { get; }

        ISmartSerialPortProvider SerialPortProvider { get; }

        ISocketProvider SocketProvider { get; }

        ILocations Locations { get; }

        IDeviceManager DeviceManager { get; }
    }
}
