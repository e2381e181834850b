/*
 * Manages the virtual COM ports in the Geode Connect port group and the port virtualization
 * setting. OnLoad checks for the driver and then either loads ports through Refresh or offers to
 * install the driver. Adding and removing ports call the driver installer on a worker thread and
 * then Refresh, which rebuilds Ports on the UI thread. CanSave is recomputed whenever the toggle
 * or any port row changes, and it drives both Save and the unsaved-changes prompt on back
 * navigation.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using Geode.Core.Model;
using LorroMex.Core;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using System.ComponentModel;
using System.Windows;
using Mvvm.Core.Notification;

namespace Geode.WPF.ViewModel;

public class VirtualPortSettingsViewModel : ScreenViewModel<VirtualPortSettingsMessage>, ITitledScreenViewModel
{
    private readonly VirtualPortDriverConfigurator _configurator;
    private readonly IStorageManager _storageManager;
    private readonly AppSettings _settings;
    private readonly ILocations _locations;
    private readonly ILogger _logger;
    private bool _canSave;
    private bool _driverPresent;
    private bool _enableAutoVirtualization;

    /// <summary>
    /// Refresh rebuilds this list wholesale, and each row is subscribed to OnPortPropertyChanged
    /// while it is in the list.
    /// </summary>
    public ObservableCollection<VirtualPortConfigViewModel> Ports { get; set; } = new();

    public VirtualPortSettingsViewModel(VirtualPortDriverConfigurator configurator, IStorageManager storageManager, AppSettings settings, ILocations locations, ILogger logger)
    {
        _configurator = configurator;
        _storageManager = storageManager;
        _settings = settings;
        _locations = locations;
        _logger = logger;
        // Starts from the stored setting, so CanSave stays false until the user changes the
        // toggle.
        _enableAutoVirtualization = settings.EnablePortVirtualization;

        AddCommand = new RelayCommand(AddPort);
        SaveCommand = new RelayCommand(Save);
    }

    public RelayCommand AddCommand { get; set; }

    public bool CanSave
    {
        get => _canSave;
        set => Set(ref _canSave, value);
    }

    public bool EnableAutoVirtualization
    {
        get => _enableAutoVirtualization;
        set
        {
            Set(ref _enableAutoVirtualization, value);
            InvalidateCanSave();
        }
    }

    public VirtualPortSettingsMessage Message { get; private set; }

    public RelayCommand SaveCommand { get; set; }

    public string Title => "Virtual Port Settings";

    private void AddPort()
    {
        var portGuid = Guid.NewGuid();

        _logger.Info($"Creating new port: {portGuid}.");

        // Add to view
        var portVm = new VirtualPortConfigViewModel(portGuid, null, true, DeletePort);
        // The row appears at once as pending. Refresh's rebuild drops it on success, and the catch
        // block removes it on failure.
        portVm.Pending = true;
        Ports.Add(portVm);

        // Driver calls run off the UI thread. The catch also covers a failing Refresh, because
        // Refresh rethrows.
        Task.Run(() =>
        {
            try
            {
                // Add new virtual COM port to the VPD
                GeodeDriverInstaller.AddPort(portGuid, _locations, _logger);

                // Set VPD config
                var config = new PortConfig { Group = VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid, Writable = true };
                _configurator.SetPortConfig(portGuid, config);

                // Refresh replaces the pending row with the port as the driver now reports it.
                Refresh();
            }
            catch (Exception e)
            {
                Application.Current.InvokeOnUI(() => Ports.Remove(portVm));

                _logger.Error("Failed to add virtual port.", e);
                // A Win32Exception whose message contains "canceled by the user" is only logged;
                // every other failure is also shown to the user.
                if (!(e is Win32Exception) || !e.Message.ContainsIgnoreCase("canceled by the user"))
                {
                    UserNotification.SendError($"An error occurred while attempt to add a virtual port: {e.Message}", "Error Adding Port");
                }
            }
        });
    }

    public override bool CanNavigateBack()
    {
        return true;
    }

    private void DeletePort(VirtualPortConfigViewModel port)
    {
        // The row is not removed here; it disappears when Refresh rebuilds Ports without it.
        Task.Run(() =>
        {
            try
            {
                // Delete virtual COM port from the VPD
                GeodeDriverInstaller.RemovePort(port.Guid, _locations, _logger);

                Refresh();
            }
            catch (Exception e)
            {
                _logger.Error("Failed to remove virtual port.", e);
                if (!(e is Win32Exception) || !e.Message.ContainsIgnoreCase("canceled by the user"))
                {
                    UserNotification.SendError($"An error occurred while attempt to remove the virtual port: {e.Message}", "Error Removing Port");
                }
            }
        });
    }

    /// <summary>
    /// Runs as the Yes action of the missing-driver prompt. Because Refresh is awaited, a failed
    /// reload also ends in the install-failed toast.
    /// </summary>
    private async void InstallDrivers()
    {
        try
        {
            await Task.Run(() => GeodeDriverInstaller.Install(_locations, App.Logger));

            ToastNotification.SendSuccess("Driver install completed successfully.", "Install Complete");

            await Task.Run(Refresh);
        }
        catch (Exception e)
        {
            App.Logger.Error($"Error occurred installing Geode drivers. LastError: {Marshal.GetLastWin32Error()}", e);
            ToastNotification.SendError("Driver install completed with errors.", "Install Failed");
        }
    }

    private void InvalidateCanSave()
    {
        // Example: with the stored setting false, setting the toggle to true gives true. Toggling
        // back to false gives false again, unless some port has HasChanges.
        CanSave = EnableAutoVirtualization != _settings.EnablePortVirtualization || Ports.Any(p => p.HasChanges);
    }

    public override void OnLoad(VirtualPortSettingsMessage message)
    {
        // Without the driver, Ports is never loaded and the user is asked whether to install it.
        _driverPresent = _configurator.IsPresent();
        Message = message;

        if (_driverPresent)
        {
            Task.Run(Refresh);
        }
        else
        {
            UserNotification.SendWarning("The virtual port driver does not appear to be installed. Would you like to install the driver now?", "Install Drivers", NotificationPriority.High, UserNotificationAction.ForAction(InstallDrivers, "Yes"), UserNotificationAction.NoOp("No"));
        }
    }

    public override void OnNavigateBack(BackNavigationArgs args)
    {
        if (CanSave)
        {
            // Marking the args handled stops the base navigation. The screen then closes only when
            // one of the prompt actions hides Message.
            args.Handled = true;

            UserNotification.SendWarning("Save your virtual port settings?", "Unsaved Changes", UserNotificationAction.ForAction(() =>
                {
                    Save();

                    // close this message
                    Message?.Hide();

                }, "Save"),
                UserNotificationAction.ForAction(() =>
                {
                    // close this message
                    Message?.Hide();

                }, "Don't Save"));
            return;
        }

        base.OnNavigateBack(args);
    }

    private void OnPortPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InvalidateCanSave();
    }

    private void Refresh()
    {
        try
        {
            _logger.Info("Retrieving port driver configuration.");

            var groupConfig = _configurator.GetGroupConfig(VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid);
            // Ports without a COM index are skipped, so they never get a row.
            var ports = _configurator.GetPortsInGroup(VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid).Where(p => p.ComIndex != null).ToArray();

            _logger.Info($"Driver configured for port \"COM{groupConfig.ComIndex}\". {ports.Length} Ports.");
            // output ports
            for (var i = 0; i < ports.Length; i++)
            {
                _logger.Info($"Ports[{i}]: {ports[i].Guid} COM{ports[i].ComIndex}, {(ports[i].Config.Writable ? "Writable" : "Read-only")}");
            }

            // Collection changes are posted to the UI thread because Refresh runs on worker
            // threads.
            Application.Current.BeginInvokeOnUI(() =>
            {
                // Unsubscribe from old ports
                var oldPorts = Ports.ToArray();
                foreach (var oldPort in oldPorts)
                {
                    // Removing the handlers from old rows stops discarded view models from
                    // recomputing CanSave.
                    oldPort.PropertyChanged -= OnPortPropertyChanged;
                    Ports.Remove(oldPort);
                }

                // Subscribe to new ports
                var newPorts = ports.Select(p => VirtualPortConfigViewModel.FromPortInfo(p, DeletePort))
                    .OrderBy(k => k.Name).ToArray();

                foreach (var newPort in newPorts)
                {
                    // A row the user edited and has not saved keeps the edit.
                    var edited = oldPorts.FirstOrDefault(p => p.Guid == newPort.Guid && p.HasChanges);
                    if (edited != null)
                        newPort.Writable = edited.Writable;
                    // Subscribing after Writable is copied means the copy does not trigger the
                    // handler. InvalidateCanSave runs once after the rows are added.
                    newPort.PropertyChanged += OnPortPropertyChanged;
                }

                Ports.AddRange(newPorts);
                InvalidateCanSave();
            });
        }
        catch (Exception e)
        {
            _logger.Error("Error occurred while fetching driver configuration & status.", e);
            // Rethrown after logging so that the handlers in AddPort and DeletePort notify the
            // user.
            throw;
        }
    }

    private void Save()
    {
        try
        {
            // The setting is persisted before any port is saved, so a port failure below still
            // leaves the new setting stored.
            if (_settings.EnablePortVirtualization != _enableAutoVirtualization)
            {
                // Prompt user for post-save actions
                UserNotification.SendNormal("Enabling or disabling port virtualization requires reconnecting to the active device. This can be done through the change device menu. Enabling or disabling virtualization will interrupt any connections to virtual ports.", "Action Required");

                // Change setting
                _settings.EnablePortVirtualization = _enableAutoVirtualization;
                _settings.Save(_storageManager);
            }

            // Only rows with HasChanges are written to the driver configuration.
            foreach (var port in Ports.Where(p => p.HasChanges))
            {
                port.Save(_configurator);
            }

            // Reached only if every save succeeded. After an exception CanSave stays true, so the
            // back-navigation prompt appears again.
            CanSave = false;
        }
        catch (Exception e)
        {
            _logger.Error("Failed to save virtual port configuration.", e);
            ToastNotification.SendError("An error occurred saving the virtual port configuration.", "Save Error");
        }
    }
}
