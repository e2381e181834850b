/*
 * A node in the configuration tree: a key, display name, sort order and expand behaviour, plus
 * child groups and the configurations it holds. Two groups are equal when they have the same
 * runtime type and GroupKey. The key is also the hash code, so groups with equal keys count as the
 * same entry in hash-based collections.
 */
using System.Collections.Generic;

namespace GARRINIX.Devices.Configurations
{
	public class ConfigurationGroup
	{
		/// <summary>
		/// Only this assembly and subclasses can create groups. ConfigurationContainer builds them
		/// and adds each one to its key map.
		/// </summary>
		protected internal ConfigurationGroup(int key, string displayName, int sortOrder)
		{
			this.GroupKey = key;
			this.DisplayName = displayName;
			this.SortOrder = sortOrder;

			this.Children = new List<ConfigurationGroup>();
			this.Configurations = new List<ReceiverConfiguration>();
		}

		public IList<ConfigurationGroup> Children { get; private set; }

		/// <summary>
		/// Gets the receiver configurations.
		/// </summary>
		/// <remarks>
		/// This container should be sorted based on <see cref="ReceiverConfiguration.SortOrder"/>.
		/// </remarks>
		/// <value>
		/// The configurations.
		/// </value>
		public IList<ReceiverConfiguration> Configurations { get; private set; }

		public string DisplayName { get; set; }

		public ExpandableBehavior ExpandableBehavior { get; set; }

		#region Identifier (Key)
		public int GroupKey { get; }
		#endregion

		public int SortOrder { get; protected internal set; }

		#region EqualityUtilities

		protected bool Equals(ConfigurationGroup other)
		{
			return this.GroupKey == other.GroupKey;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != this.GetType()) return false;
			return Equals((ConfigurationGroup)obj);
		}

		public override int GetHashCode()
		{
			return this.GroupKey;
		}

		public override string ToString()
		{
			return $"GroupKey: {this.GroupKey}, DisplayName: {this.DisplayName}";
		}

		#endregion
	}
}
