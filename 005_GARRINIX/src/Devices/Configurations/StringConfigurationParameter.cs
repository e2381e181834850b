/*
 * Holds a text setting on a configuration page. Value is set from outside and Validate runs the
 * given validator over it, while SelectableItems offers choices that can be replaced at any time.
 */
using System;
using System.Collections.Generic;

namespace GARRINIX.Devices.Configurations
{
	/// <summary>
	/// A free-text value, optionally with items to pick from, checked by a validator.
	/// </summary>
	public class StringConfigurationParameter : ConfigurationParameter
	{
		private readonly Func<string, bool> _validator;

		public StringConfigurationParameter(ReceiverConfiguration parent, string displayName, Func<string, bool> validator, bool acceptsText)
			: this(parent, displayName, new List<string>(), validator, acceptsText)
		{
		}

		public StringConfigurationParameter(ReceiverConfiguration parent, string displayName, IList<string> selectableItems, Func<string, bool> validator, bool acceptsText)
			: base(parent, ConfigurationParameterType.String)
		{
			DisplayName = displayName;
			// A null list becomes an empty one here and in UpdateSelectableItems, so
			// SelectableItems is never null.
			SelectableItems = selectableItems ?? new List<string>();
			_validator = validator;
		}

		public InputScope InputScope { get; set; }

		public IList<string> SelectableItems { get; private set; }

		public string Value { get; set; }

		public void UpdateSelectableItems(IList<string> items)
		{
			SelectableItems = items ?? new List<string>();
		}

		public override bool Validate()
		{
			// Without a validator every value, null included, counts as valid.
			return _validator == null || _validator(Value);
		}
	}
}
