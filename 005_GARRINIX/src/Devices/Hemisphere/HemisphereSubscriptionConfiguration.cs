/*
 * Shows the receiver's active features, the expiry of its expirable subscriptions and its serial
 * number as three read-only text parameters. Refresh queries the Hemisphere receiver on the first
 * refresh, after a Save, or when no serial number is known. It then builds the display text from
 * ActiveSubscription. Save sends nothing: it only sets the flag that makes the next Refresh query
 * again. That is how this page picks up new data after the apply-code page saves it.
 */
using System;
using System.Collections.Generic;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    internal class HemisphereSubscriptionConfiguration : ReceiverConfiguration
    {
        private readonly DisplayTextConfigurationParameter _activationsAndSubscriptionsParameter;
        private readonly DisplayTextConfigurationParameter _expiringSubscriptionsParameter;
        private readonly DisplayTextConfigurationParameter _receiverSerialNumberParameter;
        /// <summary>
        /// Starts true so that the first refresh with a valid active configuration queries both
        /// subscription and receiver information.
        /// </summary>
        private bool _forceRefresh = true;
        private DisplayTextConfigurationParameter _temporarySubscriptionsParameter;

        public HemisphereSubscriptionConfiguration()
            : base((int)ReceiverConfigurations.HemisphereSubscriptions)
        {
            DisplayName = "Activations and Subscriptions";
            Description = "View and configure receiver activations and subscriptions.";

            _activationsAndSubscriptionsParameter = new DisplayTextConfigurationParameter(this, "Active") { Description = "Activations and subscriptions active on this receiver." };
            Parameters.Add(_activationsAndSubscriptionsParameter);

            _expiringSubscriptionsParameter = new DisplayTextConfigurationParameter(this, "Expiration") { Description = "Currently active subscriptions will expire on this date." };
            Parameters.Add(_expiringSubscriptionsParameter);

            _receiverSerialNumberParameter = new DisplayTextConfigurationParameter(this, "ESN") { Description = "Electronic Serial Number for the receiver in this Geode" };
            Parameters.Add(_receiverSerialNumberParameter);
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var hemisphereReceiver = (HemisphereReceiver)receiver;
            var validActiveConfiguration = hemisphereReceiver.GetValidActiveConfiguration(true);
            // With no valid active configuration the page is disabled and the displayed values are
            // left as they were; a later refresh with one enables it again.
            if (validActiveConfiguration == null)
            {
                IsEnabled = false;
                return;
            }
            IsEnabled = true;

            if (_forceRefresh)
            {
                hemisphereReceiver.RetrieveJkShowSubscriptionInfo();
            }

            if (_forceRefresh || string.IsNullOrWhiteSpace(hemisphereReceiver.ReceiverInfo?.SerialNumber))
            {
                hemisphereReceiver.SendCommand(HemisphereCommands.ReceiverInfo, true);
            }
            // Cleared only after a refresh that passed the configuration check, so a disabled
            // refresh leaves a pending query in place.
            _forceRefresh = false;

            _receiverSerialNumberParameter.DisplayText = hemisphereReceiver.ReceiverInfo.SerialNumber;

            var allActive = hemisphereReceiver.ActiveSubscription.AllActive;
            var expirationDate = hemisphereReceiver.ActiveSubscription.SubscriptionsExpirationDate;

            // Only the expirable subset of active features is tied to the expiration date.
            var expiringSubscriptions = allActive & SubscriptionFeatures.ExpirableSubscriptions;

            var expired = expirationDate < DateTime.Now;
            var expirationText = expired ? "expired on" : "will expire";

            // An expiration year more than 25 years from the current year, in either direction,
            // counts as no real expiry and shows the None text; so does having no expirable
            // feature active. Otherwise the text gives the features, then "expired on" or "will
            // expire", then the month name, day and four-digit year.
            _expiringSubscriptionsParameter.DisplayText = Math.Abs(expirationDate.Year - DateTime.Now.Year) > 25 ||
                                                          expiringSubscriptions == 0
                ? SubscriptionFeatures.None.ToFriendlyString()
                : $"{expiringSubscriptions.ToFriendlyString()} {expirationText} {expirationDate:MMMM d, yyyy}";

            var listOfActiveSubscriptions = new List<string>();
            if (hemisphereReceiver.ActiveSubscription.DowngradeFeatures > 0)
            {
                listOfActiveSubscriptions.AddRange(hemisphereReceiver.ActiveSubscription.DowngradeFeatures.ToFriendlyStringCollection());
            }

            // Once the date has passed, the expirable features are dropped from the list. The None
            // flag is always masked out so it never appears beside real features.
            var nonExpiredSubscriptions = (expired ? allActive & ~expiringSubscriptions : allActive) & ~SubscriptionFeatures.None;
            if (nonExpiredSubscriptions > 0)
            {
                listOfActiveSubscriptions.AddRange(nonExpiredSubscriptions.ToFriendlyStringCollection());
            }

            // Downgrade features come first, then the remaining active ones, joined with commas;
            // an empty list yields an empty string.
            _activationsAndSubscriptionsParameter.DisplayText = string.Join(", ", listOfActiveSubscriptions);
        }

        public override void Save(IGnssReceiver receiver)
        {
            _forceRefresh = true;
        }
    }
}
