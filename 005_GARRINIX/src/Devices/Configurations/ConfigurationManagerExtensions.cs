/*
 * Extension methods that let any IConfigurationManager register, query and remove groups and
 * configurations by forwarding to its ConfigurationContainer.
 */
namespace GARRINIX.Devices.Configurations
{
	public static class ConfigurationManagerExtensions
	{
		public static bool HasConfigurationGroup(this IConfigurationManager manager, int groupKey)
		{
			return manager.Container.HasConfigurationGroup(groupKey);
		}

		/// <summary>
		/// groupKey defaults to the root group, so configurations land at the top level unless a
		/// key is given.
		/// </summary>
		public static void Register(this IConfigurationManager manager, ReceiverConfiguration configuration, int groupKey = ConfigurationContainer.RootGroup)
		{
			manager.Container.Register(configuration, groupKey);
		}

		public static void RegisterGroup(this IConfigurationManager manager, int groupKey, string displayName, int parentKey = ConfigurationContainer.RootGroup, int sortOrder = 0)
		{
			manager.Container.RegisterConfigurationGroup(groupKey, displayName, parentKey, sortOrder);
		}

		public static bool RemoveConfiguration(this IConfigurationManager manager, ReceiverConfiguration configuration, int groupKey)
		{
			return manager.Container.RemoveConfiguration(configuration, groupKey);
		}

		/// <summary>
		/// Removes the configuration from whichever group holds it.
		/// </summary>
		public static bool RemoveConfiguration(this IConfigurationManager manager, ReceiverConfiguration configuration)
		{
			return manager.Container.RemoveConfiguration(configuration);
		}

		/// <summary>
		/// Registers or updates the group with sort order 0, then sets ExpandableBehavior on it;
		/// for an existing group this also resets SortOrder to 0. GetConfigurationGroup finds the
		/// group because the line before registered it.
		/// </summary>
		public static void RegisterGroup(this IConfigurationManager manager, int groupKey, string displayName, int parentKey, ExpandableBehavior expandableBehavior)
		{
			manager.Container.RegisterConfigurationGroup(groupKey, displayName, parentKey);
			manager.Container.GetConfigurationGroup(groupKey).ExpandableBehavior = expandableBehavior;
		}
	}
}
