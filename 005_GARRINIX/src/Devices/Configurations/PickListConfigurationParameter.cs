using System;
using System.Collections.Generic;

namespace GARRINIX.Devices.Configurations
{
	/// <summary>
	/// An entry in a pick list. Equality and hash use Item only, so entries with the same Item but
	/// different DisplayName are equal.
	/// </summary>
	public class PickListItem
	{
		public PickListItem(object item, string displayName)
		{
			this.Item = item;
			this.DisplayName = displayName;
			// Every item starts selectable; only a subclass can clear IsSelectable.
			this.IsSelectable = true;
		}

		public string Description { get; set; }

		public string DisplayName { get; }

		public bool IsSelectable { get; protected set; }

		/// <summary>
		/// Gets the item.
		/// </summary>
		/// <value>The item.</value>
		public object Item { get; }

		#region Equality Utilities

		protected bool Equals(PickListItem other)
		{
			return Equals(Item, other.Item);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj.GetType() != this.GetType())
			{
				return false;
			}

			return Equals((PickListItem)obj);
		}

		public override int GetHashCode()
		{
			// A null Item hashes to 0, consistent with Equals treating two null Items as equal.
			if (Item == null)
			{
				return 0;
			}

			return Item.GetHashCode();
		}
		#endregion

	}

	/// <summary>
	/// Pick list with a selected item and a pre-commit hook for warning the user.
	/// </summary>
	public class PickListConfigurationParameter : ConfigurationParameter
	{
		protected IList<PickListItem> _availableItems;

		/// <summary>
		///     Occurs when the available items change.
		/// </summary>
		public event EventHandler AvailableItemsChanged;

		/// <summary>
		/// Occurs when selected item is about to be changed.
		/// </summary>
		/// <remarks>
		///     The subscriber can receive this event, and prevent the change
		///     to the picklist selected item.
		///     Can be used as an opportunity to warn the user
		///     of risky changes they might make and allow the user to undo
		///     the changes.
		/// </remarks>
		public event EventHandler<PreviewSelectionArgs> PreCommitSelectionChanged;

		public PickListConfigurationParameter(ReceiverConfiguration parent, PickListItem selectedItem, IList<PickListItem> selectableItems)
			: base(parent, ConfigurationParameterType.PickList)
		{
			// The selected item is not required to be one of the available items.
			SelectedItem = selectedItem;
			// A null list becomes an empty one, so this constructor never leaves AvailableItems
			// null.
			_availableItems = selectableItems ?? new List<PickListItem>();
		}

		/// <summary>
		///     Allow subclasses to supply their own item lists
		/// </summary>
		/// <param name="parent"></param>
		protected PickListConfigurationParameter(ReceiverConfiguration parent)
			: base(parent, ConfigurationParameterType.PickList)
		{
		}

		/// <summary>
		///     Gets the available items.
		/// </summary>
		/// <value>The available items.</value>
		public virtual IList<PickListItem> AvailableItems => _availableItems;

		/// <summary>
		///     Gets or sets the selected item.
		/// </summary>
		/// <value>The selected item.</value>
		public PickListItem SelectedItem { get; set; }

		/// <summary>
		///     Raises the available items changed.
		/// </summary>
		protected internal virtual void RaiseAvailableItemsChanged()
		{
			// This class never raises the event itself; callers or subclasses decide when the list
			// has changed.
			AvailableItemsChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Handlers share one args object, so the returned warning is the last one any handler
		/// added. It is null when there is no handler or no handler added a warning.
		/// </summary>
		public void RaisePreCommitSelectionChanged(object selection, object original,
			bool isUndo, out PreviewSelectionArgs.UserWarningContents userWarning)
		{
			var args = new PreviewSelectionArgs(selection, original, isUndo);

			PreCommitSelectionChanged?.Invoke(this, args);
				
			userWarning = args.UserWarning;
		}
	}

	public class PreviewSelectionArgs : EventArgs
	{
		public PreviewSelectionArgs(object selection, object original, bool isUndo)
		{
			IsUndo = isUndo;
			Original = original;
			Selection = selection;
		}

		public bool IsUndo { get; set; }

		public object Original { get; set; }

		public object Selection { get; set; }

		public UserWarningContents UserWarning { get; private set; }

	    /// <summary>
	    /// Replaces any warning added earlier on the same args.
	    /// </summary>
	    public void AddUserWarningContents(string message, string caption)
	    {
		    UserWarning = new UserWarningContents
		    {
			    Message = message,
			    Caption = caption
		    };
	    }

		public class UserWarningContents
	    {
		    public string Caption { get; set; }
		    public string Message { get; set; }
	    }
	}
}
