/*
 * Supplies the WPF-side settings for the Sentry analytics base class: the error log path from
 * Locations and, when the assembly carries a DsnAttribute, its DSN.
 */
using Geode.Core.Services;
using Sentry;
using System.Reflection;

namespace Geode.WPF.Services
{
	/// <summary>
	/// WPF specific implementation of Sentry based analytics
	/// </summary>
	internal class WpfSentryAnalyticsService : SentryAnalyticsService
	{
		public WpfSentryAnalyticsService(IUserIdProvider userIdProvider) : base(userIdProvider)
		{
		}

		/// <inheritdoc />
		protected override string GetLogFilePath()
		{
			return Locations.ErrorLogFilepath;
		}

		/// <inheritdoc />
		protected override void Initialize(SentryOptions options)
		{
			// Without the attribute, options.Dsn is left untouched.
			var dsn = typeof(WpfSentryAnalyticsService).Assembly.GetCustomAttribute<DsnAttribute>()?.Dsn;
			if(dsn != null)
				options.Dsn = dsn;
		}
	}
}
