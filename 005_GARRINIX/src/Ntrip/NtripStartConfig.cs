/*
 * Provides the corrections section's start/stop button for an RTK corrections connection, choosing
 * between an NTRIP caster and a direct IP source from the selected RTK protocol. The constructor
 * registers the button and an advanced-options text line and subscribes to the shared
 * NtripController's Disconnected and StateChanged events, both of which recompute the button's
 * checked state and label. A click first raises PreviewButtonClick. It then validates the selected
 * protocol's configuration and either connects with values read from the held sub-configurations
 * or disconnects. Refresh brings the TLS and proxy settings up to date and summarises which of
 * them are on.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Properties;

namespace GARRINIX.Ntrip
{
    /// <summary>
    /// A <see cref="ReceiverConfiguration"/> for starting an NTRIP session.
    /// </summary>
    /// <seealso cref="GARRINIX.Devices.Configurations.ReceiverConfiguration" />
    public class NtripStartConfig : ReceiverConfiguration, INtripConfiguration, IPersistableConfiguration
    {
        #region Fields

        /// <summary>
        /// The sub-configurations are held by reference and read each time the button is clicked,
        /// so edits made after construction take effect on the next start.
        /// </summary>
        private readonly NtripController _controller;
        private readonly DirectIpConfiguration _directIpConfig;
        private readonly NtripConfiguration _ntripConfig;

        private readonly NtripProxyServerConfiguration _proxyConfig;
        private readonly RtkProtocolConfiguration _rtkProtocolConfig;
        private readonly NtripUseTlsConfiguration _tlsConfig;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NtripStartConfig" /> class.
        /// </summary>
        /// <param name="controller">The controller.</param>
        /// <param name="ntripConfig">The NTRIP configuration.</param>
        /// <param name="tlsConfig">The TLS configuration.</param>
        /// <param name="proxyConfig">The proxy configuration.</param>
        /// <param name="rtkProtocolConfig">The RTK protocol configuration.</param>
        /// <param name="directIpConfig">The direct IP configuration.</param>
        public NtripStartConfig(NtripController controller, NtripConfiguration ntripConfig,
            NtripUseTlsConfiguration tlsConfig, NtripProxyServerConfiguration proxyConfig,
            RtkProtocolConfiguration rtkProtocolConfig, DirectIpConfiguration directIpConfig)
            : base((int) ReceiverConfigSection.Corrections)
        {
            _controller = controller;
            _ntripConfig = ntripConfig;
            _tlsConfig = tlsConfig;
            _proxyConfig = proxyConfig;
            _rtkProtocolConfig = rtkProtocolConfig;
            _directIpConfig = directIpConfig;

            DisplayName = Resources.NtripRtkConnection;
            // The button opens with the start label; InvalidateButton later swaps it between start
            // and stop as the controller state changes.
            StartButtonParameter = new ButtonConfigurationParameter(this, Resources.StartNtripRtk,
                ButtonConfigurationParameter.New(OnStartClicked, Resources.StartNtripRtk), true);

            // Refresh sets this line's visibility and text from the TLS and proxy settings.
            EnabledAdvancedOptionsParameter = new DisplayTextConfigurationParameter(this, "Advanced");

            Parameters.Add(StartButtonParameter);
            Parameters.Add(EnabledAdvancedOptionsParameter);

            // Both subscriptions route to InvalidateButton, keeping the button in step with
            // controller state changes that this class did not start.
            _controller.Disconnected += OnNtripControllerDisconnected;
            _controller.StateChanged += OnNtripStateChanged;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the parameter that displays which advanced options (TLS/SSL, proxy server) are enabled.
        /// </summary>
        /// <value>The enabled advanced options parameter.</value>
        public DisplayTextConfigurationParameter EnabledAdvancedOptionsParameter { get; }

        /// <summary>
        /// Gets the start button parameter.
        /// </summary>
        /// <value>The start button parameter.</value>
        public ButtonConfigurationParameter StartButtonParameter { get; }

        /// <summary>
        /// Occurs when the start button is pressed.
        /// </summary>
        public event EventHandler<HandledAsyncEventArgs> PreviewButtonClick;

        #endregion

        #region Methods

        private void InvalidateButton()
        {
            // The button counts as on while connecting as well as once corrections are applied;
            // the click handler itself decides start or stop from Connected, not from this state.
            StartButtonParameter.IsChecked = _controller.State == NtripState.CorrectionsApplied ||
                                             _controller.State == NtripState.Connecting;
            StartButtonParameter.Label = StartButtonParameter.IsChecked
                ? Resources.StopNtripRtk
                : Resources.StartNtripRtk;
        }

        private void OnNtripControllerDisconnected(object sender, NtripStreamDisconnectedEventArgs ntripStreamDisconnectedEventArgs)
        {
            InvalidateButton();
        }

        #endregion

        #region Event Handlers

        private void OnNtripStateChanged(object sender, EventArgs e)
        {
            InvalidateButton();
        }

        /// <summary>
        /// Called when a <see cref="GARRINIX.Devices.GnssDevice" /> [persist data].
        /// </summary>
        /// <param name="settingStorage">The setting storage.</param>
        public void OnPersistData(ISettingStore settingStorage)
        { }

        /// <summary>
        /// Called when a <see cref="GARRINIX.Devices.GnssDevice" /> [refresh].
        /// </summary>
        /// <param name="settingStore">The setting store.</param>
        public void OnRefresh(ISettingStore settingStore)
        {
            // Only the TLS and proxy settings are reloaded from the store; the NTRIP and direct IP
            // settings are left unchanged here.
            _tlsConfig.OnRefresh(settingStore);
            _proxyConfig.OnRefresh(settingStore);
        }

        /// <summary>
        /// Indicates when the start/stop is clicked.
        /// </summary>
        /// <param name="receiver">The receiver.</param>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">
        /// Configuration_NtripInvalidMessage
        /// or
        /// Configuration_DirectIpInvalidMessage
        /// </exception>
        private async Task OnStartClicked(IGnssReceiver receiver)
        {
            // A subscriber that sets Handled cancels the click before any validation or
            // connection, and the button state is not recomputed.
            var args = new HandledAsyncEventArgs();
            await PreviewButtonClick.InvokeAsync(this, args);
            if(args.Handled)
            {
                _controller.Logger.Debug("Start NTRIP aborted, the PreviewButtonClick event was handled.");
                return;
            }

            // Only the configuration for the selected protocol is checked; an invalid one throws
            // before any connection attempt or label change.
            if (_rtkProtocolConfig.Parameter.SelectedRtkProtocol == RtkProtocol.Ntrip &&
                !_ntripConfig.IsValid)
                throw new InvalidOperationException(Resources.Configuration_NtripInvalidMessage);
            if (_rtkProtocolConfig.Parameter.SelectedRtkProtocol == RtkProtocol.DirectIp &&
                !_directIpConfig.IsValid)
                throw new InvalidOperationException(Resources.Configuration_DirectIpInvalidMessage);

            try
            {
                // The same button toggles: an unconnected controller is started, a connected one
                // is disconnected.
                if (!_controller.Connected)
                {
                    _controller.Logger.Info("User starting NTRIP");
                    // This interim label shows while Connect is awaited; the finally block
                    // replaces it from the resulting state.
                    StartButtonParameter.Label = Resources.Starting_;
                    try
                    {
                        if (_rtkProtocolConfig.Parameter.SelectedRtkProtocol == RtkProtocol.DirectIp)
                        {
                            // Direct IP passes an empty mount point, no authentication, no
                            // credentials and no GGA. int.Parse throws on non-numeric port text,
                            // which the catch below handles like a failed connect. The final
                            // argument is true here and false in the NTRIP branch.
                            await _controller.Connect(_directIpConfig.HostNameParameter.Value,
                                int.Parse(_directIpConfig.PortParameter.Value), string.Empty,
                                NTripAuthenticationType.None, null, false, _tlsConfig.UseTlsSslParameter.IsChecked,
                                _proxyConfig.GetProxyCredentials(), true);
                        }
                        else
                        {
                            // Basic authentication is used unless both username and password are
                            // blank; e.g. username "a" with an empty password gives Basic with
                            // that empty password.
                            var ntripAuthenticationType =
                                string.IsNullOrWhiteSpace(_ntripConfig.UsernameParameter.Value) &&
                                string.IsNullOrWhiteSpace(_ntripConfig.PasswordParameter.Value)
                                    ? NTripAuthenticationType.None
                                    : NTripAuthenticationType.Basic;
                            // Credentials are built even when the authentication type is None.
                            var credentials = new NetworkCredential(_ntripConfig.UsernameParameter.Value,
                                _ntripConfig.PasswordParameter.Value);

                            await _controller.Connect(_ntripConfig.HostName, _ntripConfig.Port,
                                _ntripConfig.SelectedMountPoint, ntripAuthenticationType, credentials,
                                _ntripConfig.SendGgaParameter.IsChecked, _tlsConfig.UseTlsSslParameter.IsChecked,
                                _proxyConfig.GetProxyCredentials(), false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the label is reset and the error logged before rethrowing, so
                        // the caller still sees the exception.
                        StartButtonParameter.Label = Resources.StartNtripRtk;
                        _controller.Logger.Error(ex.Message, ex);
                        throw;
                    }
                }
                else
                {
                    _controller.Logger.Info("User disconnecting NTRIP");
                    _controller.Disconnect();
                }
            }
            finally
            {
                // Runs after a start, a failed start or a disconnect, so the label and checked
                // state end up matching the controller's state.
                InvalidateButton();
            }
        }

        /// <summary>
        /// Refreshes the specified receiver.
        /// </summary>
        /// <param name="receiver">The receiver.</param>
        public override void Refresh(IGnssReceiver receiver)
        {
            // Sub-configurations are refreshed first so that the TLS flag and proxy credentials
            // read below are current.
            _tlsConfig.Refresh(receiver);
            _proxyConfig.Refresh(receiver);

            var tlsEnabled = _tlsConfig.UseTlsSslParameter.IsChecked;
            // A proxy counts as enabled when GetProxyCredentials returns an object, the same
            // non-null test used to decide on tunnelling when fetching and streaming.
            var proxyEnabled = _proxyConfig.GetProxyCredentials() != null;

            // With neither option on, the text line is hidden and its previous text is left in
            // place.
            if (!tlsEnabled && !proxyEnabled)
            {
                EnabledAdvancedOptionsParameter.IsVisible = false;
                return;
            }

            EnabledAdvancedOptionsParameter.IsVisible = true;
            string message = "";

            // With both options on, the text is the TLS message, a space, then the proxy message;
            // with only TLS on, Trim drops the trailing space.
            if (tlsEnabled)
                message += Resources.Configuration_NtripTlsEnabledMessage + " ";

            if (proxyEnabled)
                message += Resources.Configuration_NtripProxyServerEnabledMessage;

            EnabledAdvancedOptionsParameter.DisplayText = message.Trim();
        }
        #endregion
    }
}
