/*
 * Holds the NTRIP correction-source settings as editable receiver configuration parameters: caster
 * address, port, credentials, GGA sending and mount point. OnRefresh loads these from a setting
 * store, and OnPersistData writes them back under the same keys. Both calls remember that store
 * for later saves. The download button raises PreviewButtonClick, fetches the caster's source
 * table through the socket provider and fills the mount point list. Save only checks that the
 * caster address resolves to a four-byte address.
 */
namespace GARRINIX.Ntrip
{
    using LorroMex.Core.IO;
    using LorroMex.Logging;
    using GARRINIX.Devices;
    using GARRINIX.Devices.Configurations;
    using GARRINIX.Properties;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public class NtripConfiguration : ReceiverConfiguration, IPersistableConfiguration, INtripConfiguration
    {
        /// <summary>
        /// The setting keys are shared by OnPersistData, OnRefresh and the mount point reset in
        /// OnDownloadClicked. Renaming one makes previously stored values unreadable.
        /// </summary>
        public const string CasterIpSetting = "ntrip_caster";
        /// <summary>
        /// The download loop polls every 250 ms. The timeout is therefore noticed at most about 250
        /// ms after 20 seconds have passed.
        /// </summary>
        private const int MountPointDownloadTimeoutMs = 20000;
        public const string MountPointSetting = "ntrip_mountpoint";
        private readonly NtripProxyServerConfiguration _proxyConfiguration;
        public const string PasswordSetting = "ntrip_password";
        public const string PortSetting = "ntrip_port";
        /// <summary>
        /// Raised before any download work. A handler that sets Handled stops the download.
        /// </summary>
        public event EventHandler<HandledAsyncEventArgs> PreviewButtonClick;

        public const string SendGgaSetting = "ntrip_gga";
        private readonly ISocketProvider _socketProvider;
        private readonly NtripUseTlsConfiguration _tlsConfiguration;
        public const string UsernameSetting = "ntrip_username";

        /// <summary>
        /// Stays null until OnPersistData or OnRefresh has run. Until then, a cleared mount point
        /// is not written to any store.
        /// </summary>
        private ISettingStore _lastUsedSettingStore;

        public NtripConfiguration(NtripUseTlsConfiguration tlsConfiguration, NtripProxyServerConfiguration proxyConfiguration, ISocketProvider socketProvider) : base(int.MinValue + 1)
        {
            this._tlsConfiguration = tlsConfiguration;
            this._proxyConfiguration = proxyConfiguration;
            this._socketProvider = socketProvider;
            base.DisplayName = Resources.NTRIPConfiguration;
            // The validators accept empty text, so a blank field is not flagged while editing.
            // IsValid separately requires caster, port and mount point to be non-empty.
            this.CasterParameter = new StringConfigurationParameter(this, Resources.CasterAddress, arg => string.IsNullOrEmpty(arg) || ValidateCasterAddress(arg), true) { InputScope = InputScope.Url };
            this.PortParameter = new StringConfigurationParameter(this, Resources.Port, arg => string.IsNullOrEmpty(arg) || ValidateIntValue(arg), false) { InputScope = InputScope.NumberPad };
            this.UsernameParameter = new StringConfigurationParameter(this, Resources.UsernameCap, null, true) { Value = string.Empty };
            this.PasswordParameter = new StringConfigurationParameter(this, Resources.PasswordCap, null, true) { Value = string.Empty, InputScope = InputScope.Password };
            // GGA sending starts checked, matching the default OnRefresh uses when no value is
            // stored.
            this.SendGgaParameter = new CheckboxConfigurationParameter(this, Resources.SendGGAToCaster, false, "ON", "OFF", null) { IsChecked = true };
            // The button's only action is OnDownloadClicked, which receives the receiver whose
            // logger is used.
            ButtonConfigurationParameter configuration = new ButtonConfigurationParameter(this, Resources.DownloadMountPoints, ButtonConfigurationParameter.New(this.OnDownloadClicked, Resources.Download), Array.Empty<ButtonConfigurationParameter.ButtonAction>());
            // The mount point starts with an empty selectable list. ValidateMountPoint therefore
            // accepts anything until a download fills it.
            this.MountPointParameter = new StringConfigurationParameter(this, Resources.MountPoint, new List<string>(), this.ValidateMountPoint, true);
            base.Parameters.Add(this.CasterParameter);
            base.Parameters.Add(this.PortParameter);
            base.Parameters.Add(this.UsernameParameter);
            base.Parameters.Add(this.PasswordParameter);
            base.Parameters.Add(this.SendGgaParameter);
            base.Parameters.Add(configuration);
            base.Parameters.Add(this.MountPointParameter);
        }

        public StringConfigurationParameter CasterParameter { get; }
        /// <summary>
        /// Passes HostName straight through. If no caster address is set, TryGetHostAddress throws
        /// InvalidOperationException.
        /// </summary>
        public byte[] HostAddress =>
            TryGetHostAddress(this.HostName);
        public string HostName =>
            RemoveUriScheme(this.CasterParameter.Value?.Trim());
        public bool IsValid =>
            (!string.IsNullOrEmpty(this.CasterParameter.Value) && this.CasterParameter.Validate()) && ((!string.IsNullOrEmpty(this.PortParameter.Value) && this.PortParameter.Validate()) && (!string.IsNullOrEmpty(this.MountPointParameter.Value) && this.MountPointParameter.Validate()));
        private StringConfigurationParameter MountPointParameter { get; }
        public StringConfigurationParameter PasswordParameter { get; }
        /// <summary>
        /// Parses on every read, so it throws FormatException when the port text is empty or not a
        /// number.
        /// </summary>
        public int Port =>
            int.Parse(this.PortParameter.Value);
        public StringConfigurationParameter PortParameter { get; }
        public string SelectedMountPoint =>
            this.MountPointParameter.Value;
        public CheckboxConfigurationParameter SendGgaParameter { get; }
        public StringConfigurationParameter UsernameParameter { get; }

        private async Task OnDownloadClicked(IGnssReceiver receiver)
        {
            HandledAsyncEventArgs args = new HandledAsyncEventArgs();
            // Handlers are awaited before the checks below. This lets them cancel the download
            // through Handled before any validation errors are thrown.
            await this.PreviewButtonClick.InvokeAsync<HandledAsyncEventArgs>(this, args);
            if (args.Handled)
            {
                receiver.Logger.Debug("Download mount points aborted, the PreviewButtonClick event was handled.");
            }
            else if (string.IsNullOrEmpty(this.CasterParameter.Value))
            {
                throw new InvalidOperationException("Invalid caster address.");
            }
            else if (string.IsNullOrEmpty(this.PortParameter.Value))
            {
                throw new InvalidOperationException("Invalid port.");
            }
            else
            {
                receiver.Logger.InfoFormatted("Downloading mount points from {0}:{1}", new object[] { this.HostName, this.Port });
                Stopwatch timer = Stopwatch.StartNew();
                // Only the UseTlsSslParameter checkbox and the proxy credentials from the other
                // two configurations affect the fetch.
                Task<NtripSourceTable> fetchTask = NtripSourceTable.Fetch(this.HostName, this.Port, this._socketProvider, receiver.Logger, this._tlsConfiguration.UseTlsSslParameter.IsChecked, this._proxyConfiguration.GetProxyCredentials(), false);
                // The task is polled instead of awaited so the wait can end after 20 seconds. The
                // TimeoutException ends only this method's wait; the fetch task itself is not
                // cancelled here.
                while (!fetchTask.IsCompleted)
                {
                    if (timer.ElapsedMilliseconds > MountPointDownloadTimeoutMs)
                    {
                        receiver.Logger.Error("Fetch mount points is taking longer than expected");
                        throw new TimeoutException("Timeout downloading mount points");
                    }
                    await Task.Delay(250);
                }
                NtripSourceTable table = await fetchTask;
                // A null table, or one with no streams, leaves the previous selectable list and
                // selection unchanged.
                if (table != null)
                {
                    timer.Stop();
                    List<string> mountPoints = new List<string>();
                    foreach (NtripStreamDescriptor stream in table.Streams)
                    {
                        mountPoints.Add(stream.MountPoint);
                    }
                    if (mountPoints.Count > 0)
                    {
                        receiver.Logger.InfoFormatted("Downloaded {0} mount points from {1} in {2} ms", new object[] { mountPoints.Count, this.HostName, timer.ElapsedMilliseconds });
                        this.MountPointParameter.UpdateSelectableItems(mountPoints);
                        // If the current selection is absent from the new list, it is cleared and
                        // saved at once. For example, a stored mount point the caster no longer
                        // lists becomes empty in the last-used store too.
                        if (table.Streams.All<NtripStreamDescriptor>(stream => stream.MountPoint != this.SelectedMountPoint))
                        {
                            this.MountPointParameter.Value = string.Empty;
                            this._lastUsedSettingStore?.Save(MountPointSetting, this.MountPointParameter.Value);
                        }
                    }
                }
            }
        }

        public void OnPersistData(ISettingStore settingStorage)
        {
            // Remembers the store so a later mount point reset can be saved to the same place.
            this._lastUsedSettingStore = settingStorage;
            settingStorage.Save(CasterIpSetting, this.CasterParameter.Value);
            settingStorage.Save(PortSetting, this.PortParameter.Value);
            settingStorage.Save(UsernameSetting, this.UsernameParameter.Value);
            settingStorage.Save(PasswordSetting, this.PasswordParameter.Value);
            // GGA is saved as a bool, while OnRefresh reads it back as text and compares it with
            // "true".
            settingStorage.Save(SendGgaSetting, this.SendGgaParameter.IsChecked);
            settingStorage.Save(MountPointSetting, this.SelectedMountPoint);
        }

        public void OnRefresh(ISettingStore settingStore)
        {
            this._lastUsedSettingStore = settingStore;
            this.CasterParameter.Value = settingStore.Get(CasterIpSetting);
            this.PortParameter.Value = settingStore.Get(PortSetting);
            // Missing credentials become empty strings, while a missing caster, port or mount
            // point stays null.
            this.UsernameParameter.Value = settingStore.Get(UsernameSetting) ?? string.Empty;
            this.PasswordParameter.Value = settingStore.Get(PasswordSetting) ?? string.Empty;
            string value = settingStore.Get(SendGgaSetting);
            // The check is case-sensitive: no stored value gives checked, "true" gives checked,
            // and any other text such as "True" or "false" unchecks it.
            this.SendGgaParameter.IsChecked = value?.Equals("true") ?? true;
            this.MountPointParameter.Value = settingStore.Get(MountPointSetting);
        }

        public override void Refresh(IGnssReceiver receiver)
        {
        }

        private static string RemoveUriScheme(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                return uri;
            }
            if (!uri.StartsWith("http") || !uri.Contains("//"))
            {
                return uri;
            }
            return uri.Remove(0, uri.Split(new char[] { '/' })[0].Length + 2);
        }

        /// <summary>
        /// Only validates; nothing is written to the receiver. An empty address passes without any
        /// lookup.
        /// </summary>
        public override void Save(IGnssReceiver receiver)
        {
            if (!string.IsNullOrEmpty(this.HostName))
            {
                byte[] bytes;
                try
                {
                    bytes = this.TryGetHostAddress(this.HostName);
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception);
                    // Lookup and parse failures, including byte overflow on a part such as "300",
                    // are rethrown as a warning that carries the original message.
                    throw new ConfigurationWarningException("Caster Address does not resolve to an IP address. This may be due to a poor internet connection or invalid caster address: " + exception.Message, "Invalid Caster Address", Array.Empty<Tuple<Action, string>>());
                }
                // Only a four-byte result is accepted. Both "1.2.3", which parses to three bytes,
                // and a non-IPv4 lookup result are rejected.
                if ((bytes == null) || (bytes.Length != 4))
                {
                    throw new ConfigurationWarningException("Caster Address does not resolve to an IP address. This may be due to a poor internet connection or invalid caster address.", "Invalid Caster Address", Array.Empty<Tuple<Action, string>>());
                }
            }
        }

        private byte[] TryGetHostAddress(string casterAddress)
        {
            if (casterAddress == null)
            {
                throw new InvalidOperationException("Caster Address must be set to determine IP");
            }
            for (int i = 0; i < casterAddress.Length; i++)
            {
                char c = casterAddress[i];
                if (!char.IsNumber(c) && (c != '.'))
                {
                    return this._socketProvider.GetHostAddress(casterAddress);
                }
            }
            return casterAddress.Split(new char[] { '.' }).Select(byte.Parse).ToArray();
        }

        public static bool ValidateCasterAddress(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                return false;
            }
            string str = arg.Trim();
            if (!str.Contains("."))
            {
                return false;
            }
            int index = str.IndexOf('.');
            if (((index == 0) || (index == (str.Length - 1))) || (index == (str.Length - 2)))
            {
                return false;
            }
            if (str.StartsWith("http") && (!str.StartsWith("http://") && !str.StartsWith("https://")))
            {
                return false;
            }
            str = RemoveUriScheme(str);
            if (Regex.IsMatch(str.Replace(".", ""), @"^[0-9]*$") && !Regex.IsMatch(str, @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$"))
            {
                return false;
            }
            return Uri.IsWellFormedUriString(str, UriKind.RelativeOrAbsolute);
        }

        /// <summary>
        /// Any int passes, including negative numbers and zero.
        /// </summary>
        public static bool ValidateIntValue(string arg) =>
            int.TryParse(arg, out int _);

        public static bool ValidateIPAddress(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg) || !arg.Contains("."))
            {
                return false;
            }
            string[] parts = arg.Trim().Split(new char[] { '.' });
            if (parts.Length != 4)
            {
                return false;
            }
            foreach (string str in parts)
            {
                if (!byte.TryParse(str, out _))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Any value passes while the selectable list is null or empty. Once mount points are
        /// downloaded, only null is rejected, and an empty string still passes.
        /// </summary>
        private bool ValidateMountPoint(string arg) => 
            ((this.MountPointParameter.SelectableItems == null) || (this.MountPointParameter.SelectableItems.Count <= 0)) || (arg != null);

        public static bool ValidateNotEmpty(string arg) =>
            !string.IsNullOrEmpty(arg);
    }
}
