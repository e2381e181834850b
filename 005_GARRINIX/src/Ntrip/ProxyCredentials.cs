/*
 * Carries a proxy's host name and port for JSON serialization.
 */
using Newtonsoft.Json;

namespace GARRINIX.Ntrip
{
  public class ProxyCredentials
  {
    [JsonProperty]
    public string HostName { get; set; }

    [JsonProperty]
    public int Port { get; set; }
  }
}
