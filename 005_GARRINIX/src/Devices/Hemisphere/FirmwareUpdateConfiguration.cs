/*
 * Drives a firmware settings page. Refresh loads the installed version through a lazily created
 * firmware manager, checks for a newer one and shows or hides the parameters to match. The buttons
 * start an update with either the latest firmware or one returned by the pick delegate, and the
 * manager's transfer events are forwarded into the progress parameter as status text and
 * percentages. The manager is discarded after every update attempt, so the next refresh or update
 * builds a new one. The setters must run before Refresh: the info retriever is passed only when
 * the manager is created, and the pick delegate decides button visibility during refresh.
 */
using System;
using System.Threading.Tasks;
using LorroMex;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Geode;
using GARRINIX.Devices.Geode.BluetoothFirmware;
using GARRINIX.Devices.Geode.BluetoothFirmware.Installer;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
	public class FirmwareUpdateConfiguration : ReceiverConfiguration, IFirmwareUpdateConfiguration
	{
		private readonly DisplayTextConfigurationParameter _availableVersionParameter;
		private readonly DisplayTextConfigurationParameter _connectViaUsbParameter;
		private readonly DisplayTextConfigurationParameter _currentVersionParameter;
		private readonly ProgressConfigurationParameter _firmwareUpdateProgress;
		private readonly ButtonConfigurationParameter _troubleshootButtonParameter;
		private readonly ButtonConfigurationParameter _updateFirmwareButtonParameter;
		private readonly ButtonConfigurationParameter _updateFirmwareFromFileButtonParameter;
		/// <summary>
		/// Created on first use by GetOrCreateFirmwareManager and cleared after each update
		/// attempt.
		/// </summary>
		private GeodeBluetoothFirmwareManager? _firmwareManager;
		private IGeodeHardwareInfoRetriever? _geodeInfoRetriever;
		private Func<Task<GeodeBluetoothFirmware?>>? _pickFirmwareDelegate;
		/// <summary>
		/// Set by InnerRefresh; the update and error paths dereference it, so a refresh must have
		/// run first.
		/// </summary>
		private HemisphereReceiver? _receiver;
		private Func<Task>? _troubleshootDelegate;

		public FirmwareUpdateConfiguration()
			: base((int)ConfigurationCategory.Firmware)
		{
			DisplayName = "Bluetooth® Firmware";
			Description = "Update the firmware on the receiver.";

			_currentVersionParameter = new DisplayTextConfigurationParameter(this, "Current Firmware Version");

			_availableVersionParameter = new DisplayTextConfigurationParameter(this, "Update");

			// The cancel choice completes at once and does nothing, so only the confirm choice
			// starts an update.
			_updateFirmwareButtonParameter = new ButtonConfigurationParameter(this, "Update Firmware", ButtonConfigurationParameter.New(async _ => await UpdateFirmwareToLatestAsync(), "Update firmware"), ButtonConfigurationParameter.New(_ => Task.CompletedTask, Resources.Cancel))
			{
				ConfirmMessageCaption = "Update Firmware",
				ConfirmMessageText = "An update to the bluetooth firmware is ready to be installed on the connected Geode. The Geode must remain powered on and connected to the computer until the update is complete." +
				                     Environment.NewLine +
				                     Environment.NewLine +
				                     "Click the \"Update firmware\" button below to install the new firmware."
			};

			var updateFirmwareFromFileAction = ButtonConfigurationParameter.New(
				async _ =>
				{
					// This button is made visible only when a pick delegate was set; a null result
					// from the picker means no update is started.
					var firmware = await _pickFirmwareDelegate();
					if (firmware != null)
					{
						await UpdateFirmware(firmware);
					}
				},
				"Update firmware from file");
			_updateFirmwareFromFileButtonParameter = new ButtonConfigurationParameter(this, "Update firmware from file", updateFirmwareFromFileAction);

			_connectViaUsbParameter = new DisplayTextConfigurationParameter(this, string.Empty)
			{
				DisplayText = "Connect to the Geode with a PC via USB to perform a firmware update."
			};

			_troubleshootButtonParameter = new ButtonConfigurationParameter(this, "Troubleshoot", ButtonConfigurationParameter.New(async receiver =>
			{
				if (_troubleshootDelegate != null)
				{
					await _troubleshootDelegate();
				}
			}, "Troubleshoot"));

			_firmwareUpdateProgress = new ProgressConfigurationParameter(this);

			Parameters.Add(_currentVersionParameter);
			Parameters.Add(_availableVersionParameter);
			Parameters.Add(_updateFirmwareButtonParameter);
			Parameters.Add(_updateFirmwareFromFileButtonParameter);
			Parameters.Add(_connectViaUsbParameter);
			Parameters.Add(_troubleshootButtonParameter);
			Parameters.Add(_firmwareUpdateProgress);

			ResetParameters();
		}

		/// <summary>
		/// Unhooks the three handlers and drops the reference, so a later
		/// GetOrCreateFirmwareManager call subscribes to a new manager rather than keeping handlers
		/// on the old one.
		/// </summary>
		private void DisposeFirmwareManager()
		{
			if (_firmwareManager != null)
			{
				_firmwareManager.FirmwareTransferStarted -= OnFirmwareTransferStarted;
				_firmwareManager.FirmwareTransferProgressChanged -= OnFirmwareTransferProgressChanged;
				_firmwareManager.FirmwareTransferComplete -= OnFirmwareTransferComplete;
				_firmwareManager = null;
			}
		}

		private GeodeBluetoothFirmwareManager GetOrCreateFirmwareManager()
		{
			if (_firmwareManager == null)
			{
				_firmwareManager = new GeodeBluetoothFirmwareManager(_receiver!, _receiver!.Logger, _geodeInfoRetriever);
				_firmwareManager.FirmwareTransferStarted += OnFirmwareTransferStarted;
				_firmwareManager.FirmwareTransferProgressChanged += OnFirmwareTransferProgressChanged;
				_firmwareManager.FirmwareTransferComplete += OnFirmwareTransferComplete;
			}
			return _firmwareManager;
		}

		private async Task InnerRefresh(IGnssReceiver receiver)
		{
			// The receiver is stored before the manager is built, since GetOrCreateFirmwareManager
			// reads it. A failed cast or an unreadable installed version throws, and Refresh
			// catches both.
			_receiver = (HemisphereReceiver)receiver;
			var firmwareManager = GetOrCreateFirmwareManager();
			await firmwareManager.LoadAsync();
			if (firmwareManager.InstalledFirmware == null)
			{
				throw new InvalidOperationException("Unable to get installed firmware version. Reboot the Geode and try again.");
			}

			_receiver.Logger.Info($"Detected installed Bluetooth firmware version {firmwareManager.InstalledFirmware.Version}");
			_currentVersionParameter.DisplayText = firmwareManager.InstalledFirmware.Version.ToString(3);
			_currentVersionParameter.TriggerDisplayTextUpdated();
			_availableVersionParameter.IsVisible = true;
			// The latest version is fetched only while the manager has none, so a manager kept
			// from an earlier refresh reuses its earlier result.
			if (firmwareManager.LatestFirmware == null)
			{
				await firmwareManager.CheckForUpdatesAsync(false);
			}

			// An update counts only when a latest version exists and is strictly newer, so equal
			// versions show no update.
			var isUpdateAvailable = firmwareManager.LatestFirmware is not null &&
				                    firmwareManager.LatestFirmware.Version > firmwareManager.InstalledFirmware.Version;
			if(isUpdateAvailable)
			{
				_availableVersionParameter.DisplayText = firmwareManager.LatestFirmware!.Version.ToString(3) + " is available to install.";
				_receiver.Logger.Info($"Bluetooth firmware update available: {firmwareManager.InstalledFirmware.Version} -> {firmwareManager.LatestFirmware!.Version}");
			}
			else
			{
				_availableVersionParameter.DisplayText = "No update available.";
				_receiver.Logger.Info($"No bluetooth firmware update available: {firmwareManager.InstalledFirmware.Version} -> {firmwareManager.LatestFirmware?.Version}");
			}

			_availableVersionParameter.TriggerDisplayTextUpdated();

			// Update buttons can appear only when connected through PORTU; on any other port only
			// the connect-via-USB text is shown.
			if (_receiver!.ConnectedPort == Port.PORTU)
			{
				_connectViaUsbParameter.IsVisible = false;
				_updateFirmwareButtonParameter.IsVisible = isUpdateAvailable;
				_updateFirmwareFromFileButtonParameter.IsVisible = _pickFirmwareDelegate is not null;
			}
			else
			{
				_connectViaUsbParameter.IsVisible = true;
				_updateFirmwareButtonParameter.IsVisible = false;
				_updateFirmwareFromFileButtonParameter.IsVisible = false;
			}
		}

		private void OnFirmwareTransferComplete(object? sender, EventArgs args)
		{
			_firmwareUpdateProgress.Status = "Configuring firmware...";
		}

		private void OnFirmwareTransferProgressChanged(object? sender, ProgressEventArgs args)
		{
			// The 0 format rounds the percentage to a whole number, so 42.6 shows as 43%.
			_firmwareUpdateProgress.Status = $"Installing firmware... {args.ProgressPercent:0}%{Environment.NewLine}Do not turn off the Geode or disconnect it from the computer.";
			_firmwareUpdateProgress.RaiseProgressChanged(args);
		}

		private void OnFirmwareTransferStarted(object? sender, EventArgs args)
		{
			_firmwareUpdateProgress.Status = $"Installing firmware...{Environment.NewLine}Do not turn off the Geode or disconnect it from the computer.";
		}

		/// <summary>
		/// Being async void, callers cannot await it, so every exception is handled here. The
		/// configuration is re-enabled in finally whether the refresh succeeded or not. On failure
		/// the page is reset and an error message replaces the version. Troubleshoot appears only
		/// if a troubleshoot delegate was set.
		/// </summary>
		public override async void Refresh(IGnssReceiver receiver)
		{
			ResetParameters();
			try
			{
				IsEnabled = false;

				await InnerRefresh(receiver);
			}
			catch (Exception e)
			{
				_receiver!.Logger.Warn("Failed to refresh firmware update configuration", e);
				ResetParameters();
				_currentVersionParameter.DisplayText = "Unable to get installed firmware version. Reboot the Geode and try again";
				_currentVersionParameter.TriggerDisplayTextUpdated();
				if (_troubleshootDelegate != null)
				{
					_troubleshootButtonParameter.IsVisible = true;
				}
			}
			finally
			{
				IsEnabled = true;
			}
		}

		/// <summary>
		/// Hides every optional parameter and shows a loading message; the progress parameter is
		/// left untouched.
		/// </summary>
		private void ResetParameters()
		{
			_currentVersionParameter.DisplayText = $"Getting firmware version...";
			_currentVersionParameter.TriggerDisplayTextUpdated();
			_availableVersionParameter.IsVisible = false;
			_connectViaUsbParameter.IsVisible = false;
			_updateFirmwareButtonParameter.IsVisible = false;
			_updateFirmwareFromFileButtonParameter.IsVisible = false;
			_troubleshootButtonParameter.IsVisible = false;
		}

		public void SetGeodeInfoRetriever(IGeodeHardwareInfoRetriever geodeInfoRetriever)
		{
			_geodeInfoRetriever = geodeInfoRetriever;
		}

		public void SetPickFirmwareDelegate(Func<Task<GeodeBluetoothFirmware?>> pickFirmwareDelegate)
		{
			_pickFirmwareDelegate = pickFirmwareDelegate;
		}

		public void SetTroubleshootDelegate(Func<Task> troubleshootDelegate)
		{
			_troubleshootDelegate = troubleshootDelegate;
		}

		/// <summary>
		/// Runs one installation and reports it through the progress parameter. Incompatible
		/// firmware and HTTP failures only report an error, while any other exception also disables
		/// the receiver and its data provider. The reported error wraps the original exception with
		/// a user-facing reason.
		/// </summary>
		private async Task UpdateFirmware(GeodeBluetoothFirmware firmware)
		{
			try
			{
				_firmwareUpdateProgress.RaiseProgressStarted();
				_firmwareUpdateProgress.Status = "Preparing to install firmware...";
				await GetOrCreateFirmwareManager().UpdateFirmwareAsync(firmware);

				_firmwareUpdateProgress.Status = "Firmware update complete. Restart your Geode. Pair all Bluetooth® devices connected to the Geode.";
				_firmwareUpdateProgress.RaiseProgressComplete();
			}
			catch (Exception e)
			{
				string reason;
				switch (e)
				{
					case IncompatibleFirmwareException _:
						reason = "This firmware is incompatible with your Geode.";
						break;

					case System.Net.Http.HttpRequestException _:
						reason = "Please check your network connection and ensure your application is up to date.";
						break;

					default:
						reason = "Failed to upgrade firmware. Please reboot the Geode and try again.";
						_receiver!.Disable();
						_receiver!.DataProvider?.Disable();
						break;
				}

				_firmwareUpdateProgress.Status = "Failed to upgrade firmware";
				var exception = new Exception(reason, e);
				_firmwareUpdateProgress.RaiseProgressError(new ExceptionEventArgs(exception));
				_receiver!.Logger.Warn("Failed to upgrade firmware", e);
			}
			finally
			{
				DisposeFirmwareManager();
			}
		}

		/// <summary>
		/// Relies on LatestFirmware being set on the current manager; the button that calls this is
		/// shown only after a refresh found that value present and newer.
		/// </summary>
		private Task UpdateFirmwareToLatestAsync()
		{
			return UpdateFirmware(GetOrCreateFirmwareManager().LatestFirmware!);
		}
	}
}
