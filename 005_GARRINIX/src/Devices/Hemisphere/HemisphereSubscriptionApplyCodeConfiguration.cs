/*
 * Applies activation or subscription codes entered on a configuration page. Refresh empties the
 * entry field. Save splits the entered text on colons, sends one code command per key to the
 * Hemisphere receiver, and then makes the subscriptions page save and refresh. It next refreshes
 * this page, and sends the D1 activation event if Atlas was not active before the codes went out.
 * The validator limits input to at most two keys of 56 characters each.
 */
using System;
using System.Linq;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    internal class HemisphereSubscriptionApplyCodeConfiguration : ReceiverConfiguration
    {
        private readonly StringConfigurationParameter _upgradeSubscriptionKeyParameter;

        public HemisphereSubscriptionApplyCodeConfiguration()
            : base((int)ReceiverConfigurations.HemisphereSubscriptionApplyCode)
        {
            DisplayName = "Apply Unlock Code";
            Description = "Apply activation or subscription codes to unlock features for this receiver.";

            _upgradeSubscriptionKeyParameter = new StringConfigurationParameter(this, "Code to Apply", UpgradeSubscriptionKeyValidator, true)
                {
                    Description = "Enter an activation code and save to unlock available subscriptions."
                };

            Parameters.Add(_upgradeSubscriptionKeyParameter);
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            _upgradeSubscriptionKeyParameter.Value = "";
        }

        public override void Save(IGnssReceiver receiver)
        {
            // No code entered, which the validator allows: there is nothing to apply.
            if (string.IsNullOrWhiteSpace(_upgradeSubscriptionKeyParameter.Value))
            {
                return;
            }

            var listOfUpgradeSubscriptionKeys = _upgradeSubscriptionKeyParameter.Value.Trim().Split(':');

            var hemisphereReceiver = (HemisphereReceiver)receiver;
            // This is read before any code is sent, so the D1 event below depends on the
            // subscription state as it was before this save.
            var isAtlasActive = hemisphereReceiver.ActiveSubscription.IsAtlasSubscriptionActive;

            foreach (var upgradeSubscriptionKey in listOfUpgradeSubscriptionKeys)
            {
                // Each key is sent with a leading comma and with the reply text the command is
                // built to expect on acceptance.
                var command = HemisphereCommands.JkCommand("," + upgradeSubscriptionKey, "$> Subscription Accepted\r\n");

                hemisphereReceiver.SendCommand(command, true);
            }

            hemisphereReceiver.ForceActiveSubscriptionRefresh = true;
            UpdateSubscriptionRelatedConfiguration(hemisphereReceiver, (int)ReceiverConfigurations.HemisphereSubscriptions);

            // Refreshing this page runs Refresh, which empties the entry field once the codes are
            // applied.
            receiver.GetConfiguration((int)ReceiverConfigurations.HemisphereSubscriptionApplyCode).RaiseTriggerRefresh();

            if (!isAtlasActive)
            {
                hemisphereReceiver.SendJascD1CommandActivationEvent();
            }
        }

        private void UpdateSubscriptionRelatedConfiguration(HemisphereReceiver hemisphereReceiver, int configurationId)
        {
            var subscriptionConfig = hemisphereReceiver.GetConfiguration(configurationId);
            subscriptionConfig.Save(hemisphereReceiver);
            subscriptionConfig.RaiseTriggerRefresh();
        }

        /// <summary>
        /// Null or blank input passes, so the page can be saved without a code. Trim applies only
        /// to the whole string: "K1:K2" with two 56-character keys passes, while three keys, a
        /// 55-character key, or spaces around the colon fail.
        /// </summary>
        private bool UpgradeSubscriptionKeyValidator(string arg)
        {
            var upgradeSubscriptionKeys = arg?.Trim().Split(':');
            return string.IsNullOrWhiteSpace(arg) ||
                   (upgradeSubscriptionKeys != null &&
                    upgradeSubscriptionKeys.Length <= 2 &&
                    upgradeSubscriptionKeys.All(x => x.Length == 56));
        }
    }
}
