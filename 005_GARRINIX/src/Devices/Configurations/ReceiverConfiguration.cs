using System;
using System.Collections.Generic;

namespace GARRINIX.Devices.Configurations
{
	/// <summary>
	/// A page of receiver settings: its parameters are read from the receiver by
	/// <see cref="Refresh"/> and written back by <see cref="Save"/>.
	/// </summary>
	public abstract class ReceiverConfiguration
	{
		protected ReceiverConfiguration(int key)
		{
			Key = key;
			IsEnabled = true;
			IsVisible = true;
			Parameters = new List<ConfigurationParameter>();
		}

		protected ReceiverConfiguration(ReceiverCommandPriority priority)
			: this((int)priority)
		{
		}

		public event EventHandler TriggerRefresh;

		public string Description { get; set; }

		public string DisplayName { get; set; }

		public bool IsEnabled { get; set; }

		public bool IsVisible { get; set; }

		public int Key { get; }

		public IList<ConfigurationParameter> Parameters { get; }

		public void RaiseTriggerRefresh()
		{
			TriggerRefresh?.Invoke(this, EventArgs.Empty);
		}

		public abstract void Refresh(IGnssReceiver receiver);

		public virtual void Save(IGnssReceiver receiver)
		{
		}

		public override string ToString()
		{
			return $"{GetType().Name} ({Key})";
		}
	}

	public interface IConfigurationManager
	{
		ConfigurationContainer Container { get; }
	}

	/// <summary>
	/// Where configurations keep their values between runs.
	/// </summary>
	public interface ISettingStore
	{
		/// <summary>
		/// Null when the key was never saved.
		/// </summary>
		string Get(string key);

		T Get<T>(string key);

		/// <summary>
		/// Stores the value as text; booleans as "true" or "false".
		/// </summary>
		void Save(string key, object value);
	}

	public interface IPersistableConfiguration
	{
		void OnPersistData(ISettingStore settingStore);

		void OnRefresh(ISettingStore settingStore);
	}

	public enum ConfigurationParameterType
	{
		Button,
		CheckBox,
		DisplayText,
		NumericEntry,
		PickList,
		Progress,
		String
	}

	public enum InputScope
	{
		Default,
		Url,
		NumberPad,
		Password
	}

	public enum ExpandableBehavior
	{
		Expanded,
		Collapsed
	}

	/// <summary>
	/// Keys of the receiver configuration pages.
	/// </summary>
	public enum ConfigurationCategory
	{
		Basic = 3,
		Firmware = 11
	}

	public enum ReceiverConfigSection
	{
		Corrections = 6
	}

	public enum ReceiverConfigurations
	{
		HemisphereSubscriptions = 12,
		HemisphereSubscriptionApplyCode = 13
	}

	public enum ReceiverCommandPriority
	{
		Lower = 14
	}
}
