using Newtonsoft.Json;

namespace LorroMex.Core.Licensing
{
    /// <summary>
    ///     Represents a software client with a license.
    /// </summary>
    public class LicenseDevice
    {
        /// <summary>
        ///     Gets or sets the registration number for the client.
        /// </summary>
        [JsonProperty("regnum", NullValueHandling = NullValueHandling.Ignore)]
        public string RegistrationNumber { get; set; }

        /// <summary>
        ///     Gets or sets the client device identifier.
        /// </summary>
        [JsonProperty("machineid", NullValueHandling = NullValueHandling.Ignore)]
        public string DeviceId { get; set; }

        /// <summary>
        ///     Gets or sets the client device name.
        /// </summary>
        [JsonProperty("machinename", NullValueHandling = NullValueHandling.Ignore)]
        public string DeviceName { get; set; }
    }
}
