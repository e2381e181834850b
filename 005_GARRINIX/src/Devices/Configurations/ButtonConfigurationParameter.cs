/*
 * Describes a button-type configuration parameter: a label plus one or more actions, each run
 * asynchronously against a GNSS receiver and carrying its own label. The label setter raises
 * LabelChanged only when the text actually changes. Optional confirmation text and a checked state
 * sit alongside for whatever renders the button.
 */
using LorroMex.Units;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Configurations
{
    public class ButtonConfigurationParameter : ConfigurationParameter
    {
		private string _label;

		/// <summary>
		/// Occurs when the label changes.
		/// </summary>
		public event EventHandler LabelChanged;

		/// <summary>
		/// Puts defaultAction first, then otherActions in their given order, and leaves IsToggle
		/// false. Setting Label here raises LabelChanged, but nothing can be subscribed yet.
		/// </summary>
		public ButtonConfigurationParameter(ReceiverConfiguration parent, string displayName, ButtonAction defaultAction, params ButtonAction[] otherActions)
			: base(parent, ConfigurationParameterType.Button)
		{
			this.Label = displayName;
			this._actions.Add(defaultAction);
			this._actions.AddRange(otherActions);
		}

		/// <summary>
		/// Single-action form, and the only way to make IsToggle true, since that property has no
		/// setter.
		/// </summary>
		public ButtonConfigurationParameter(ReceiverConfiguration parent, string label, ButtonAction action, bool isToggle)
			: base(parent, ConfigurationParameterType.Button)
		{
			this.Label = label;
			this._actions.Add(action);
			IsToggle = isToggle;
		}

		/// <summary>
		/// Gets the actions.  
		/// </summary>
		/// <remarks>
		/// There can be multiple actions to enable adjusting the 
		/// label of the button depending on the state of the operation
		/// (e.g. Doppler Logging).
		/// </remarks>
		public IList<ButtonAction> Actions
		{
			get { return this._actions; }
		}
		private readonly List<ButtonAction> _actions = new List<ButtonAction>();

		public string ConfirmMessageCaption { get; set; }

		public string ConfirmMessageText { get; set; }

		public bool IsChecked { get; set; }

		public bool IsToggle { get; }

		public string Label
		{
			get { return this._label; }
			set
			{
				// Uses string equality, so assigning the same text again raises no second event.
				if (this._label != value)
				{
					this._label = value;
					this.RaiseLabelChanged();
				}
			}
		}

		public struct ButtonAction
		{
			public Func<IGnssReceiver, Task> Action { get; set; }

			public string Label { get; set; }
		}

		/// <summary>
		/// Shorthand factory for building an action/label pair inline.
		/// </summary>
		public static ButtonAction New(Func<IGnssReceiver, Task> action, string label)
		{
			return new ButtonAction
			{
				Action = action,
				Label = label
			};
		}

		#region RaiseChanged Methods

		protected virtual void RaiseLabelChanged()
		{
			this.LabelChanged?.Invoke(this, EventArgs.Empty);
		}

		#endregion
    }
}
