using LorroMex.Units;
using System;

namespace GARRINIX.Devices.Configurations
{
	/// <summary>
	/// Integer setting clamped to MinValue..MaxValue, which default to 0 and Int32.MaxValue.
	/// </summary>
	public class NumericConfigurationParameter : ConfigurationParameter
	{
		private int _value;

		public NumericConfigurationParameter(ReceiverConfiguration parent, int value = 0, string displayName = null, string description = null) 
			: base(parent, ConfigurationParameterType.NumericEntry)
		{
			this.DisplayName = displayName;
			this.Description = description;
			this.MaxValue = Int32.MaxValue;
			// The initial value is stored without clamping, so a negative start value remains
			// until the next assignment.
			this._value = value;
		}

		/// <summary>
		/// Gets or sets the imperial units.
		/// </summary>
		/// <value>The imperial units.</value>
		public Unit ImperialUnits { get; set; }

		/// <summary>
		/// Gets or sets the max value.
		/// </summary>
		/// <value>The max value.</value>
		public int MaxValue { get; set; }

		/// <summary>
		/// Gets or sets the metric units.
		/// </summary>
		/// <value>The metric units.</value>
		public Unit MetricUnits { get; set; }

		/// <summary>
		/// Gets or sets the min value.
		/// </summary>
		/// <value>The min value.</value>
		public int MinValue { get; set; }

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public int Value
		{
			get { return this._value; }
			set
			{
				// The maximum is applied before the minimum, so MinValue wins when the bounds
				// cross. For example, with Min 10 and Max 5, setting 7 gives 10. Changing the
				// bounds later does not re-clamp the current value.
				if (value > MaxValue)
				{
					value = MaxValue;
				}

				if (value < MinValue)
				{
					value = MinValue;
				}
				this._value = value;
			}
		}

		
	}
}
