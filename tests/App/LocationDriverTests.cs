using System.IO;
using System.IO.Ports;
using Geode.Core.Model;
using Geode.WPF;
using GARRINIX.Devices;
using LorroMex;
using Xunit;

namespace Tests.App
{
    /// <summary>
    /// The location driver's configuration and status through LocationDriverConfigurator and its
    /// IOCTLs, answered by the native stand-in (stubs/WinDevices), which .NET loads as
    /// setupapi.dll.so and kernel32.dll.so and which keeps its state in the current directory.
    /// </summary>
    public class LocationDriverTests
    {
        [Fact]
        public void ConfigIsSetAndReadBack_AndStatusTellsWhetherTheSourceOpens()
        {
            var dir = Directory.CreateTempSubdirectory("geode-gnss-").FullName;
            File.WriteAllText(Path.Combine(dir, "windevices.state"), "device 1 {5175d334-c371-4806-b3ba-71fd53c9258d} Root\\GeodeGnss - - geodegnss.inf\n");
            var source = Path.Combine(dir, "ttyGNSS0");
            File.WriteAllText(source, string.Empty);
            var previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try
            {
                var logger = new DebugLogger();
                var configurator = new LocationDriverConfigurator(new GnssReceiverHost(null, logger), new VirtualPortDriverConfigurator(logger), new AppSettings(), logger);
                Assert.True(configurator.IsPresent());

                var guid = System.Guid.NewGuid();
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
                config.UseVirtualPort = false;
                configurator.SetConfig(config);
                var status = configurator.GetStatus();
                Assert.True(status.Active);
                Assert.Equal(LocationDriverError.None, status.Error);

                configurator.DisableLocation();
                Assert.Equal(string.Empty, configurator.GetConfig().PortName);
                Assert.False(configurator.GetStatus().Active);
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }
    }
}
