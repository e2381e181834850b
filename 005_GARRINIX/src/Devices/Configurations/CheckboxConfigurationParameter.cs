/*
 * Checkbox configuration parameters. The base type keeps the checked state, the text shown for
 * each state and an optional nullable override for change detection. The generic subclass adds a
 * read-only identifier of any type.
 */
using LorroMex.Units;

namespace GARRINIX.Devices.Configurations
{
	public class CheckboxConfigurationParameter : ConfigurationParameter
	{
		/// <summary>
		/// With the defaults you get an unchecked box whose states read "ON" and "OFF", with
		/// HasChangesOverride null.
		/// </summary>
		public CheckboxConfigurationParameter(ReceiverConfiguration parent, string displayName = null, bool defaultChecked = false, string checkedText = "ON", string uncheckedText = "OFF", bool? hasChangesOverride = null)
			: base(parent, ConfigurationParameterType.CheckBox)
		{
			this.DisplayName = displayName;
			this.IsChecked = defaultChecked;
			this.CheckedText = checkedText;
			this.UncheckedText = uncheckedText;
			this.HasChangesOverride = hasChangesOverride;
		}

		public string CheckedText { get; set; }

		public bool? HasChangesOverride { get; set; }

		public bool IsChecked { get; set; }

		public string UncheckedText { get; set; }
	}

	public class CheckboxConfigurationParameter<T> : CheckboxConfigurationParameter
	{
		/// <summary>
		/// Does not pass hasChangesOverride through, so it stays null for this subclass unless set
		/// afterwards.
		/// </summary>
		public CheckboxConfigurationParameter(ReceiverConfiguration parent, T id, string displayName = null, bool isChecked = false, string checkedName = "ON", string uncheckedName = "OFF")
			: base(parent, displayName, isChecked, checkedName, uncheckedName)
		{
			this.ID = id;
		}

		public T ID { get; private set; }
	}
}
