using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using GARRINIX.Devices.Geode;
using LorroMex.Logging;
using Newtonsoft.Json;

namespace Geode.Core.Model
{
    /// <summary>
    /// Asks the hardware-info web service (AppSettings.HardwareInfoServiceUrl) for a Geode's part
    /// by its serial number; the service answers with the model's fields as JSON.
    /// </summary>
    public class GeodeWebHardwareInfoRetriever : IGeodeHardwareInfoRetriever
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly ILogger _logger;
        private readonly AppSettings _settings;

        public GeodeWebHardwareInfoRetriever(ILogger logger, AppSettings settings)
        {
            _logger = logger;
            _settings = settings;
        }

        public async Task<GeodeHardwareInfoModel> GetGeodeHardwareInfo(string serial)
        {
            var url = _settings.HardwareInfoServiceUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(serial);
            _logger.InfoFormatted("Requesting hardware info for {0}", serial);
            using (var response = await Client.GetAsync(url).ConfigureAwait(false))
            {
                // The service answers 404 for a serial it knows no part for.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<GeodeHardwareInfoModel>(json);
            }
        }
    }
}
