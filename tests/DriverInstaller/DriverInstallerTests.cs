/*
 * Runs the installer executable under mono in a private temporary directory. LD_LIBRARY_PATH
 * points at the test output so the native device library is loaded, and WINDEVICES_STATE names the
 * state file that library keeps. The constructor copies the executable and its config there and
 * writes minimal INFs for each architecture. Each test runs installer commands, then checks the
 * exit code, the printed output and the device, group and port lines of the state file. Dispose
 * deletes the directory, so no state carries over between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.DriverInstaller
{
    /// <summary>
    /// Runs GeodeDriverInstallerManaged.exe under Mono, as a user does, against the stand-in of
    /// Windows device installation (stubs/WinDevices), and reads the stand-in's state file.
    /// </summary>
    public sealed class DriverInstallerTests : IDisposable
    {
        private const string PortsClass = "{4d36e978-e325-11ce-bfc1-08002be10318}";
        private const string SystemClass = "{4d36e97d-e325-11ce-bfc1-08002be10318}";
        private const string GroupGuid = "{69289f64-09dd-4066-8d01-99b122bfc3a3}";
        private const string PortGuid = "3b5c8e2a-6d1f-4a7e-9c20-1f0e5a7b9d44";
        private const int ExitFailure = 255; // Main's -1, as a Unix exit status

        /// <summary>
        /// Created per test, since xUnit constructs the class anew for each test method.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("geode-installer-").FullName;

        public DriverInstallerTests()
        {
            foreach (var file in new[] { "GeodeDriverInstallerManaged.exe", "GeodeDriverInstallerManaged.exe.config" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(_dir, file));
            }

            // The INFs Program.cs looks for beside the exe; the stand-in reads their class.
            foreach (var arch in new[] { "x64", "x86" })
            {
                // Each INF holds only a Version section with Class and ClassGuid.
                WriteInf($"VirtualPortDriver/{arch}/VirtualPort.inf", "Ports", PortsClass);
                WriteInf($"VirtualPortDriver/{arch}/VirtualPortHost.inf", "System", SystemClass);
                WriteInf($"GeodeLocationDriver/{arch}/geodegnss.inf", "Sensor", "{5175d334-c371-4806-b3ba-71fd53c9258d}");
            }
        }

        private string StatePath => Path.Combine(_dir, "windevices.state");

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void Install_InstallsPortHostPortAndLocationDriver_AndConfiguresPorts()
        {
            // A full install creates three devices in the order port, port host, location driver,
            // each with an INF recorded in column 6, where '-' would mean none.
            Assert.Equal(0, Run("install").Code);

            Assert.Equal(new[] { @"Root\VirtualPort", @"Root\VirtualPortHost", @"Root\GeodeGnss" }, Devices().Select(d => d[3]));
            Assert.All(Devices(), d => Assert.NotEqual("-", d[6]));
            // Install also writes the Geode group line and puts the created port (its GUID
            // property, column 5) and two fixed port GUIDs into that group.
            Assert.Contains($"group {GroupGuid} 0 115200 1 Geode Connect Port Group", State());
            string createdPort = Devices()[0][5];
            foreach (var port in new[] { createdPort, "{6fba4573-829b-41d3-a6c6-ce5cb6ccb3b7}", "{52fd8015-c25f-4440-9b58-81763757f143}" })
            {
                Assert.Contains($"port {port} {GroupGuid} 1", State());
            }
        }

        [Fact]
        public void SecondInstall_UpdatesDriversAndKeepsDevicesAndPortSettings()
        {
            Run("install");
            string port = Devices()[0][5];
            // Drop the drivers and the port host's settings: an update puts back only the drivers.
            File.WriteAllLines(StatePath, Devices().Select(d => string.Join(" ", d.Take(6)) + " -"));

            Assert.Equal(0, Run("install").Code);

            Assert.Equal(3, Devices().Length);
            Assert.All(Devices(), d => Assert.NotEqual("-", d[6]));
            Assert.Equal(port, Devices()[0][5]);
            Assert.DoesNotContain(State(), l => l.StartsWith("group") || l.StartsWith("port"));
        }

        /// <summary>
        /// Options match without regard to case, and an option given alone without 'install' still
        /// runs an install.
        /// </summary>
        [Theory]
        [InlineData(new[] { @"Root\VirtualPort", @"Root\VirtualPortHost" }, "install", "/nolocation")]
        [InlineData(new[] { @"Root\GeodeGnss" }, "install", "/NoPort")]
        [InlineData(new[] { @"Root\GeodeGnss" }, "/noport")]
        public void Install_SkipsTheDriverAnOptionNames(string[] expected, params string[] args)
        {
            Assert.Equal(0, Run(args).Code);
            Assert.Equal(expected, Devices().Select(d => d[3]));
        }

        [Fact]
        public void Install_RemovesLegacyPortHostAndPorts()
        {
            // A legacy host and port with no property; a /nolocation run must remove them and
            // leave only the two new port devices.
            File.WriteAllLines(StatePath, new[]
            {
                $@"device 0 {SystemClass} Root\VirtualComHost - - /legacy/host.inf",
                $@"device 1 {PortsClass} VirtualComHost\Port - - /legacy/port.inf"
            });

            Assert.Equal(0, Run("install", "/nolocation").Code);

            Assert.Equal(new[] { @"Root\VirtualPort", @"Root\VirtualPortHost" }, Devices().Select(d => d[3]));
        }

        [Fact]
        public void AddPort_AddsPortWithItsGuid_RemovePortRemovesIt_AndAnUnknownGuidFails()
        {
            // addport takes the GUID without braces and stores it braced as the device's property
            // value.
            Assert.Equal(0, Run("addport", PortGuid).Code);
            var port = Assert.Single(Devices());
            Assert.Equal(new[] { @"Root\VirtualPort", "{" + PortGuid + "}" }, new[] { port[3], port[5] });

            Assert.Equal(0, Run("removeport", PortGuid).Code);
            Assert.Empty(Devices());

            // Removing a GUID that no longer matches any device exits with -1, seen here as 255.
            var (code, output) = Run("removeport", PortGuid);
            Assert.Equal(ExitFailure, code);
            Assert.Contains("Failed to find port", output);
        }

        [Fact]
        public void AddPort_WithBadGuid_PrintsUsageAndFails()
        {
            // A GUID that does not parse prints the error and the usage text and creates no
            // device.
            var (code, output) = Run("addport", "not-a-guid");

            Assert.Equal(ExitFailure, code);
            Assert.Contains("Invalid port GUID.", output);
            Assert.Contains("addport <guid>", output);
            Assert.Empty(Devices());
        }

        [Fact]
        public void Uninstall_RemovesEveryDevice()
        {
            Run("install");
            Run("addport", PortGuid);

            // Uninstall removes the installed devices and the separately added port alike.
            Assert.Equal(0, Run("uninstall").Code);

            Assert.Empty(Devices());
        }

        private void WriteInf(string relativePath, string className, string classGuid)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, $"[Version]\nSignature=\"$Windows NT$\"\nClass={className}\nClassGuid={classGuid}\n");
        }

        private (int Code, string Output) Run(params string[] args)
        {
            // Only standard output is captured; arguments go through ArgumentList, so each reaches
            // mono as one argument without shell quoting.
            var start = new ProcessStartInfo("mono") { WorkingDirectory = _dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(_dir, "GeodeDriverInstallerManaged.exe"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            // MONO_IOMAP=all lets mono map Windows-style paths and case, and WINDEVICES_STATE
            // tells the native library where its state file is.
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
            start.Environment["WINDEVICES_STATE"] = StatePath;

            using var process = Process.Start(start);
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>
        /// A missing file reads as no lines, so Devices() is empty before the first run.
        /// </summary>
        private string[] State() => File.Exists(StatePath) ? File.ReadAllLines(StatePath) : Array.Empty<string>();

        /// <summary>
        /// Device records, split: inst, class, hardware ids, property key, property value, inf.
        /// The leading "device" word is kept at index 0, so the hardware id is at 3.
        /// </summary>
        private string[][] Devices() => State().Where(l => l.StartsWith("device ")).Select(l => l.Split(' ', 7)).ToArray();
    }
}
