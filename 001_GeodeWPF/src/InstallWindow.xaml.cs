/*
 * The install type is read once at construction and drives the heading, the button text and which
 * branch runs. Clicking either relaunches elevated or runs Install or Uninstall on a worker
 * thread, then reports the outcome in Status. Install copies the program folder under the install
 * name, installs the drivers and launches the installed copy. Uninstall removes the drivers, then
 * the installed executables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace Geode.WPF
{
    /// <summary>
    /// Installs, upgrades or uninstalls the program as App.GetInstallType decides: the running
    /// program's files are copied to the install folder (or removed from it) and the drivers are
    /// installed (or removed) through GeodeDriverInstaller. Without administrator rights the
    /// program first starts itself again elevated.
    /// </summary>
    public partial class InstallWindow : Window
    {
        private readonly WpfServicesProvider _services;
        private readonly InstallType _installType;

        public InstallWindow(WpfServicesProvider services)
        {
            InitializeComponent();
            _services = services;
            _installType = App.GetInstallType();
            Heading.Text = $"{_installType} {Properties.Resources.AppName} {services.Version}";
            ActionButton.Content = _installType.ToString();
        }

        private async void OnActionClicked(object sender, RoutedEventArgs e)
        {
            if (!_services.IsAdmin)
            {
                Status.Text = "Administrator rights are needed.";
                // Passes -i to the elevated instance; this instance returns with its buttons still
                // enabled.
                _services.RestartElevated("-i");
                return;
            }

            // Both buttons are disabled while the work runs and only Close is re-enabled, so the
            // action runs at most once per window.
            ActionButton.IsEnabled = CloseButton.IsEnabled = false;
            Status.Text = "Working…";
            try
            {
                // Task.Run keeps the file copies and the wait for the elevated tool off the UI
                // thread; after the await, the code resumes on the UI thread, where Status can be
                // set.
                if (_installType == InstallType.Uninstall)
                    await Task.Run(Uninstall);
                else
                    await Task.Run(Install);

                Status.Text = $"{_installType} complete.";
            }
            catch (Exception exception)
            {
                App.Logger.Error($"{_installType} failed.", exception);
                Status.Text = $"{_installType} failed: {exception.Message}";
            }

            CloseButton.IsEnabled = true;
        }

        private void Install()
        {
            var exe = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            var source = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var target = Path.GetDirectoryName(Locations.LocalInstallLocation);
            App.Logger.InfoFormatted("Installing from {0} to {1}", source, target);
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                // The program and its config take the install name.
                var name = Path.GetFileName(file);
                // Example: if the executable is App.exe, App.exe.config becomes InstallFileName
                // followed by .config; other files keep their names. Only top-level files are
                // copied, and existing ones are overwritten.
                if (name.StartsWith(exe, StringComparison.OrdinalIgnoreCase))
                    name = Locations.InstallFileName + name.Substring(exe.Length);
                File.Copy(file, Path.Combine(target, name), true);
            }

            // Drivers are installed only after the files are copied; if this throws, the copied
            // files stay and the installed copy is not launched.
            GeodeDriverInstaller.Install(_services.Locations, App.Logger);
            Process.Start(Locations.LocalInstallLocation, "-launch");
        }

        private void Uninstall()
        {
            GeodeDriverInstaller.Uninstall(_services.Locations, App.Logger);
            // Drivers are removed first; then only the files at these two paths are deleted, and
            // any that are missing are skipped.
            foreach (var location in new[] { Locations.LocalInstallLocation, Locations.AllUsersInstallLocation })
            {
                if (File.Exists(location))
                {
                    App.Logger.InfoFormatted("Removing {0}", location);
                    File.Delete(location);
                }
            }
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
