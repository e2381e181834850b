using LorroMex.Logging;
using LorroMex.Units;
using System;
using System.Collections.Generic;

namespace GARRINIX.Devices.Configurations
{
	/// <summary>
	/// Base for receiver settings, carrying visibility and editability flags with their change
	/// events.
	/// </summary>
	public abstract class ConfigurationParameter
	{
		private bool _isEditable = true;
		private bool _isVisible = true;
		private string _description;

		protected ConfigurationParameter(ReceiverConfiguration parent, ConfigurationParameterType type)
		{
			this.Parent = parent;
			this.Type = type;
		}

		/// <summary>
		/// Occurs when [is editable changed].
		/// </summary>
		public event EventHandler IsEditableChanged;

		public event EventHandler IsVisibleChanged;

		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <value>The description.</value>
		public string Description
		{
			// The description is computed once from OnGetDescription and cached. While that result
			// is null, it is recomputed on every read, and setting null forces the next read to
			// recompute.
			get { return this._description ?? (this._description = this.OnGetDescription()); }
			set { this._description = value; }
		}

		/// <summary>
		/// Gets or sets the display name.
		/// </summary>
		/// <value><c>The display name</c>.</value>
		public string DisplayName { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is editable.
		/// </summary>
		/// <value><c>true</c> if this instance is editable; otherwise, <c>false</c>.</value>
		public bool IsEditable
		{
			get { return this._isEditable; }
			// Editability can be changed only within this assembly or by subclasses, and the event
			// fires only on an actual change.
			protected internal set
			{
				if (this._isEditable != value)
				{
					this._isEditable = value;
					this.RaiseIsEditableChanged();
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this is visible.
		/// </summary>
		/// <value><c>true</c> if this is visible; otherwise, <c>false</c>.</value>
		public bool IsVisible
		{
			get { return this._isVisible; }
			set
			{
				// Unlike IsEditable, IsVisibleChanged fires on every assignment, even when the
				// value is unchanged.
				this._isVisible = value;
				this.RaiseIsVisibleChanged();
			}
		}

		/// <summary>
		/// Gets the parent.
		/// </summary>
		/// <value>The parent.</value>
		protected ReceiverConfiguration Parent { get; }

		/// <summary>
		/// Gets the type.
		/// </summary>
		/// <value>The type.</value>
		public ConfigurationParameterType Type { get; private set; }

		/// <summary>
		/// Returns null by default, meaning there are no extra descriptions.
		/// </summary>
		public virtual List<Tuple<string, string>> GetAdditionalDescriptions()
		{
			return null;
		}

		protected virtual string OnGetDescription()
		{
			return null;
		}

		/// <summary>
		/// Raises the is editable changed.
		/// </summary>
		protected virtual void RaiseIsEditableChanged()
		{
			this.IsEditableChanged?.Invoke(this, EventArgs.Empty);
		}

		private void RaiseIsVisibleChanged()
		{
			this.IsVisibleChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Validates this instance.
		/// </summary>
		/// <returns></returns>
		public virtual bool Validate()
		{
			return true;
		}
	}
}
