/*
 * Starts App Center with the Analytics and Crashes services, tags the session with a user ID from
 * the injected provider, and forwards tracked events with their optional properties.
 */
using System.Collections.Generic;
using Geode.Core.Services;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Geode.WPF.Services
{
    public class WpfAppCenterAnalytics : IAnalytics
    {
        private const string AppSecret = "YOUR_APP_CENTER_APP_SECRET";

        private readonly IUserIdProvider _userIdProvider;

        public WpfAppCenterAnalytics(IUserIdProvider userIdProvider)
        {
            _userIdProvider = userIdProvider;
        }

        public void Initialize()
        {
            AppCenter.Start(AppSecret, typeof(Analytics), typeof(Crashes));
            // The user ID is requested from the provider only here, after Start has run.
            SetUserId(_userIdProvider.GetUserId());
        }

        public void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            Analytics.TrackEvent(name, properties);
        }

        private void SetUserId(string userId)
        {
            AppCenter.SetUserId(userId);
        }
    }
}
