/*
 * Supplies a per-user ID that persists across runs: if the user-scoped UserId setting is null or
 * empty, a new GUID string is stored and saved, then the stored value is returned.
 */
using System;
using Geode.Core.Services;

namespace Geode.WPF.Services
{
    public class WpfUserIdProvider : IUserIdProvider
    {
        public string GetUserId()
        {
            EnsureUserIdIsGenerated();

            return Properties.Settings.Default.UserId;
        }

        private void EnsureUserIdIsGenerated()
        {
            if (string.IsNullOrEmpty(Properties.Settings.Default.UserId))
            {
                Properties.Settings.Default.UserId = Guid.NewGuid().ToString();
                Properties.Settings.Default.Save();
            }
        }
    }
}
