using System;
using Newtonsoft.Json;

namespace LorroMex.Core.Licensing
{
    /// <summary>
    ///     Represents an individual feature unlock attribute for a client license.
    /// </summary>
    public class LicenseAttribute
    {
        /// <summary>
        /// Gets or sets a feature description.
        /// </summary>
        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }

        /// <summary>
        ///     Gets or sets the expiration date for the feature unlock attribute.
        /// </summary>
        [JsonProperty("expirationdate", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether the feature unlock attribute is active.
        /// </summary>
        [JsonProperty("active", NullValueHandling = NullValueHandling.Ignore)]
        public bool Active { get; set; }

        /// <summary>
        ///     Gets a value indicating whether the feature unlock attribute is expired.
        /// </summary>
        [JsonIgnore]
        public bool IsExpired
        {
            // A feature with no expiration date never expires.
            get
            {
                if (ExpirationDate is null)
                {
                    return false;
                }

                // Compares against local midnight today, so a date that falls today counts as
                // expired; for example 2 March with a time of 10:00, checked on 2 March, is past
                // midnight and therefore expired only if the time is at or before midnight, which
                // means only dates with no time part expire on their own day.
                return ExpirationDate.Value <= DateTime.Today;
            }
        }
    }
}
