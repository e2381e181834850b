/*
 * Carries a user's registration details and the server's reply in one shape. The JSON names set
 * here are the field names GetPostVariables posts, and the reply is read back into the same type.
 * Null properties are left out when serializing, so unset fields are not posted. IsRegistered is a
 * plain bool and is always written, and the error map is filled from the reply's error object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorroMex.Core.Licensing
{
    public class RegistrationData
    {
        [JsonProperty("address", NullValueHandling = NullValueHandling.Ignore)]
        public string Address { get; set; }

        [JsonProperty("city", NullValueHandling = NullValueHandling.Ignore)]
        public string City { get; set; }

        [JsonProperty("company", NullValueHandling = NullValueHandling.Ignore)]
        public string Company { get; set; }

        [JsonProperty("country", NullValueHandling = NullValueHandling.Ignore)]
        public string Country { get; set; }

        [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
        public string Email { get; set; }

        [JsonProperty("email_confirm", NullValueHandling = NullValueHandling.Ignore)]
        public string EmailConfirm { get; set; }

        [JsonProperty("firstname", NullValueHandling = NullValueHandling.Ignore)]
        public string FirstName { get; set; }

        [JsonProperty("lastname", NullValueHandling = NullValueHandling.Ignore)]
        public string LastName { get; set; }

        [JsonProperty("state", NullValueHandling = NullValueHandling.Ignore)]
        public string State { get; set; }

        [JsonProperty("postalcode", NullValueHandling = NullValueHandling.Ignore)]
        public string PostalCode { get; set; }

        [JsonProperty("softwarekey", NullValueHandling = NullValueHandling.Ignore)]
        public string SoftwareKey { get; set; }

        /// <summary>
        /// Defaults to false when the reply omits it; LicenseManager.Register only updates its
        /// state when this is true.
        /// </summary>
        [JsonProperty("registered", NullValueHandling = NullValueHandling.Ignore)]
        public bool IsRegistered { get; set; }

        // put the response error message from json
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string,string> Errors { get; set; }
    }
}
