/*
 * Holds registered receiver configurations and the tree of configuration groups they sit in. Two
 * dictionaries are kept in step: one maps each configuration to its group, and the other maps
 * group keys to groups, seeded with the root group under RootGroup (-1). A group must be
 * registered before configurations or child groups are placed in it. Register and
 * RemoveConfiguration update both the dictionary and the group's own list. Save walks every
 * registered configuration and lets those implementing IPersistableConfiguration write to the
 * setting store.
 */
using LorroMex.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Configurations
{
	public class ConfigurationContainer : IConfigurationManager
	{
		public const int RootGroup = -1;  // convention for root folder

		private readonly ILogger _logger;

		/// <summary>
		/// Maps each configuration to its owning group; used to find the group when a configuration
		/// is removed without a key.
		/// </summary>
		private readonly Dictionary<ReceiverConfiguration, ConfigurationGroup> _configurations = new Dictionary<ReceiverConfiguration, ConfigurationGroup>();
		private readonly Dictionary<int, ConfigurationGroup> _groups = new Dictionary<int, ConfigurationGroup>();
 		
		/// <summary>
		/// Root of the group tree; every top-level group is added to its Children.
		/// </summary>
		public ConfigurationGroup Configurations { get; } = new ConfigurationGroup(RootGroup, Resources.Configurations, 0);

		public ConfigurationContainer(ILogger logger)
		{
			this._logger = logger;

			// register the "Configurations" folder as the root, -1 == no parent has be registered yet
			this._groups.Add(RootGroup, this.Configurations);
		}

		public ConfigurationContainer Container
		{
			get { return this; }
		}

		public int TotalConfigurations
		{
			get { return this._configurations.Count; }
		}

		/// <summary>
		/// Gets the registered receiver configuration whose key equals the given key.  
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns>Null if the configuration key was not found.</returns>
		public ReceiverConfiguration GetConfiguration(int key)
		{
			// Linear scan that matches on ReceiverConfiguration.Key rather than on dictionary
			// equality, so the cost grows with the number of registered configurations.
			return _configurations
				.Keys
				.FirstOrDefault(config => config.Key == key);
		}

		public ConfigurationGroup GetConfigurationGroup(int key)
		{
			// Uses First, so an unregistered key throws InvalidOperationException instead of
			// returning null; check HasConfigurationGroup first.
			return _groups
				.First(k => k.Key == key)
				.Value;
		}

		public bool HasConfiguration(int configurationKey)
		{
			return _configurations
				.Keys
				.Any(item => item.Key == configurationKey);
		}

		public bool HasConfigurationGroup(int groupKey)
		{
			return _groups.ContainsKey(groupKey);
		}

		/// <summary>
		/// Registers the specified receiver configuration to group corresponding to the groupKey.
		/// </summary>
		/// <param name="configuration">The configuration.</param>
		/// <param name="groupKey">The group key.  Must already be registered,</param>
		/// <exception cref="System.InvalidOperationException"></exception>
		public void Register(ReceiverConfiguration configuration, int groupKey)
		{
			if (!_groups.ContainsKey(groupKey))
			{
				throw new InvalidOperationException($"Configuration {configuration} cannot be registered because group {groupKey} was not registered previously");
			}

			// A configuration that is already present is first removed from its old group and from
			// the map. Re-registering therefore moves it to groupKey rather than throwing on
			// Dictionary.Add.
			if (_configurations.ContainsKey(configuration))
			{
				var previous = _configurations.Keys
					.FirstOrDefault(config => config.Key == configuration.Key);

				_logger.WarnFormatted("Configuration {0} already existed in the container previously.  Removing previous {1} and re-adding {0}.", configuration, previous);

				RemoveConfiguration(configuration);
			}
				
			var group = _groups[groupKey];
			_configurations.Add(configuration, group);
			group.Configurations.Add(configuration);
		}

		public void RegisterConfigurationGroup(int groupKey, string displayName, int parentKey = RootGroup, int sortOrder = 0)
		{
			ConfigurationGroup newGroup;

			// An existing group only gets a new name and sort order. parentKey is ignored here, so
			// this method never moves a group to another parent.
			if (_groups.ContainsKey(groupKey))
			{
				// update
				_logger.DebugFormatted("Configuration group {0} existed previously. Updating with name {1}", groupKey, displayName);
				newGroup = _groups[groupKey];
				newGroup.DisplayName = displayName;
				newGroup.SortOrder = sortOrder;
			}
			else
			{
				// new
				newGroup = new ConfigurationGroup(groupKey, displayName, sortOrder);
				_groups.Add(groupKey, newGroup);

				if (parentKey == RootGroup)
				{
					this.Configurations.Children.Add(newGroup);
				}
				else
				{
					// The parent must already be registered; otherwise the indexer throws
					// KeyNotFoundException.
					var parentGroup = _groups[parentKey];
					parentGroup.Children.Add(newGroup);
				}	
			}
		}

		/// <summary>
		/// Removes from the group's list and from the map independently, logging a warning for each
		/// removal that fails. The return value reflects only the map removal.
		/// </summary>
		public bool RemoveConfiguration(ReceiverConfiguration configuration, int groupKey)
		{
			if (_groups.ContainsKey(groupKey))
			{
				var group = _groups[groupKey];
				if (!group.Configurations.Remove(configuration))
				{
					_logger.WarnFormatted("Configuration {0} did not exist in the group {1}", configuration, group);
				}
			}
			else
			{
				_logger.WarnFormatted("Configuration group {0} did not exist to remove configuration {1} from", groupKey, configuration);
			}

			if (!_configurations.Remove(configuration))
			{
				_logger.WarnFormatted("Configuration {0} was not registered previously and cannot be removed", configuration);

				return false;
			}

			return true;
		}

		public bool RemoveConfiguration(ReceiverConfiguration configuration)
		{
			ConfigurationGroup group;
			// Looks up the owning group. For an unregistered configuration it falls back to the
			// root group, which logs a warning and returns false.
			return RemoveConfiguration(configuration, _configurations.TryGetValue(configuration, out group) ? group.GroupKey : RootGroup);
		}

		public void Save(ISettingStore settingStore)
		{
			foreach (var config in _configurations.Keys)
			{
				if (config is IPersistableConfiguration persistedConfig)
				{
					persistedConfig.OnPersistData(settingStore);
				}
			}
		}
	}
}
