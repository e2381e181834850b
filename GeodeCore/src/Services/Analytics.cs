/*
 * Contracts for analytics setup, named events with optional text properties, and a user id.
 */
using System.Collections.Generic;

namespace Geode.Core.Services
{
    public interface IAnalytics
    {
        void Initialize();

        void TrackEvent(string name, IDictionary<string, string> properties = null);
    }

    public interface IUserIdProvider
    {
        string GetUserId();
    }
}
