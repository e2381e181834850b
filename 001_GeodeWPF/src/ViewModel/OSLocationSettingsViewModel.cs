using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using Geode.Core.Model;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;

namespace Geode.WPF.ViewModel;

/// <summary>
/// Shows where the Windows location driver reads the receiver from and its status, and turns it
/// on (following the current device) or off.
/// </summary>
public class OSLocationSettingsViewModel : ScreenViewModel<OSLocationSettingsMessage>, ITitledScreenViewModel
{
    private readonly LocationDriverConfigurator _configurator;
    private readonly AppSettings _settings;
    private readonly IStorageManager _storageManager;
    private readonly ILogger _logger;
    private bool _driverPresent;
    private string _source;
    private string _status;

    public OSLocationSettingsViewModel(LocationDriverConfigurator configurator, AppSettings settings, IStorageManager storageManager, ILogger logger)
    {
        _configurator = configurator;
        _settings = settings;
        _storageManager = storageManager;
        _logger = logger;
        EnableCommand = new RelayCommand(() => SetEnabled(true));
        DisableCommand = new RelayCommand(() => SetEnabled(false));
    }

    public string Title => "OS Location";

    public bool DriverPresent
    {
        get => _driverPresent;
        private set => Set(ref _driverPresent, value);
    }

    /// <summary>
    /// The port the driver reads, with its baud rate; empty when the driver is off.
    /// </summary>
    public string Source
    {
        get => _source;
        private set => Set(ref _source, value);
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public RelayCommand EnableCommand { get; }

    public RelayCommand DisableCommand { get; }

    public override void OnLoad(OSLocationSettingsMessage message)
    {
        Task.Run(Refresh);
    }

    /// <summary>
    /// Reads the driver's configuration and status.
    /// </summary>
    public void Refresh()
    {
        try
        {
            DriverPresent = _configurator.IsPresent();
            if (!DriverPresent)
            {
                Source = string.Empty;
                Status = "The location driver is not installed.";
                return;
            }

            var config = _configurator.GetConfig();
            var status = _configurator.GetStatus();
            Source = string.IsNullOrEmpty(config.PortName) ? string.Empty : $"{config.PortName} @ {config.BaudRate}";
            Status = status.Error != LocationDriverError.None
                ? $"Error: {status.Error} ({status.InnerError})"
                : status.Active ? "Reporting location." : "Not reporting.";
        }
        catch (Exception e)
        {
            _logger.Error("Failed to read the location driver.", e);
            Status = $"Failed to read the location driver: {e.Message}";
        }
    }

    /// <summary>
    /// On points the driver at the current device and keeps it following later devices; off
    /// clears its source. The choice is saved.
    /// </summary>
    private void SetEnabled(bool enabled)
    {
        _settings.EnableLocationDriver = enabled;
        _settings.Save(_storageManager);
        Task.Run(() =>
        {
            if (enabled)
                _configurator.ConfigureForCurrentDevice(true);
            else
                _configurator.DisableLocation();
            Refresh();
            ToastNotification.SendNormal(enabled ? "The location driver follows the connected device." : "The location driver is off.", Title);
        });
    }
}
